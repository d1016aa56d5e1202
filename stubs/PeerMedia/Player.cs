// Stand-in for the media SDK's managed wrapper (namespace PeerMedia): the player, its managers,
// the receiver records and the playback link. No receiver can be reached through it: a scan finds
// nothing, probes fail, Connect fails, and a command or job issued to a peer is refused. Tests
// subclass PMPBCManaged to play the receiver.
using System;
using System.Collections.Generic;

namespace PeerMedia
{
    public class PMPlayerManaged : IDisposable
    {
        private readonly BelongingsManagerManaged belongingsManager = new BelongingsManagerManaged();
        private readonly CommandManagerManaged commandManager = new CommandManagerManaged();
        private int protocolVersionMinor;
        private string hostName;
        private string displayVersionNumber;

        public void ChangePMProtocolVersionMinor(int minor)
        {
            protocolVersionMinor = minor;
        }

        public void Init()
        {
        }

        public void SetHostName(string name)
        {
            hostName = name;
        }

        public void SetDisplayVersionNumber(string version)
        {
            displayVersionNumber = version;
        }

        public BelongingsManagerManaged GetBelongingsManager()
        {
            return belongingsManager;
        }

        public CommandManagerManaged GetCommandManager()
        {
            return commandManager;
        }

        /// <summary>
        /// The domain's status is posted under statusNotificationName by the engine; there is no
        /// engine here, so nothing is posted.
        /// </summary>
        public void LoginDomain(string domain, string user, string password, string statusNotificationName)
        {
        }

        public PMPlayerError Connect(BelongingsRecordManaged record, string pbcName, ref PMPBCManaged pbc)
        {
            return PMPlayerError.PM_PLAYER_ERROR_PBC_CONNECT;
        }

        /// <summary>
        /// Completes by telling the link's GUI delegate that it was disconnected (state 1007).
        /// </summary>
        public void Disconnect(PMPBCManaged pbc)
        {
            if (pbc != null && pbc.guiDelegate != null)
                pbc.guiDelegate.OnPBCStatusChanged(pbc.GetHandle(), 1007, new Dictionary<string, object>());
        }

        public bool StartService()
        {
            return false;
        }

        public void StopService()
        {
        }

        public void Dispose()
        {
        }
    }

    public class BelongingsManagerManaged
    {
        public void StartScanBelongings()
        {
        }

        public void StopScanBelongings()
        {
        }

        public bool StartProbeDomain(IntPtr domain)
        {
            return false;
        }

        public void StopProbeDomain(IntPtr domain)
        {
        }

        public bool ProbeBelonging(BelongingsRecordManaged record)
        {
            return false;
        }
    }

    public class CommandManagerManaged
    {
    }

    /// <summary>
    /// A discovered receiver. Nothing native is allocated: m_UID and m_MAC point at memory that
    /// the engine owns, so copies share them and Dispose frees nothing.
    /// </summary>
    public class BelongingsRecordManaged : IDisposable
    {
        public bool m_bValid;
        public uint m_SupportedFeatures;
        public uint m_WantedFeature;
        public string m_Name;
        public string m_DisplayVersionNumber;
        public string m_Password;
        public string m_UserName;
        public string m_Address;
        public string m_Options;
        public string jid;
        public string serverType;
        public int m_Port;
        public int m_DeviceType;
        public int m_Attr;
        public int m_UIDLength;
        public int m_MACLength;
        public int xfOptions;
        public IntPtr m_UID;
        public IntPtr m_MAC;
        public IntPtr DomainHandle;
        public BelongingsState m_DiscoveringState;
        public DiscoveryWay m_CommWay;
        public bool xmppSupport;
        public uint wanIP;
        public uint m_Version;
        public ushort wanAuthPort;
        public ushort wanAudioPort;
        public ushort wanVideoPort;
        public int VideoWidth;
        public int VideoHeight;
        public Dictionary<string, object> m_PlayArgs;

        public void Copy(BelongingsRecordManaged source)
        {
            m_bValid = source.m_bValid;
            m_SupportedFeatures = source.m_SupportedFeatures;
            m_WantedFeature = source.m_WantedFeature;
            m_Name = source.m_Name;
            m_DisplayVersionNumber = source.m_DisplayVersionNumber;
            m_Password = source.m_Password;
            m_UserName = source.m_UserName;
            m_Address = source.m_Address;
            m_Options = source.m_Options;
            jid = source.jid;
            serverType = source.serverType;
            m_Port = source.m_Port;
            m_DeviceType = source.m_DeviceType;
            m_Attr = source.m_Attr;
            m_UIDLength = source.m_UIDLength;
            m_MACLength = source.m_MACLength;
            xfOptions = source.xfOptions;
            m_UID = source.m_UID;
            m_MAC = source.m_MAC;
            DomainHandle = source.DomainHandle;
            m_DiscoveringState = source.m_DiscoveringState;
            m_CommWay = source.m_CommWay;
            xmppSupport = source.xmppSupport;
            wanIP = source.wanIP;
            m_Version = source.m_Version;
            wanAuthPort = source.wanAuthPort;
            wanAudioPort = source.wanAudioPort;
            wanVideoPort = source.wanVideoPort;
            VideoWidth = source.VideoWidth;
            VideoHeight = source.VideoHeight;
            m_PlayArgs = source.m_PlayArgs == null ? null : new Dictionary<string, object>(source.m_PlayArgs);
        }

        public void Dispose()
        {
            m_Password = null;
        }
    }

    /// <summary>
    /// The playback link to one receiver. The issue members are virtual so that a test can play
    /// the receiver; here the peer cannot be reached, so every issue is refused.
    /// </summary>
    public class PMPBCManaged
    {
        private readonly object handle = new object();
        internal IPMPBCGUIDelegate guiDelegate;

        public object GetHandle()
        {
            return handle;
        }

        public void SetGUIDelegate(IPMPBCGUIDelegate guiDelegate)
        {
            this.guiDelegate = guiDelegate;
        }

        public virtual bool IssueCommand2Peer(string command, Dictionary<string, object> argument, PBCReturnHandler handler, uint exchangeID)
        {
            return false;
        }

        /// <summary>
        /// The reply carries userData back to handler under InData["UserData"].
        /// </summary>
        public virtual bool IssueCommand2Peer(string command, Dictionary<string, object> argument, PBCReturnHandler handler, uint exchangeID, PBCReturnHandler userData)
        {
            return false;
        }

        public virtual PMJobManaged IssueJob2Peer(string jobName, Dictionary<string, object> argument, JobEventHandler handler)
        {
            return null;
        }
    }

    public class PMJobManaged
    {
    }
}
