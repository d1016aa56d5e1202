/*
 * Holds one device row for data binding. Each setter raises PropertyChanged only on an actual
 * change, and also raises the names of read-only properties computed from it (ImagePath,
 * PlaybackAutomationId, LoginCodeMemoryHelp) so bound views refresh them. StableId is the
 * exception: it notifies on every assignment. The Web* properties read WebLink, a plain field, so
 * they update only when WebChanged is called. Record, AuthenticationKey, Superseded and
 * WebIdentity are internal fields with no notification.
 */
using System;
using System.ComponentModel;

namespace PMPlayerWPF
{
    public class Item : INotifyPropertyChanged
    {
        private string _name;
        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        private string _ip;
        public string IP
        {
            get => _ip;
            set
            {
                if (_ip != value)
                {
                    _ip = value;
                    OnPropertyChanged("IP");
                }
            }
        }

        private int _index;
        public int Index
        {
            get => _index;
            set
            {
                if (_index != value)
                {
                    _index = value;
                    OnPropertyChanged("Index");
                }
            }
        }

        private bool _isPlaying;
        public bool IsPlaying
        {
            get => _isPlaying;
            set
            {
                if (_isPlaying != value)
                {
                    _isPlaying = value;
                    OnPropertyChanged("IsPlaying");
                    // ImagePath and PlaybackAutomationId have no setters, so without these two
                    // calls their bindings would keep showing the icon and automation id of the
                    // previous playing state.
                    OnPropertyChanged("ImagePath");
                    OnPropertyChanged("PlaybackAutomationId");
                }
            }
        }

        // 若是播放中則顯示停止的圖片, 若沒有播放則顯示播放的圖片
        public string ImagePath => IsPlaying ? "pack://application:,,,/Assets/FigmaDefault/play_stop_stop.png" : "pack://application:,,,/Assets/FigmaDefault/play_stop_play.png";

        private string stableId;
        /// <summary>Protocol endpoint identity, independent of localized profile name.</summary>
        public string StableId
        {
            get => stableId;
            set
            {
                // There is no equality check here, so every assignment, even of the same value,
                // raises PlaybackAutomationId. The Web automation ids built from StableId are not
                // raised here; they refresh through WebChanged.
                stableId = value;
                OnPropertyChanged("PlaybackAutomationId");
            }
        }

        internal PeerMedia.BelongingsRecordManaged Record;
        bool hasRememberedLoginCode;
        public bool HasRememberedLoginCode
        {
            get => hasRememberedLoginCode;
            internal set
            {
                if (hasRememberedLoginCode != value)
                {
                    hasRememberedLoginCode = value;
                    OnPropertyChanged("HasRememberedLoginCode");
                    OnPropertyChanged("LoginCodeMemoryHelp");
                }
            }
        }
        public string LoginCodeMemoryHelp => HasRememberedLoginCode ? "Login code remembered" : "No remembered login code";
        internal string AuthenticationKey;
        internal bool Superseded;
        /// <summary>
        /// Assigning this field or changing its Help or Busy state raises nothing by itself; call
        /// WebChanged afterwards so WebHelp and WebBusy bindings read it again.
        /// </summary>
        internal WebConfigLink WebLink;
        internal string WebIdentity;
        /// <summary>
        /// With StableId "u7-h-80" this gives "galnobex.device.u7-h-80.webconfig"; a null StableId
        /// concatenates as empty, giving "galnobex.device..webconfig".
        /// </summary>
        public string WebAutomationId => "galnobex.device." + StableId + ".webconfig";
        public string WebCancelAutomationId => "galnobex.device." + StableId + ".webconfig.cancel";
        /// <summary>
        /// With no WebLink the help text is the fixed fallback string, and WebBusy is false.
        /// </summary>
        public string WebHelp => WebLink != null ? WebLink.Help : "管理頁目前無法開啟";
        public bool WebBusy => WebLink != null && WebLink.Busy;
        public void WebChanged()
        {
            OnPropertyChanged("WebHelp");
            OnPropertyChanged("WebBusy");
            OnPropertyChanged("WebAutomationId");
            OnPropertyChanged("WebCancelAutomationId");
        }
        /// <summary>
        /// With StableId "u7-h-80" while playing, this gives "galnobex.device.u7-h-80.stop".
        /// </summary>
        public string PlaybackAutomationId => "galnobex.device." + StableId + (IsPlaying ? ".stop" : ".play");
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // 當屬性值發生變化時觸發
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
