/*
 * Wraps the PeerMedia player in an application-wide object. The constructor configures logging,
 * creates and initialises the player, logs in to the LAN domain and registers handlers with the
 * notification and operation managers, then publishes itself as the default instance. Domain
 * status notifications supply the handle that probing needs. Scan notifications become observer
 * calls and discovered-host records. Operations sent to the GUI executor run on the WPF
 * dispatcher, and the static helpers at the end format debug text and log it at LS_INFO.
 */
using System;
using System.Collections.Generic;
using PeerMedia;
using System.Windows;
using System.Diagnostics;
using System.Reflection;
using PMPlayerWPF;
using System.Runtime.InteropServices;

namespace NSSModel 
{
    public class PMSystem
    {
        /// <summary>
        /// This is static, so it has to be set before a PMSystem is constructed. The constructor
        /// reads it once when it logs in to the LAN domain, and the password below works the same
        /// way.
        /// </summary>
        public static String LanDomainUserName
        {
            get
            {
                return m_LanDomainUserName;
            }
            set
            {
                m_LanDomainUserName =  value;
            }
        }
        public static String LanDomainUserPassword
        {
            get
            {
                return m_LanDomainUserPassword;
            }
            set
            {
                m_LanDomainUserPassword = value;
            }
        }
        /// <summary>
        /// Returns null until a PMSystem has been constructed, and again after
        /// ReleaseDefaultPMSystem.
        /// </summary>
        public static PMSystem GetDefaultPMSystem()
        {
            return g_PMSystem;
        }
        /// <summary>
        /// Disposes the default instance's player and clears the default. If no default instance is
        /// set, the first line throws NullReferenceException.
        /// </summary>
        public static void ReleaseDefaultPMSystem()
        {
            g_PMSystem.m_PMPlayer.Dispose();
            GC.SuppressFinalize(g_PMSystem);
            g_PMSystem = null;
        }
        /// <summary>
        /// Set only at the end of the constructor, so a constructor that throws earlier leaves the
        /// previous default in place.
        /// </summary>
        private static PMSystem g_PMSystem = null;
        /// <summary>
        /// Public but owned by this instance, since ReleaseDefaultPMSystem disposes it.
        /// </summary>
        public PMPlayerManaged m_PMPlayer = null;
        public BelongingsScanObserver m_BelongingsScanObserver = null;

        public PeerMedia.BelongingsManagerManaged m_BelongingsManager;
        public PeerMedia.CommandManagerManaged m_CommandManager;

        private static String m_LanDomainUserName;
        private static String m_LanDomainUserPassword;

        public PMSystem(String LogPath)
        {
            // configure the notification manager
            PeerMedia.NotificationManagerManaged theNotificationMgr = 
                PeerMedia.NotificationManagerManaged.defaultNotificationManager();

            // configure the pmplayer
            if(LogPath != null)
            {
                // The log file path is posted to the notification manager before the player
                // exists, as a "VALUE" entry under the log-file configuration key.
                Dictionary<String, Object> theConfigData = new Dictionary<String, Object>();
                theConfigData.Add("VALUE", LogPath);
                theNotificationMgr.PostNotification(PMSystemDefines.PM_PLAYER_CONFIG_LOGFILE, theConfigData);
            }

            // create player            
            m_PMPlayer = new PMPlayerManaged();
            // The minor protocol version is changed before Init runs.
            if (AppSetting.GetDefaultSetting().m_Isi3V4Software)
            {
                m_PMPlayer.ChangePMProtocolVersionMinor(9);
            }

            // init
            m_PMPlayer.Init();
            // The host name starts from the app settings here and can be replaced later through
            // SetHostName.
            m_PMPlayer.SetHostName(AppSetting.GetDefaultSetting().ServerName);
            // set the display version.
            var AssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            m_PMPlayer.SetDisplayVersionNumber(AssemblyVersion);

            // These managers are fetched after Init and kept for the scan and probe methods below.
            m_BelongingsManager = m_PMPlayer.GetBelongingsManager();
            m_CommandManager = m_PMPlayer.GetCommandManager();

            // configure the notification manager
            theNotificationMgr.AddNotification(PMSystemDefines.PM_NOTIFICATION_DOMAIN_STATUS_CHANGE, OnLanDomainStatusChange);

            // login our domain
            m_PMPlayer.LoginDomain(
                                   PMSystemDefines.PM_LIVEDOMAIN_LAN,
                                   m_LanDomainUserName,
                                   m_LanDomainUserPassword,
                                   PMSystemDefines.PM_NOTIFICATION_DOMAIN_STATUS_CHANGE
                                   );

            //
            // process include scanning report from the default domain: "LiveDomain_Lan"
            //
            theNotificationMgr.AddNotification(PMSystemDefines.PM_NOTIFICATION_BELONGINGS_SCAN_STATUS, OnBelongingsScanReport);


            //
            // Register the GuiThreadExecutor.
            //
            OperationManagerManaged.defaultOperationManager().RegisterExecutor("GUIThreadExecutor", OnExecOperation);
            

            g_PMSystem = this;
        }

        /// <summary>
        /// Stays zero until a domain status notification reports PMDomainStatus_Ready with a
        /// DOMAINHANDLE entry. The probe methods pass whatever value it holds.
        /// </summary>
        public IntPtr m_DomainHandle = IntPtr.Zero;

        public void SetHostName(String HostName)
        {
            m_PMPlayer.SetHostName(HostName);
        }
        /// <summary>
        /// Returns true whatever StartScanBelongings does.
        /// </summary>
        public bool StartScanBelongings()
        {

            m_BelongingsManager.StartScanBelongings();

            return true;
        }
        public void StopScanBelongings()
        {

            m_BelongingsManager.StopScanBelongings();    
        }
        /// <summary>
        /// Returns whatever StartProbeDomain reports. If called before a Ready status has arrived,
        /// it passes IntPtr.Zero.
        /// </summary>
        public bool StartProbeLanDomain()
        {
            return m_BelongingsManager.StartProbeDomain(this.m_DomainHandle);
        }
        public void StopProbeLanDomain()
        {
            m_BelongingsManager.StopProbeDomain(this.m_DomainHandle);
        }
        public bool ProbeBelonging(BelongingsRecordManaged rc)
        {
            return m_BelongingsManager.ProbeBelonging(rc);
        }
        /*
         * Handler Methods
         */

        // This method is called when something happens to our LAN topology
        private void OnLanDomainStatusChange(Dictionary<String, Object> theData)
        {
            // we respond to changes in our state
            PMDomainStatus theStatus = (PMDomainStatus)theData["STATE"];
            switch (theStatus)
            {
                case PMDomainStatus.PMDomainStatus_Ready:
                    // The handle is kept for later probing, and the other states leave the stored
                    // handle unchanged.
                    m_DomainHandle = (IntPtr)(theData["DOMAINHANDLE"]);
                    break;
                case PMDomainStatus.PMDomainStatus_Disabled:
                    break;
                case PMDomainStatus.PMDomainStatus_Error:
                    break;
                case PMDomainStatus.PMDomainStatus_Degraded:
                    break;
            }
        }

        // This method is called when hosts list are updated
        private void OnBelongingsScanReport(Dictionary<String, Object> theData)
        {
            // A missing "Status" key makes the dictionary indexer throw KeyNotFoundException.
            int theCmd = (int)theData["Status"];
            // True means the handler returns right after the observer call. Only Scan_Inprogress
            // and Probe_Inprogress clear it, so only those two go on to build a record.
            bool bCallBack = true;
            switch (theCmd)
            {
                case (int)BelongingsState.Scan_Start:
                    OutputDebugMessage_F("Domain Scan Start");
                    break;
                case (int)BelongingsState.Scan_Inprogress:
                    {
                        bCallBack = false;
                    }

                    break;
                case (int)BelongingsState.Scan_Stopped:
                    OutputDebugMessage_F("Domain Scan stopped");
                    break;
                case (int)BelongingsState.Probe_Start:
                    OutputDebugMessage_F("Domain probing Start, change UI");
                    break;
                case (int)BelongingsState.Probe_Inprogress:
                    OutputDebugMessage_F("Domain probing Inprogress");
                    bCallBack = false;
                    break;
                case (int)BelongingsState.Probe_Stopped:
                    OutputDebugMessage_F("Domain probing Stopped, change UI");
                    break;
                // An unrecognised status returns before the observer hears of it.
                default:
                    return;
            }

            // The observer field is public and may be null, in which case scan events are dropped.
            if (m_BelongingsScanObserver != null)
            {
                m_BelongingsScanObserver.OnScanEvent(theCmd);
            }

            if (bCallBack)
            {
                return;
            }
            Object theCallBackData;
            BelongingsRecordManaged theRecord = new BelongingsRecordManaged();
            theRecord.m_bValid = true;

            // From here every listed key has to be present, because the indexer throws on a
            // missing key. The direct casts unbox, so a value boxed as an unrelated type throws
            // InvalidCastException.
            theCallBackData = theData["m_SupportedFeatures"];
            theRecord.m_SupportedFeatures = (UInt32)theCallBackData;

            theCallBackData = theData["m_WantedFeature"];
            theRecord.m_WantedFeature = (UInt32)theCallBackData;


            theCallBackData = theData["m_Name"];
            theRecord.m_Name = (String)theCallBackData;

            theCallBackData = theData["m_DisplayVersionNumber"];
            theRecord.m_DisplayVersionNumber = (String)theCallBackData;

            theCallBackData = theData["m_Password"];
            theRecord.m_Password = (String)theCallBackData;

            theCallBackData = theData["m_Address"];
            theRecord.m_Address = (String)theCallBackData;

            theCallBackData = theData["m_Options"];
            theRecord.m_Options = (String)theCallBackData;

            theCallBackData = theData["m_Port"];
            theRecord.m_Port = (int)theCallBackData;

            theCallBackData = theData["m_DeviceType"];
            theRecord.m_DeviceType = (int)theCallBackData;

            theCallBackData = theData["m_DiscoveringState"];
            theRecord.m_DiscoveringState = (BelongingsState)theCallBackData;

            theCallBackData = theData["m_CommWay"];
            theRecord.m_CommWay = (DiscoveryWay)theCallBackData;

            theCallBackData = theData["m_Attr"];
            theRecord.m_Attr = (int)theCallBackData;

            theCallBackData = theData["m_UIDLength"];
            theRecord.m_UIDLength = (int)theCallBackData;

            theCallBackData = theData["m_UID"];
            theRecord.m_UID = (IntPtr)theCallBackData;

            theCallBackData = theData["m_MACLength"];
            theRecord.m_MACLength = (int)theCallBackData;

            theCallBackData = theData["m_MAC"];
            theRecord.m_MAC = (IntPtr)theCallBackData;

            theCallBackData = theData["jid"];
            theRecord.jid = (String)theCallBackData;
            theCallBackData = theData["serverType"];
            theRecord.serverType = (String)theCallBackData;
            theCallBackData = theData["xmppSupport"];
            theRecord.xmppSupport = (bool)theCallBackData;

            theCallBackData = theData["xfOptions"];
            theRecord.xfOptions = (int)theCallBackData;
            theCallBackData = theData["wanIP"];
            theRecord.wanIP = (UInt32)theCallBackData;
            theCallBackData = theData["wanAuthPort"];
            // Convert.ToUInt16 takes any convertible numeric value, not only a boxed ushort. For
            // example, a boxed int 8080 becomes 8080, but a value outside 0 to 65535 throws
            // OverflowException.
            theRecord.wanAuthPort = Convert.ToUInt16(theCallBackData);
            theCallBackData = theData["wanAudioPort"];
            theRecord.wanAudioPort = Convert.ToUInt16(theCallBackData);
            theCallBackData = theData["wanVideoPort"];
            theRecord.wanVideoPort = Convert.ToUInt16(theCallBackData);

            theCallBackData = theData["DomainHandle"];
            theRecord.DomainHandle = (IntPtr)theCallBackData;

            theCallBackData = theData["m_Version"];
            theRecord.m_Version = (UInt32)theCallBackData;

            // The record is routed by its own m_DiscoveringState, not by the Status that brought
            // it here. Scan_Inprogress adds it, Scan_Start removes it, and any other state, such
            // as a probe state, reaches no observer method.
            if (theRecord.m_DiscoveringState == BelongingsState.Scan_Inprogress)
            {
                if (m_BelongingsScanObserver != null)
                {
                    m_BelongingsScanObserver.addDiscoverBelongingRecord(theRecord);
                }
            }
            else if (theRecord.m_DiscoveringState == BelongingsState.Scan_Start)
            {
                if (m_BelongingsScanObserver != null)
                {
                    m_BelongingsScanObserver.delDiscoverBelongingRecord(theRecord);
                }
            }
        }

        private String PM_EXECUTOR_GUITHREAD_OP_PROCESSHIDEVENT = "ProcessHIDEvent";
        /// <summary>
        /// Executor registered as "GUIThreadExecutor"; it runs operations on the WPF dispatcher
        /// thread.
        /// </summary>
        private void OnExecOperation(OperationManaged Operation, bool bWait)
        {
            if (Operation.DoesExecutorDef())
            {
                return;
            }


            // With no current WPF Application there is no dispatcher, so the operation is dropped
            // without running.
            if (Application.Current == null)
            {
                return;
            }
            // With bWait, Dispatcher.Invoke returns only after the operation has run on the GUI
            // thread. Otherwise BeginInvoke queues the operation and returns at once.
            if(bWait)
            {
                Application.Current.Dispatcher.Invoke(new Action(() => {
                    Operation.ExecOperation();
                }));
            }
            else
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                    Operation.ExecOperation();
                }));
            }
        }
        //
        // PME is work under thread port mode, all function call back will appear at different thread, 
        // It is not allow to access any GUI components at any thread except GUI main thread, 
        // So we will need to use these operation here. 

        // Normal Debug Message out 
        public static void OutputDebugMessage(String sFormat, params object[] objects)
        {
            String message = String.Format(sFormat, objects);

            WrapperUtil.OutputLog(Logger.LS_INFO, message);
        }

        // Out put debug message with function name. 
        public static void OutputDebugMessage_F(String sFormat, params object[] objects)
        {
            // Frame 1 is the caller of this helper, so the class and method names logged belong to
            // the caller.
            StackFrame CallStack = new StackFrame(1, true);
            String FunctionName = CallStack.GetMethod().Name;
            String ClassName = CallStack.GetMethod().DeclaringType.Name;

            String message = String.Format(sFormat, objects);

            // Constructors are named ".ctor" or ".cctor", so a call from the PMSystem constructor
            // logs as "PMSystem:PMSystem".
            if (FunctionName.StartsWith("."))
                FunctionName = ClassName;

            // Output looks like "[NSS] [<date> 01:05:09] PMSystem:OnBelongingsScanReport, Domain
            // Scan Start"; HH is a 24-hour clock, so 13:05 prints as 13:05.
            message = "[NSS] [" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +"] " + ClassName + ":" + FunctionName + ", " + message;

            WrapperUtil.OutputLog(Logger.LS_INFO, message);
        }
    }
}
