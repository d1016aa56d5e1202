//
// SynRemote 客戶端
//


using System;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using DirectShowLib;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
//
//    Application
//
namespace PMPlayerWPF
{
	/// <summary>
	/// Turns a device host and port into an admin-page URL, using one framed TCP request and reply
	/// whose JSON is checked field by field before any URL is passed on.
	/// </summary>
	public static class WebConfigClient
	{
		public static bool ValidUrl(string url)
		{
			if (url == null) return false;
			Match m = Regex.Match(url, @"\A(http|https)://([0-9]{1,3}(?:\.[0-9]{1,3}){3})(:80|:8080)?(/?)\z");
			if (!m.Success) return false;
			var scheme = m.Groups[1].Value;
			var port = m.Groups[3].Value;
			if (scheme == "http" ? port != "" && port != ":80" : port != ":8080" || m.Groups[4].Value != "/") return false;
			string[] p = m.Groups[2].Value.Split('.');
			int[] o = new int[4];
			// The round-trip through ToString rejects octets with leading zeros ("010" becomes
			// "10"). The regex allows three digits, so "999" matches there and is rejected here by
			// the 255 limit.
			for (int i = 0; i < 4; i++)
				if (!int.TryParse(p[i], out o[i]) || o[i] > 255 || o[i].ToString(CultureInfo.InvariantCulture) != p[i]) return false;
			return o[0] != 127 && !(o[0] >= 224 && o[0] <= 239) && !(o[0] == 0 && o[1] == 0 && o[2] == 0 && o[3] == 0) && !(o[0] == 255 && o[1] == 255 && o[2] == 255 && o[3] == 255);
		}
		/// <summary>
		/// A missing key and a non-string value, including JSON null, both throw FormatException
		/// carrying the key name.
		/// </summary>
		private static string StringValue(Dictionary<string, object> value, string name)
		{
			object v; if (!value.TryGetValue(name, out v) || !(v is string)) throw new FormatException(name); return (string)v;
		}
		/// <summary>
		/// Requires schemaVersion 1 and the echoed requestId, and checks serverId against the ID
		/// known from discovery. Status "ok" must come with an allowed URL. The four listed non-ok
		/// statuses must come with an empty URL, and anything else throws.
		/// </summary>
		public static WebConfigResult ParseResponse(byte[] payload, string requestId, string discoveryUid)
		{
			Dictionary<string, object> root = WebConfigJson.Parse(payload);
			object schema;
			// The parser returns integers as long, so a schemaVersion written as 1.0 arrives as a
			// double and is rejected.
			if (!root.TryGetValue("schemaVersion", out schema) || !(schema is long) || (long)schema != 1L || StringValue(root, "requestId") != requestId) throw new FormatException("Correlation/schema");
			string status = StringValue(root, "status"), uid = StringValue(root, "serverId"), url = StringValue(root, "url");
			// An empty serverId is allowed. Otherwise it must decode to exactly 16 bytes and
			// re-encode to the same text, which rules out non-canonical padding or whitespace.
			if (uid.Length != 0) { byte[] b = Convert.FromBase64String(uid); if (b.Length != 16 || Convert.ToBase64String(b) != uid) throw new FormatException("UID"); }
			// Only enforced when a discovery ID was supplied. An empty serverId then fails,
			// because it differs from that ID.
			if (!string.IsNullOrEmpty(discoveryUid) && uid != discoveryUid) throw new FormatException("Identity changed");
			if (Encoding.UTF8.GetByteCount(url) > 2048) throw new FormatException("URL length");
			if (status == "ok") { if (!ValidUrl(url)) throw new FormatException("URL policy"); }
			else if ((status == "unavailable" || status == "unsupported_query" || status == "unsupported_version" || status == "invalid_request") && url == "") { }
			else throw new FormatException("Status");
			return new WebConfigResult { Outcome = status, Url = url };
		}
		private static async Task<byte[]> ReadExact(NetworkStream stream, int length, CancellationToken token)
		{ byte[] data = new byte[length]; int at = 0; while (at != length) { int n = await stream.ReadAsync(data, at, length - at, token).ConfigureAwait(false); if (n == 0) throw new EndOfStreamException(); at += n; } return data; }
		/// <summary>
		/// Performs one connect, write and read under a single 3-second budget that also honours
		/// the caller's token. Expected failures become an Outcome string with an empty Url instead
		/// of an exception. Any other exception type propagates.
		/// </summary>
		public static async Task<WebConfigResult> QueryOnce(string host, int port, string discoveryUid, CancellationToken cancellation)
		{
			var clock = Stopwatch.StartNew();
			var result = new WebConfigResult();
			using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
			using (var client = new TcpClient()) using (deadline.Token.Register(() => client.Close()))
			{
				try
				{
					// One deadline covers connect, write and both reads together, not each step
					// separately.
					deadline.CancelAfter(3000);
					deadline.Token.ThrowIfCancellationRequested();
					await client.ConnectAsync(host, port).ConfigureAwait(false);
					deadline.Token.ThrowIfCancellationRequested();
					client.NoDelay = true;
					// A fresh 32-hex-digit ID per call lets ParseResponse reject a reply meant for
					// another request.
					string id = Guid.NewGuid().ToString("N");
					byte[] doc = Encoding.UTF8.GetBytes("{\"schemaVersion\":1,\"requestId\":\"" + id + "\",\"query\":\"webConfigUrl\"}");
					// A six-byte header is placed before the JSON, with byte 0 left zero and bytes
					// 4–5 holding the length big-endian. A 300-byte document gives frame[4]=1 and
					// frame[5]=44.
					byte[] frame = new byte[6 + doc.Length]; frame[1]=19; frame[2]=2; frame[3]=1; frame[4]=(byte)(doc.Length>>8); frame[5]=(byte)doc.Length; Buffer.BlockCopy(doc,0,frame,6,doc.Length);
					NetworkStream stream = client.GetStream();
					await stream.WriteAsync(frame,0,frame.Length,deadline.Token).ConfigureAwait(false);
					byte[] h = await ReadExact(stream,6,deadline.Token).ConfigureAwait(false);
					// The 1–4096 length bound matches the parser's own payload limit.
					int length=(h[4]<<8)|h[5]; if(h[0]!=0||h[1]!=20||h[2]!=2||length<1||length>4096) throw new FormatException("Header");
					byte[] payload=await ReadExact(stream,length,deadline.Token).ConfigureAwait(false);
					result=ParseResponse(payload,id,discoveryUid);
				}
				catch (Exception ex)
				{ if (cancellation.IsCancellationRequested) result.Outcome="cancelled"; else if (deadline.IsCancellationRequested) result.Outcome="timeout"; else if (ex is FormatException || ex is EndOfStreamException || ex is DecoderFallbackException) result.Outcome="invalid_response"; else if (ex is IOException || ex is SocketException || ex is ObjectDisposedException) result.Outcome="transport_error"; else throw; result.Url=""; }
			}
			// Elapsed time is recorded for every outcome, failures included.
			result.ElapsedMs=clock.Elapsed.TotalMilliseconds; return result;
		}
	}
	/// <summary>
	/// A strict recursive-descent JSON reader over decoded text with a moving cursor. It yields
	/// Dictionary, List, string, bool, null, long or double values.
	/// </summary>
	public sealed class WebConfigJson
	{
		private readonly string text; private int at;
		private WebConfigJson(string text) { this.text = text; }
		/// <summary>
		/// The decoder throws on invalid UTF-8 (DecoderFallbackException, which QueryOnce maps to
		/// invalid_response). The root must be an object with nothing but whitespace after it.
		/// </summary>
		public static Dictionary<string, object> Parse(byte[] bytes)
		{ if (bytes.Length < 1 || bytes.Length > 4096) throw new FormatException("Payload size"); var p = new WebConfigJson(new UTF8Encoding(false, true).GetString(bytes)); object root = p.Value(1); p.Space(); if (p.at != p.text.Length || !(root is Dictionary<string, object>)) throw new FormatException("JSON root/trailing"); return (Dictionary<string, object>)root; }
		private void Space() { while (at < text.Length && (text[at]==' '||text[at]=='\r'||text[at]=='\n'||text[at]=='\t')) at++; }
		/// <summary>
		/// Skips whitespace first and consumes the character only on a match.
		/// </summary>
		private bool Eat(char c) { Space(); if (at < text.Length && text[at]==c) { at++; return true; } return false; }
		private string String()
		{ if(!Eat('"')) throw new FormatException("JSON string"); var b=new StringBuilder();bool closed=false; while(at<text.Length){ char c=text[at++]; if(c=='"'){closed=true;break;} if(c=='\\'){if(at==text.Length)throw new FormatException("Escape");c=text[at++]; switch(c){case '"':case '/':case '\\':break;case 'u':if(at+4>text.Length||!Regex.IsMatch(text.Substring(at,4),@"\A[0-9a-fA-F]{4}\z"))throw new FormatException("Unicode");c=(char)int.Parse(text.Substring(at,4),NumberStyles.HexNumber);at+=4;break;default:throw new FormatException("Escape/control");}} if(c<0x20)throw new FormatException("Control"); b.Append(c);} if(!closed)throw new FormatException("Unterminated string"); string s=b.ToString(); try{new UTF8Encoding(false,true).GetBytes(s);}catch(EncoderFallbackException){throw new FormatException("Unpaired surrogate");} return s; }
		/// <summary>
		/// The root is at depth 1, so an object or array that would sit at depth 9 throws, allowing
		/// eight levels of nesting. Repeated keys throw. Literals match by prefix, so "trueX" reads
		/// "true" and the caller fails on "X". A number with no fraction or exponent that fits
		/// returns long. Otherwise it returns a double, so "12345678901234567890" becomes a double
		/// and "1e400" is rejected as infinite.
		/// </summary>
		private object Value(int depth)
		{ Space(); if(at==text.Length)throw new FormatException("Missing value"); char c=text[at]; if((c=='{'||c=='[')&&depth>8)throw new FormatException("Depth"); if(c=='{'){at++;var o=new Dictionary<string,object>(StringComparer.Ordinal); if(Eat('}'))return o;do{string k=String();if(!Eat(':')||o.ContainsKey(k))throw new FormatException("Duplicate/key");o.Add(k,Value(depth+1));}while(Eat(','));if(!Eat('}'))throw new FormatException("Object");return o;} if(c=='['){at++;var array=new List<object>();if(Eat(']'))return array;do array.Add(Value(depth+1));while(Eat(','));if(!Eat(']'))throw new FormatException("Array");return array;} if(c=='"')return String(); foreach(string literal in new[]{"true","false","null"}) if(text.Substring(at).StartsWith(literal,StringComparison.Ordinal)){at+=literal.Length;return literal=="null"?(object)null:literal=="true";} Match n=Regex.Match(text.Substring(at),@"\A-?(?:0|[1-9][0-9]*)(?:\.[0-9]+)?(?:[eE][+-]?[0-9]+)?");if(!n.Success)throw new FormatException("Number");at+=n.Length;long integer;if(n.Value.IndexOfAny(new[]{'.','e','E'})<0&&long.TryParse(n.Value,out integer))return integer;double real;if(!double.TryParse(n.Value,NumberStyles.Float,CultureInfo.InvariantCulture,out real)||double.IsInfinity(real))throw new FormatException("Number range");return real; }
	}
	/// <summary>
	/// Holds one device's admin-page lookup state for the UI. Request starts or joins a run, Run
	/// throttles, queries and retries once, then publishes Url and Status for five seconds. Cancel
	/// bumps generation so any older run drops its result, and changed is raised whenever visible
	/// state moves.
	/// </summary>
	public sealed class WebConfigLink : IDisposable
	{
		/// <summary>
		/// Shared by every instance, so at most four queries run at once across the process.
		/// </summary>
		private static readonly SemaphoreSlim Slots=new SemaphoreSlim(4);
		private readonly string host;
		private readonly string uid;
		private readonly int port;
		private readonly Action changed;
		private readonly Action<string> open;
		private readonly Func<string,int,string,CancellationToken,Task<WebConfigResult>> query;
		private readonly Func<long> now;
		private readonly Func<int,CancellationToken,Task> delay;
		private CancellationTokenSource cancellation;
		private Task active;
		private bool disposed, wantsOpen;
		/// <summary>
		/// Starting both times 1000 ms in the past keeps the first query and first launch from
		/// being throttled.
		/// </summary>
		private long expires, lastStart=-1000, lastOpen=-1000;
		private int generation;
		public string Url { get; private set; }
		public string Status { get; private set; }
		public bool Busy { get; private set; }
		public WebConfigLink(string host, int port, string uid, Action changed, Action<string> open, Func<string,int,string,CancellationToken,Task<WebConfigResult>> query = null, Func<long> now = null, Func<int,CancellationToken,Task> delay = null)
		{ this.host=host; this.port=port; this.uid=uid; this.changed=changed; this.open=open; this.query=query??WebConfigClient.QueryOnce; this.now=now??(() => (long)(Stopwatch.GetTimestamp()*1000.0/Stopwatch.Frequency)); this.delay=delay??((ms,token)=>Task.Delay(ms,token)); Url=""; Status=""; }
		/// <summary>
		/// The URL is shown only while unexpired, and an empty or "ok" status gives the neutral
		/// prompt.
		/// </summary>
		public string Help { get { if(Busy)return "正在取得管理頁位址；可取消";if(Url.Length>0&&now()<expires)return Url;return Status.Length==0||Status=="ok"?"開啟管理頁（先取得最新位址）":"管理頁目前無法開啟："+Status+"；點擊 IP 重試"; } }
		/// <summary>
		/// While a run is active, the open wish is merged in and the same task is returned. A fresh
		/// cached URL is opened without querying. Anything else starts a new ticketed run, so
		/// Request(false) always queries again.
		/// </summary>
		public Task Request(bool openWhenReady)
		{ if(disposed)return Task.FromResult(0);if(Busy&&active!=null&&!active.IsCompleted){wantsOpen|=openWhenReady;return active;}if(openWhenReady&&Url.Length>0&&now()<expires){Launch();return Task.FromResult(0);} wantsOpen=openWhenReady;Busy=true;cancellation=new CancellationTokenSource();int ticket=++generation;changed();return active=Run(ticket,cancellation); }
		/// <summary>
		/// Task.Yield lets Request store the task in active before the body runs. The first wait
		/// keeps query starts at least 1000 ms apart. Only unavailable, timeout or transport_error
		/// trigger the single retry, after one second. A run whose ticket is stale returns without
		/// touching state. Its finally block only disposes its own source and clears the shared
		/// field if it still points there.
		/// </summary>
		private async Task Run(int ticket,CancellationTokenSource source)
		{ var token=source.Token;await Task.Yield();try{long wait=1000-(now()-lastStart);if(wait>0)await delay((int)wait,token);WebConfigResult result=null;for(int attempt=0;attempt<2;attempt++){await Slots.WaitAsync(token);try{lastStart=now();result=await query(host,port,uid,token);}finally{Slots.Release();}token.ThrowIfCancellationRequested();if(attempt==1||(result.Outcome!="unavailable"&&result.Outcome!="timeout"&&result.Outcome!="transport_error"))break;await delay(1000,token);} if(disposed||ticket!=generation)return;Status=result.Outcome;Url=result.Outcome=="ok"?result.Url:"";if(Url.Length>0&&!WebConfigClient.ValidUrl(Url)){Url="";Status="invalid_response";}expires=now()+5000;if(wantsOpen&&Url.Length>0){wantsOpen=false;Launch();}}catch(OperationCanceledException){if(ticket==generation){Status="cancelled";Url="";}}catch(Exception){if(ticket==generation){Status="error";Url="";}}finally{if(ticket==generation){Busy=false;wantsOpen=false;changed();}if(cancellation==source)cancellation=null;source.Dispose();} }
		/// <summary>
		/// Opens at most once per second. If the opener throws, the URL is cleared so the next
		/// click queries again.
		/// </summary>
		private void Launch(){if(now()-lastOpen<1000)return;lastOpen=now();try{open(Url);}catch(Exception){Status="browser launch failed";Url="";changed();}}
		/// <summary>
		/// State changes immediately; the cancelled run's catch and finally blocks see a newer
		/// generation and leave Status as "cancelled".
		/// </summary>
		public void Cancel(){ if(disposed)return;generation++;wantsOpen=false;Busy=false;Url="";Status="cancelled";if(cancellation!=null)cancellation.Cancel();changed(); }
		/// <summary>
		/// Cancel runs before the flag is set, because Cancel returns early once disposed.
		/// </summary>
		public void Dispose(){ if(disposed)return;Cancel();disposed=true; }
	}
	/// <summary>
	/// The automation peer reports both panels as Group elements with the class name
	/// "LayoutRegion".
	/// </summary>
	public sealed class LayoutRegion : Grid { protected override AutomationPeer OnCreateAutomationPeer() { return new RegionPeer(this); } }
	public sealed class LayoutRow : Border { protected override AutomationPeer OnCreateAutomationPeer() { return new RegionPeer(this); } }
	sealed class RegionPeer : FrameworkElementAutomationPeer
	{
		internal RegionPeer(FrameworkElement owner) : base(owner) { }
		protected override AutomationControlType GetAutomationControlTypeCore() { return AutomationControlType.Group; }
		protected override string GetClassNameCore() { return "LayoutRegion"; }
	}
	/// <summary>
	/// A 48-pixel borderless button window, hidden from the taskbar, that calls activate when
	/// clicked. fullScreen chooses its icon, tooltip and automation ID and is exposed as
	/// FullScreenExit.
	/// </summary>
	sealed class SidebarRestoreWindow : Window
	{
		internal bool FullScreenExit { get; private set; }
		internal SidebarRestoreWindow(bool fullScreen, Action activate)
		{
			FullScreenExit=fullScreen;
			// ShowActivated=false keeps focus where it was when the overlay appears.
			WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;Width=Height=48;ShowInTaskbar=false;ShowActivated=false;Background=new SolidColorBrush(Color.FromRgb(17,17,17));
			var button=new Button{Width=48,Height=48,BorderThickness=new Thickness(0),Padding=new Thickness(0),Background=Brushes.Transparent,ToolTip=fullScreen?"Exit full screen":"Show device list"};
			AutomationProperties.SetAutomationId(button,fullScreen?"synremote.fullscreen.exit":"synremote.sidebar.restore");AutomationProperties.SetName(button,(string)button.ToolTip);AutomationProperties.SetAutomationId(this,"synremote.sidebar.overlay");
			// The icon is loaded as an application resource through a pack URI.
			string icon=fullScreen?"caption_full_default.png":"toggle_out_default.png";button.Content=new System.Windows.Controls.Image{Source=new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/FigmaDefault/"+icon)),Width=48,Height=48,Stretch=System.Windows.Media.Stretch.Uniform};
			button.Click+=(s,e)=>activate();Content=button;
		}
	}
	public partial class App : Application
    {
        /// <summary>
        /// Notification names used to post the port settings.
        /// </summary>
        const string LANDOMAIN_Config_DiscoveryQueryPort = "PM_LanDomain_Config_DQ_Port";
        const string LANDOMAIN_Config_DiscoveryAnsPort = "PM_LanDomain_Config_DA_Port";
        const string LANDOMAIN_Config_Receiption_Port = "PM_LanDomain_Config_Receiption_Port";
        const string LANDOMAIN_Config_Video_Port = "PM_LanDomain_Config_Video_Port";
        const string LANDOMAIN_Config_Audio_Port = "PM_LanDomain_Config_Audio_Port";

        //
        //  Encapsulates PMSystem
        //
        public static string LanDomainUserName = "lan.user@example.com";
        public static string LanDomainUserPassword = "<LAN_DOMAIN_PASSWORD>";

        private NSSModel.PMSystem m_System;
        private object m_hPBC;

        private IntPtr m_DisplayWinHandle = IntPtr.Zero;

        private int m_DisplayMode;
        private int m_DisplayId;

        private static App m_DefaultApp = null;

        /// <summary>
        /// Sets the static instance, makes sure the log directory exists, posts the port and
        /// protocol notifications, then reuses the default PMSystem or creates one. Ports are
        /// posted both before and after the PMSystem is obtained.
        /// </summary>
        public App()
        {
            m_DefaultApp = this;
            // SettingFolder is joined by plain concatenation, so it must end with a path
            // separator.
            string szLogFile = PMPlayerWPF.MainWindow.SettingFolder + "PMPlayer.log";
            string logDirectory = Path.GetDirectoryName(Path.GetFullPath(szLogFile));
            // GetDirectoryName returns null for a root path, hence the guard.
            if (!String.IsNullOrEmpty(logDirectory))
            {
                Directory.CreateDirectory(logDirectory);
            }
            ApplyAndroidRemoteControlPorts();
            Dictionary<System.String, System.Object> userInfo = new Dictionary<System.String, System.Object>();
            userInfo.Add("VALUE", 65537);
            PeerMedia.NotificationManagerManaged.defaultNotificationManager().PostNotification("PM_LanDomain_Config_AdvProtocol", userInfo);
            m_System = NSSModel.PMSystem.GetDefaultPMSystem();
            if (m_System == null)
            {
                // The static credentials are assigned only when a new PMSystem is constructed, not
                // when an existing one is reused.
                NSSModel.PMSystem.LanDomainUserName = LanDomainUserName;
                NSSModel.PMSystem.LanDomainUserPassword = LanDomainUserPassword;
                m_System = new NSSModel.PMSystem(szLogFile);
            }
            ApplyAndroidRemoteControlPorts();
        }
        #region PMSystem Methods
        public static App GetDefaultApp()
        {
            // Returns the most recently constructed App, or null before any exists.
            return m_DefaultApp;
        }

        // Display Mode Wall Or NonWall
        public void SetCurrentDisplayMode(int mode)
        {
            // Only stores the value.
            m_DisplayMode = mode;
        }

        public void SetCurrentDisplayView(IntPtr hDisplayWin, int displayId)
        {
            m_DisplayWinHandle = hDisplayWin;
            m_DisplayId = displayId;
        }

        public int GetCurrentDisplayID()
        {
            return m_DisplayId;
        }

        // Start service
        public bool StartService()
        {
            // Delegates to the player and returns its result.
            return m_System.m_PMPlayer.StartService();
        }
        public void StopService()
        {
            m_System.m_PMPlayer.StopService();
        }
        #endregion

        /// <summary>
        /// Query and reception share port 6625. Being public and static, this can be called at any
        /// time to post the values again.
        /// </summary>
        public static void ApplyAndroidRemoteControlPorts()
        {
            PeerMedia.NotificationManagerManaged notificationManager = PeerMedia.NotificationManagerManaged.defaultNotificationManager();
            PostPortNotification(notificationManager, LANDOMAIN_Config_DiscoveryQueryPort, 6625);
            PostPortNotification(notificationManager, LANDOMAIN_Config_DiscoveryAnsPort, 6626);
            PostPortNotification(notificationManager, LANDOMAIN_Config_Receiption_Port, 6625);
            PostPortNotification(notificationManager, LANDOMAIN_Config_Video_Port, 6627);
            PostPortNotification(notificationManager, LANDOMAIN_Config_Audio_Port, 6628);
        }

        /// <summary>
        /// Each value is wrapped under the "VALUE" key, the same shape the constructor uses for its
        /// protocol notification.
        /// </summary>
        private static void PostPortNotification(PeerMedia.NotificationManagerManaged notificationManager, string notificationName, int port)
        {
            Dictionary<System.String, System.Object> userInfo = new Dictionary<System.String, System.Object>();
            userInfo.Add("VALUE", port);
            notificationManager.PostNotification(notificationName, userInfo);
        }
    }

}
