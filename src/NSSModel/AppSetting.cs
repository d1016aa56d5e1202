/*
 * Holds the receiver's settings and moves them between an INI preset file, the current user's
 * registry and memory. The constructor fills an instance through Reset2Default. LoadSetting then
 * layers the Functions.ini values from a config folder on top, and after that the per-user
 * registry values, which it reads back only when the stored AutoSave flag is true. SaveSetting
 * mirrors that gate: with AutoSave on it writes the user values, and with it off it deletes them,
 * then records AutoSave either way. Most properties raise a change event carrying the old and new
 * values, while the public m_ fields change silently. One static instance can be shared through
 * GetDefaultSetting.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using System.Linq;
using INIFile;
using System.Net;

namespace NSSModel
{
    public class AppSetting
    {
        /// <summary>
        /// Shared instance handed out by GetDefaultSetting; it is null until the first call and
        /// again after ReleaseDefaultSetting.
        /// </summary>
        private static AppSetting g_DefaultSetting = null;
        /// <summary>
        /// Static, so every instance sees one value; each LoadSetting call overwrites it from the
        /// INI RemoteCursorMode entry with fallback 1, and the last call wins for all instances.
        /// </summary>
        public static int m_RemoteCursorMode = 1;  


        /// <summary>
        /// Backing field for AutoSave; Reset2Default assigns it directly, so that reset raises no
        /// AutoSaveChanged event.
        /// </summary>
        private bool m_bAutoSave   = false;
        private bool m_bOverwriteEnable = false;




        /// <summary>
        /// Neither Reset2Default, LoadSetting nor SaveSetting touches this field, so it starts at
        /// the int default of 0 and changes only through the property.
        /// </summary>
        private int  m_ResolutionIndex;
        /// <summary>
        /// The setter returns early when the value is unchanged, so the event fires only on a real
        /// change and receives the previous and new values. For example, setting 3 over 2 raises
        /// (sender, 2, 3), and setting 2 over 2 raises nothing. Every evented property in this
        /// class follows the same pattern.
        /// </summary>
        public  int  ResolutionIndex
        {
            set {                
                if (this.m_ResolutionIndex == value )
                { return; }
                int oldValue = this.m_ResolutionIndex;
                this.m_ResolutionIndex = value; 
                if (this.ResolutionIndexChanged != null)
                { this.ResolutionIndexChanged(this, oldValue, value); }
            }
            get { return this.m_ResolutionIndex; }
        }
        public delegate void ResolutionIndexChangedEventHandler ( Object Sender , int oldValue , int newValue );
        public  event ResolutionIndexChangedEventHandler ResolutionIndexChanged;



        /// <summary>
        /// Like ResolutionIndex, this is neither reset nor persisted here; it starts at 0.
        /// </summary>
        private int m_ResolutionType;
        public int ResolutionType
        {
            set
            {
                if (this.m_ResolutionType == value)
                { return; }
                int oldValue = this.m_ResolutionType;
                this.m_ResolutionType = value;
                if (this.ResolutionTypeChanged != null)
                { this.ResolutionTypeChanged(this, oldValue, value); }
            }
            get { return this.m_ResolutionType; }
        }
        public delegate void ResolutionTypeChangedEventHandler(Object Sender, int oldValue, int newValue);
        public event ResolutionTypeChangedEventHandler ResolutionTypeChanged;



        /// <summary>
        /// Filled only from the INI CustomerPreSet MaxConcurrentPresenter entry with fallback 1; no
        /// registry value overrides it.
        /// </summary>
        private int m_MaxConcurrentPresenter       = 1;
        public int MaxConcurrentPresenter
        {
            set {                
                if (this.m_MaxConcurrentPresenter == value)
                { return; }
                int oldValue = this.m_MaxConcurrentPresenter;
                this.m_MaxConcurrentPresenter = value; 
                if (this.MaxConcurrentPresenterChanged != null) 
                { this.MaxConcurrentPresenterChanged(this, oldValue, value); }
            }
            get { return this.m_MaxConcurrentPresenter; }
        }
        public delegate void MaxConcurrentPresenterChangedEventHandler ( Object Sender , int oldValue , int newValue );
        public event MaxConcurrentPresenterChangedEventHandler MaxConcurrentPresenterChanged;



        /// <summary>
        /// Saved to and read from the registry value AspectRatio only while AutoSave is on; a
        /// missing value reads back as 0 because no fallback is passed.
        /// </summary>
        private int m_AspectRatio = 0;
        public  int AspectRatio
        {
            set { 
                
                if ( this.m_AspectRatio == value )
                { return; }
                int oldValue = this.m_AspectRatio ;
                this.m_AspectRatio = value ; 
                if (this.AspectRatioChanged != null)
                { this.AspectRatioChanged(this, oldValue, value); }                
            }
            get { return this.m_AspectRatio ; }
        }
        public delegate void AspectRatioChangedEventHandler ( Object Sender , int oldValue , int newValue );
        public  event AspectRatioChangedEventHandler AspectRatioChanged; 



        /// <summary>
        /// Defaults to true; LoadSetting passes the current value as the registry fallback, so a
        /// missing AutoRatio value keeps true instead of turning false.
        /// </summary>
        private bool m_bAutoRatio  =true;
        public  bool AutoRatio
        {
            set {
                                if ( this.m_bAutoRatio == value)
                { return; }
                bool oldValue = this.m_bAutoRatio ;
                this.m_bAutoRatio = value; 
                if (this.AutoRatioChanged != null)
                { this.AutoRatioChanged(this, oldValue, value); }                
            }
            get { return this.m_bAutoRatio; }
        }
        public delegate void AutoRatioChangedEventHandler ( Object Sender , bool oldValue , bool newValue );
        public  event AutoRatioChangedEventHandler AutoRatioChanged;           



        /// <summary>
        /// Set first from the INI AutoAdjEnable entry, then replaced by the registry AutoAdj value
        /// when AutoSave is on; with no fallback, a missing registry value yields false.
        /// </summary>
        private bool m_bAutoAdj = false;
        public  bool AutoAdj
        {
            set { 
                if ( this.m_bAutoAdj == value )
                { return; }
                bool oldValue = this.m_bAutoAdj ;
                this.m_bAutoAdj = value ; 
                if (this.AutoAdjChanged != null)
                { this.AutoAdjChanged(this, oldValue, value); }
            }
            get { return this.m_bAutoAdj ; }
        }
        public delegate void AutoAdjChangedEventHandler ( Object Sender , bool oldValue , bool newValue );
        public  event AutoAdjChangedEventHandler AutoAdjChanged;               



        /// <summary>
        /// Gate for both persistence paths. LoadSetting reads user values back only when the stored
        /// AutoSave is true, and SaveSetting writes them when it is true and deletes them when it
        /// is false.
        /// </summary>
        public  bool    AutoSave
        {
            set
            {				                
                if (this.m_bAutoSave == value)
                { return; }
                bool oldValue = this.m_bAutoSave;
                this.m_bAutoSave = value;
                if (this.AutoSaveChanged != null)
                { this.AutoSaveChanged(this, oldValue, value); }
            }
            get { return this.m_bAutoSave ; }            
        }
        public delegate void AutoSaveChangedEventHandler( Object Sender , bool oldValue , bool newValue );
        public  event AutoSaveChangedEventHandler AutoSaveChanged;

        /// <summary>
        /// These fields are persisted only under AutoSave: SaveSetting writes them and LoadSetting
        /// reads them back without a fallback, so a missing value becomes false or 0.
        /// </summary>
        public bool     m_bDisableAero;
        public int      m_iHWEncIdx;
        public bool     m_bEnableHWEncoder;
        public int      m_iEO_ProfileIdx;        
        public bool     m_bDisableOverlayBlending;
        /// <summary>
        /// LoadSetting overwrites the defaults of these fields from the registry when AutoSave is
        /// on and the value is stored.
        /// </summary>
        public int      m_iFPSConstraint = 35;
        /// <summary>
        /// The -1 default survives a load when no EO_BitRate value is stored, because the current
        /// value is passed as the registry fallback.
        /// </summary>
        public int      m_iEO_BitRate = -1;



		public enum PairingMode
        {
             kNPM_UVC  = 0 ,
             kNPM_WiFi = 1 ,
             kNPM_HID  = 2 
        }



        /// <summary>
        /// LoadSetting assigns the backing field directly from the INI NetworkPairing PairingMode
        /// entry, bypassing this setter, so loading never raises NetworkPairingModeChanged;
        /// Reset2Default goes through the property.
        /// </summary>
        private int     m_NetworkPairingMode;
        public  int     NetworkPairingMode
        {
            set
            {
                if (this.m_NetworkPairingMode == value)
                { return; }
                int oldValue = this.m_NetworkPairingMode;
                this.m_NetworkPairingMode = value;
                if (this.NetworkPairingModeChanged != null)
                { this.NetworkPairingModeChanged(this, oldValue, value); }
            }
            get { return this.m_NetworkPairingMode; }
        }
        public delegate void NetworkPairingModeChangedEventHandler(Object Sender, int oldValue, int newValue);
        public event NetworkPairingModeChangedEventHandler NetworkPairingModeChanged;



        public enum kResolutionType
        {
            kAppSetting_ResolutionHDMI  =0,
            kAppSetting_ResolutionVGA   =1,
        }
        //--[ Overwrite key glags feature ]--------------------------------------------
        public bool OverwriteEnable
        {
            // The INI OverwriteEnable entry sets this first. It is forced to true when the
            // registry key has to be created, and replaced by the registry value when AutoSave is
            // on and the value is stored.
            set
            {
                if (this.m_bOverwriteEnable == value) { return; }
                bool oldValue = this.m_bOverwriteEnable;
                this.m_bOverwriteEnable = value;
                if (this.OverwriteEnableChanged != null) { this.OverwriteEnableChanged(this, oldValue, value); }
            }
            get { return this.m_bOverwriteEnable; }
        }
        public delegate void OverwriteEnableChangedEventHandler(Object Sender, bool oldValue, bool newValue);
        public event OverwriteEnableChangedEventHandler OverwriteEnableChanged;


        /// <summary>
        /// These Allow properties raise no change events and are not written to the registry;
        /// LoadSetting fills them only from the INI CustomerPreSet section, where a missing entry
        /// gives false.
        /// </summary>
        public bool AllowBackchannelWhenMultiView
        {
            set { this.m_AllowBackchannelWhenMultiView = value; }
            get { return this.m_AllowBackchannelWhenMultiView; }
        }

        public bool AllowAirplay
        {
            set { this.m_AllowAirplay = value; }
            get { return this.m_AllowAirplay; }
        }      
        
        public bool AllowAirplayPasscode
        {
            set { this.m_AllowAirplayPasscode = value; }
            get { return this.m_AllowAirplayPasscode; }
        }

        public bool AllowAirplayYoutube
        {
            set { this.m_AllowAirplayYoutube = value; }
            get { return this.m_AllowAirplayYoutube; }
        }

        public bool AllowRTSP
        {
            set { this.m_AllowRTSP = value; }
            get { return this.m_AllowRTSP; }
        }

        public bool AllowTxPairing
        {
            set { this.m_AllowTxPairing = value; }
            get { return this.m_AllowTxPairing; }
        }


        /// <summary>
        /// Within this class only the field initializer gives this a value, an empty string.
        /// </summary>
        public string AirViewIPAddress
        {
            set { this.m_AirViewIPAddress = value; }
            get { return this.m_AirViewIPAddress; }
        }

        /// <summary>
        /// Starts as the machine's host name from Dns.GetHostName. A stored ServerName registry
        /// value replaces it only when AutoSave is on.
        /// </summary>
        public string ServerName
        {
            set { this.m_serverName = value; }
            get { return this.m_serverName; }           
        }

        /// <summary>
        /// LoadSetting sets both from the INI first, and the registry USBBackChannel and
        /// RemoteCursor values replace them only when present, so a missing registry value keeps
        /// the INI choice.
        /// </summary>
        public bool m_bUSBBackChannelEnable;
        public bool m_bRemoteCursorEnable;
        /// <summary>
        /// The file-share values are read from the registry without a presence check, so under
        /// AutoSave a missing value resets them to false or an empty string.
        /// </summary>
        public  bool m_bFileShareEnable = false;
        public string m_FileSharePinCode = "";
        public string m_FileShareRootPath = "";
        public bool m_bAutoScaleDown;
        public bool m_bHardwareDecodeEnable;
        public  bool m_bSoAPEnable = false;
        public  bool m_bAirViewEnable = true;
        /// <summary>
        /// None of the encoder tuning fields from here to m_iUseSlicedThreadIdx is read or written
        /// by LoadSetting or SaveSetting. They keep their Reset2Default values until other code
        /// assigns them.
        /// </summary>
        public int m_iBitRate      = -1;
        public int m_iVBVMaxRate   = -1;

        public int m_iProfileIdx;
        public int m_iPresetIdx;
        public int m_iTuneIdx;
        public int m_iModeIdx;
        public int m_iQP           = -1;
        public float m_fIpratio    = -1;
        public float m_fPbratio    = -1;
        public int m_iVBVBufferSize= -1;
        public float m_fCRF        = -1;
        public int m_iIntraRefresh = -1;
        public int m_iDeblocking   = -1;         
        public int m_iThreadNum = -1;    
        public int m_iUseSlicedThreadIdx;
        public string strAdmPwd = "";
        public string m_strUpdateUrl = String.Empty;
        /// <summary>
        /// Resolved at construction, and resolved again by Reset2Default, which the constructor
        /// calls right after.
        /// </summary>
        private string m_serverName = Dns.GetHostName();
        public string m_loginCode = String.Empty;
        public string m_ConnectingName = String.Empty;
        /// <summary>
        /// Replaced by the registry ConnectingNameSwitch value when one is stored; it has no INI
        /// entry.
        /// </summary>
        public int m_ConnectingNameSwitch = 1;
        /// <summary>
        /// LoadSetting maps the registry strings Off, On and Random to 0, 1 and 2, so 2 here means
        /// Random. The INI LoginSwitch entry sets it first, with fallback 2.
        /// </summary>
        public int m_codeSwitch = 2;

        //--[ Initial mode ]--------------------------------------------
        public int m_StandbyMode = 1;
        //--[HowToConnect]----------------------------------------------
        public int m_HowToConnectHdmi = 1;
        /// <summary>
        /// These values, together with m_HowToConnectHdmi above, are set from the INI
        /// CustomerPreSet entries with fallback 1. A stored registry value of the same name
        /// replaces each one when AutoSave is on.
        /// </summary>
        public int m_HowToConnectApple = 1;
        public int m_HowToConnectAndroid = 1;
        public int m_HowToConnectWindows = 1;

        public int m_netPrioritySwitch = 1; // 0: Ethernet, 1: WiFi, 2: HotSpot
        /// <summary>
        /// Has no INI entry; only the registry AttendeePreview value changes it on load, otherwise
        /// it stays 3.
        /// </summary>
        public int m_attendeePreview = 3;

        /// <summary>
        /// Both come from the INI Information section, with an empty string when the entry is
        /// missing.
        /// </summary>
        public string m_Company = "";
        public string m_Product = "";

        /// <summary>
        /// Read from the INI Functions section, not CustomerPreSet like most other flags.
        /// </summary>
        public bool m_Isi3V4Software = false;

        /// <summary>
        /// LoadSetting sets this to D3D11 or D3D9 from the running OS version; it stays empty until
        /// a load.
        /// </summary>
        public string m_InformWallVideoRender = "";


        /// <summary>
        /// The constructor stores the given key, but LoadSetting replaces it with a fixed path
        /// under the current user's hive. SaveSetting opens whatever path is stored at call time.
        /// </summary>
        private string m_RegKey;
        public string RegistryKey
        {
            set { m_RegKey = value; }
            get { return m_RegKey; }
        }

        // Overwrite key glags & others...        
        

        private bool m_AllowBackchannelWhenMultiView = false;
        /// <summary>
        /// All of these start false. Reset2Default resets only AllowBackchannelWhenMultiView, so a
        /// reset leaves the Airplay, RTSP and TxPairing flags at whatever LoadSetting or a caller
        /// set.
        /// </summary>
        private bool m_AllowAirplay = false;
        private bool m_AllowAirplayYoutube = false;
        private bool m_AllowAirplayPasscode = false;
        private bool m_AllowRTSP = false;
        private bool m_AllowTxPairing = false;

        /// <summary>
        /// Comes from the INI UIStyle FontFamily entry with a null fallback, so it can be null
        /// after a load.
        /// </summary>
        public string m_FontFamily;
        
        
        private string m_AirViewIPAddress = "";
        /// <summary>
        /// Reset2Default runs inside the constructor, before any caller can subscribe, so none of
        /// the property events it touches has a handler yet.
        /// </summary>
        public AppSetting(string RegKey)
        {
            m_RegKey = RegKey;
            Reset2Default(this);
        }

        /// <summary>
        /// Created lazily with a null registry key on the first call, and the same instance is
        /// returned after that. LoadSetting must set a key before SaveSetting can open one.
        /// </summary>
        public static AppSetting GetDefaultSetting()
        {
            if (g_DefaultSetting != null) { return g_DefaultSetting; }
            g_DefaultSetting = new AppSetting(null);
            return g_DefaultSetting;
        }

        /// <summary>
        /// Only drops the shared reference; the next GetDefaultSetting call builds a new instance
        /// with Reset2Default values.
        /// </summary>
        public static void ReleaseDefaultSetting()
        {
            if (g_DefaultSetting != null) { g_DefaultSetting = null;  }
        }

        /// <summary>
        /// Layers the sources in order: INI presets, then an OS-based renderer choice, then
        /// registry user values when AutoSave is on, so later sources win. It has no false return,
        /// and registry or INI failures surface as exceptions.
        /// </summary>
        public static bool LoadSetting(AppSetting Setting, string configFolder)
        {
            // from: Registry to: Local variable
            
            
            
            
            RegistryKey nKey = null;
            //--------------------------------------------------------------------------    
            //  CustomerPreSet
            //--------------------------------------------------------------------------
            GetIniFile fileFunction = new GetIniFile(configFolder + "\\Functions.ini");
            // Assignments through properties such as MaxConcurrentPresenter and AutoSave run their
            // setters, so subscribed handlers fire here when a loaded value differs from the
            // current one.
            Setting.MaxConcurrentPresenter = fileFunction.GetIntValue("CustomerPreSet", "MaxConcurrentPresenter", 1 );
            m_RemoteCursorMode = fileFunction.GetIntValue("CustomerPreSet", "RemoteCursorMode", 1);
            // Convert.ToBoolean on an int treats any nonzero value as true, so an INI value of 2
            // becomes true and 0 becomes false.
            Setting.m_bUSBBackChannelEnable = System.Convert.ToBoolean(fileFunction.GetIntValue("CustomerPreSet", "USBBackChannelEnable", 0));
            Setting.m_bRemoteCursorEnable = System.Convert.ToBoolean(fileFunction.GetIntValue("CustomerPreSet", "RemoteCursorEnable", 0) );
            // The INI fallback is 1, which makes AutoSave true when the entry is missing. A stored
            // registry AutoSave value later replaces this.
            Setting.AutoSave = System.Convert.ToBoolean(fileFunction.GetIntValue("CustomerPreSet", "AutoSaveEnable", 1));
            Setting.AutoAdj = System.Convert.ToBoolean(fileFunction.GetIntValue("CustomerPreSet", "AutoAdjEnable", 0));
            Setting.m_bAutoScaleDown = System.Convert.ToBoolean(fileFunction.GetIntValue("CustomerPreSet", "AutoScaleDownEnable", 0));
            Setting.OverwriteEnable = System.Convert.ToBoolean(fileFunction.GetIntValue("CustomerPreSet", "OverwriteEnable", 0));
            Setting.AllowBackchannelWhenMultiView = System.Convert.ToBoolean(fileFunction.GetIntValue("CustomerPreSet", "AllowBackchannelWhenMultiView", 0));
            Setting.AllowAirplay = System.Convert.ToBoolean(fileFunction.GetIntValue("CustomerPreSet", "AllowAirplay", 0));
            Setting.AllowAirplayPasscode = System.Convert.ToBoolean(fileFunction.GetIntValue("CustomerPreSet", "AllowAirplayPasscode", 0));
            Setting.AllowAirplayYoutube = System.Convert.ToBoolean(fileFunction.GetIntValue("CustomerPreSet", "AllowAirplayYoutube", 0));
            Setting.AllowRTSP = System.Convert.ToBoolean(fileFunction.GetIntValue("CustomerPreSet", "AllowRTSP", 0));
            Setting.AllowTxPairing = System.Convert.ToBoolean(fileFunction.GetIntValue("CustomerPreSet", "AllowTxPairing", 0));
            Setting.m_codeSwitch = fileFunction.GetIntValue("CustomerPreSet", "LoginSwitch", 2);
            Setting.m_Isi3V4Software = System.Convert.ToBoolean(fileFunction.GetIntValue("Functions", "I3V4Software", 0));
            // The fallback here is 2, while the field initializer is 1; a missing INI entry
            // therefore gives 2 after a load.
            Setting.m_StandbyMode = fileFunction.GetIntValue("CustomerPreSet", "StandbyMode", 2 );
            Setting.m_HowToConnectHdmi = fileFunction.GetIntValue("CustomerPreSet", "HowToConnectHdmi", 1 );
            Setting.m_HowToConnectApple = fileFunction.GetIntValue("CustomerPreSet", "HowToConnectApple", 1 );
            Setting.m_HowToConnectAndroid = fileFunction.GetIntValue("CustomerPreSet", "HowToConnectAndroid", 1 );
            Setting.m_HowToConnectWindows = fileFunction.GetIntValue("CustomerPreSet", "HowToConnectWindows", 1 );
            Setting.m_netPrioritySwitch = fileFunction.GetIntValue("CustomerPreSet", "NetPrioritySwitch", 1 ); //0:Ethenet , 1:WiFi , 2:Hot Spot
            Setting.m_bHardwareDecodeEnable = System.Convert.ToBoolean(fileFunction.GetIntValue("CustomerPreSet", "HardwareDecodeEnable", 0));
            Setting.m_bSoAPEnable = System.Convert.ToBoolean(fileFunction.GetIntValue("CustomerPreSet", "SoftAPEnable", 0));
            Setting.m_bAirViewEnable = System.Convert.ToBoolean(fileFunction.GetIntValue("CustomerPreSet", "AirViewEnable", 1));




            //--------------------------------------------------------------------------
            //  NetworkPairing
            //--------------------------------------------------------------------------
            Setting.m_NetworkPairingMode = fileFunction.GetIntValue("NetworkPairing", "PairingMode", 0);

            // Reads the version the runtime reports for the OS, split into major and minor parts
            // for the comparison below.
            int wMajorVersion = Environment.OSVersion.Version.Major;
            int wMinorVersion = Environment.OSVersion.Version.Minor;

            // Version 6.2 or later gives D3D11: 6.2 and 10.0 give D3D11, 6.1 gives D3D9.
            if ((wMajorVersion > 6) || ((wMajorVersion == 6) && (wMinorVersion >= 2)) )
            {
                Setting.m_InformWallVideoRender = "D3D11";
            }
            else
            {
                Setting.m_InformWallVideoRender = "D3D9";
            }

            //--------------------------------------------------------------------------
            //  Information
            //--------------------------------------------------------------------------
            Setting.m_Company = fileFunction.GetStrValue( "Information", "Company", "");
            Setting.m_Product = fileFunction.GetStrValue( "Information", "Product", "");
            // A null fallback, so callers must handle m_FontFamily being null when the INI has no
            // UIStyle FontFamily entry.
            Setting.m_FontFamily = fileFunction.GetStrValue("UIStyle", "FontFamily", null);

            //--------------------------------------------------------------------------
            // Current User Setting 
            //--------------------------------------------------------------------------
            Setting.m_RegKey = @"Software\Renmelio\nScreenShareRx";
            nKey = Registry.CurrentUser.OpenSubKey(Setting.m_RegKey, true);     
       
            if ( nKey == null )
            {
                // First-run path: create the key, force OverwriteEnable on, and save. SaveSetting
                // opens its own handle to the new key, writes or deletes the user values according
                // to the INI AutoSave, and always stores AutoSave. That makes the AutoSave branch
                // below read back what was just written.
                nKey = Registry.CurrentUser.CreateSubKey( Setting.m_RegKey );
                Setting.OverwriteEnable = true ;
                SaveSetting( Setting);
            }
   

            // Second attempt in case the key is still null after the first-run branch.
            if ( nKey == null )
            {
                nKey = Registry.CurrentUser.CreateSubKey( Setting.m_RegKey );                
            }

            //--------------------------------------------------------------------------
            if ( nKey.GetValue("AutoSave" ) == null )
            {
                // Reached when the key existed but held no AutoSave value; it stores the current
                // flag and skips every other registry read, so the INI values stay in effect.
                nKey.SetValue( "AutoSave" , Setting.m_bAutoSave );
            }
            else
            {
                // SaveSetting writes a bool through SetValue, which stores its string form.
                // Convert.ToBoolean turns the stored "True" back into true. When it reads false,
                // every registry user value is ignored and the INI values remain.
                Setting.AutoSave = System.Convert.ToBoolean( nKey.GetValue("AutoSave" ) );
                if (Setting.AutoSave == true)
                {
                    // Most reads in this group have no null check. Convert turns a missing value
                    // into false, 0 or an empty string. AutoRatio, FPSConstraint and EO_BitRate,
                    // whose defaults are not that, keep their current value when it is missing.
                    Setting.AspectRatio = System.Convert.ToInt32( nKey.GetValue("AspectRatio" ) );
                    // Example: with no AutoRatio value stored, GetValue returns the current true,
                    // and AutoRatio stays true.
                    Setting.AutoRatio = System.Convert.ToBoolean(nKey.GetValue("AutoRatio", Setting.AutoRatio));
                    Setting.AutoAdj = System.Convert.ToBoolean(nKey.GetValue("AutoAdj"));
                    Setting.m_bDisableAero = System.Convert.ToBoolean( nKey.GetValue("DisableAero") );
                    Setting.m_bEnableHWEncoder = System.Convert.ToBoolean( nKey.GetValue("EnableHWEncoder") );
                    Setting.m_iHWEncIdx = System.Convert.ToInt32( nKey.GetValue("HWEncIdx") );
                    // With no FPSConstraint value stored, GetValue returns the current 35, and the
                    // constraint stays 35.
                    Setting.m_iFPSConstraint = System.Convert.ToInt32(nKey.GetValue("FPSConstraint", Setting.m_iFPSConstraint));
                    Setting.m_iEO_BitRate = System.Convert.ToInt32(nKey.GetValue("EO_BitRate", Setting.m_iEO_BitRate));
                    Setting.m_iEO_ProfileIdx = System.Convert.ToInt32( nKey.GetValue("EO_Profile") );
                    Setting.m_bDisableOverlayBlending = System.Convert.ToBoolean( nKey.GetValue("DisableOverlayBlending") );
                    
                    // The presence check keeps the INI-derived value when no registry value
                    // exists.
                    if ( nKey.GetValue("USBBackChannel" ) != null )
                    { Setting.m_bUSBBackChannelEnable = System.Convert.ToBoolean( nKey.GetValue("USBBackChannel") ); }
                    
                    if ( nKey.GetValue("RemoteCursor" ) != null )
                    { Setting.m_bRemoteCursorEnable = System.Convert.ToBoolean( nKey.GetValue("RemoteCursor") ); }
                    
                    Setting.m_bFileShareEnable = System.Convert.ToBoolean(nKey.GetValue("FileShareEnable"));                

                    Setting.m_FileSharePinCode = System.Convert.ToString(nKey.GetValue("FileSharePinCode"));

                    Setting.m_FileShareRootPath = System.Convert.ToString(nKey.GetValue("FileShareRootPath"));

                    
                    Setting.m_bAutoScaleDown = System.Convert.ToBoolean( nKey.GetValue("AutoScaleDown") ) ;

                        // From here on each read is guarded by a presence check, so a missing
                        // value keeps whatever the INI or the defaults set.
                        if (nKey.GetValue("ServerName") != null)
                        { Setting.ServerName = System.Convert.ToString(nKey.GetValue("ServerName")); }

                        if (nKey.GetValue("LoginCode") != null)
                        { Setting.m_loginCode = System.Convert.ToString(nKey.GetValue("LoginCode")); }

                        if (nKey.GetValue("ConnectingName") != null)
                        { Setting.m_ConnectingName = System.Convert.ToString(nKey.GetValue("ConnectingName")); }

                        if (nKey.GetValue("ConnectingNameSwitch") != null)
                        { Setting.m_ConnectingNameSwitch = System.Convert.ToInt32(nKey.GetValue("ConnectingNameSwitch")); }

                        if (nKey.GetValue("LoginSwitch") != null)
                        {
                            // SaveSetting stores an int, which converts directly. A string such as
                            // "Off" makes Convert.ToInt32 throw a FormatException, and the catch
                            // block handles it.
                            try
                            {
                                Setting.m_codeSwitch = System.Convert.ToInt32(nKey.GetValue("LoginSwitch"));
                            }
                            catch
                            {
                                // Maps the three known words to 0, 1 and 2; any other string
                                // leaves m_codeSwitch at its INI value.
                                string loginCode = System.Convert.ToString(nKey.GetValue("LoginSwitch"));
                                if (loginCode == "Off")
                                {
                                    Setting.m_codeSwitch = 0;
                                }
                                else if (loginCode == "On")
                                {
                                    Setting.m_codeSwitch = 1;
                                }
                                else if (loginCode == "Random")
                                {
                                    Setting.m_codeSwitch = 2;
                                }
                            }
                        }

                        // An int value here converts directly; this read, unlike LoginSwitch, has
                        // no string mapping, so a non-numeric value throws out of LoadSetting.
                        if (nKey.GetValue("StandbyMode") != null)
                        { Setting.m_StandbyMode = System.Convert.ToInt32(nKey.GetValue("StandbyMode")); }

                        if (nKey.GetValue("HowToConnectHdmi") != null)
                        { Setting.m_HowToConnectHdmi = System.Convert.ToInt32(nKey.GetValue("HowToConnectHdmi")); }

                        if (nKey.GetValue("HowToConnectApple") != null)
                        { Setting.m_HowToConnectApple = System.Convert.ToInt32(nKey.GetValue("HowToConnectApple")); }

                        if (nKey.GetValue("HowToConnectAndroid") != null)
                        { Setting.m_HowToConnectAndroid = System.Convert.ToInt32(nKey.GetValue("HowToConnectAndroid")); }

                        if (nKey.GetValue("HowToConnectWindows") != null)
                        { Setting.m_HowToConnectWindows = System.Convert.ToInt32(nKey.GetValue("HowToConnectWindows")); }

                        if (nKey.GetValue("NetPrioritySwitch") != null)
                        {
                            try
                            {
                                // Same pattern as LoginSwitch: an int converts directly, and a
                                // word goes to the catch block.
                                Setting.m_netPrioritySwitch = System.Convert.ToInt32(nKey.GetValue("NetPrioritySwitch"));
                            }
                            catch
                            {
                                // Maps "Ethernet" to 0, "WiFi" to 1 and "HotSpot" to 2, matching
                                // the field's own comment. An unknown word keeps the INI
                                // NetPrioritySwitch value.
                                string netPriority = System.Convert.ToString(nKey.GetValue("NetPrioritySwitch"));
                                if(netPriority == "Ethernet")
                                {
                                    Setting.m_netPrioritySwitch = 0;
                                }
                                else if (netPriority == "WiFi")
                                {
                                    Setting.m_netPrioritySwitch = 1;
                                }
                                else if (netPriority == "HotSpot")
                                {
                                    Setting.m_netPrioritySwitch = 2;
                                }
                            }
                        }

                        if (nKey.GetValue("AttendeePreview") != null)
                        { Setting.m_attendeePreview = System.Convert.ToInt32(nKey.GetValue("AttendeePreview")); }
                        
                        // Lets the stored user choice replace both the INI value and the forced
                        // true from first-run creation.
                        if (nKey.GetValue("OverwriteEnable") != null)
                        { Setting.OverwriteEnable = System.Convert.ToBoolean(nKey.GetValue("OverwriteEnable")); }

                        if (nKey.GetValue("HardwareDecodeEnable") != null)
                        { Setting.m_bHardwareDecodeEnable = System.Convert.ToBoolean(nKey.GetValue("HardwareDecodeEnable")); }

                        if (nKey.GetValue("AirViewEnable") != null)
                        { Setting.m_bAirViewEnable = System.Convert.ToBoolean(nKey.GetValue("AirViewEnable")); }




                    
                }

            }
            

            // Closes the handle opened or created above. Every path that reaches here returns
            // true.
            nKey.Close();
            return true;
        }

        /// <summary>
        /// Needs the key at m_RegKey to exist already, since it only opens and never creates it.
        /// LoadSetting sets that path and creates the key first.
        /// </summary>
        public static bool SaveSetting( AppSetting Setting)
        {
            RegistryKey nKey = Registry.CurrentUser.OpenSubKey( Setting.m_RegKey , true) ;

            // Returns false without writing anything, not even AutoSave, when the key cannot be
            // opened.
            if ( nKey == null ) { return false; }

            //--------------------------------------------------------------------------
            if (Setting.AutoSave == true)
            {
                // Ints are stored as DWORD values and bools as their string form, which
                // LoadSetting turns back with Convert.ToInt32 and Convert.ToBoolean.
                nKey.SetValue("AspectRatio", Setting.AspectRatio);     
                nKey.SetValue("AutoRatio", Setting.AutoRatio);
                nKey.SetValue("AutoAdj", Setting.AutoAdj);
                nKey.SetValue("OverwriteEnable", Setting.OverwriteEnable);
                nKey.SetValue("DisableAero", Setting.m_bDisableAero);
                nKey.SetValue("EnableHWEncoder", Setting.m_bEnableHWEncoder);
                nKey.SetValue("HWEncIdx", Setting.m_iHWEncIdx);
                nKey.SetValue("FPSConstraint", Setting.m_iFPSConstraint);
                nKey.SetValue("EO_BitRate", Setting.m_iEO_BitRate);
                nKey.SetValue("EO_Profile", Setting.m_iEO_ProfileIdx);
                nKey.SetValue("DisableOverlayBlending", Setting.m_bDisableOverlayBlending);            
                nKey.SetValue("USBBackChannel", Setting.m_bUSBBackChannelEnable);
                nKey.SetValue("RemoteCursor", Setting.m_bRemoteCursorEnable ); 
                nKey.SetValue("FileShareEnable" , Setting.m_bFileShareEnable );
                nKey.SetValue("FileSharePinCode" , Setting.m_FileSharePinCode );
                nKey.SetValue("FileShareRootPath" , Setting.m_FileShareRootPath );
                nKey.SetValue("HardwareDecodeEnable" , Setting.m_bHardwareDecodeEnable );
                nKey.SetValue("AirViewEnable", Setting.m_bAirViewEnable);
                nKey.SetValue("AutoScaleDown", Setting.m_bAutoScaleDown);

                nKey.SetValue("ServerName", Setting.ServerName);
                nKey.SetValue("LoginCode", Setting.m_loginCode);
                nKey.SetValue("ConnectingName", Setting.m_ConnectingName);
                nKey.SetValue("ConnectingNameSwitch", Setting.m_ConnectingNameSwitch);
                nKey.SetValue("LoginSwitch", Setting.m_codeSwitch);
                nKey.SetValue("NetPrioritySwitch", Setting.m_netPrioritySwitch);                
                nKey.SetValue("AttendeePreview", Setting.m_attendeePreview);
                nKey.SetValue("OverwriteEnable", Setting.OverwriteEnable);
                nKey.SetValue("StandbyMode", Setting.m_StandbyMode);
                nKey.SetValue("HowToConnectHdmi", Setting.m_HowToConnectHdmi);
                nKey.SetValue("HowToConnectApple", Setting.m_HowToConnectApple);
                nKey.SetValue("HowToConnectAndroid", Setting.m_HowToConnectAndroid);
                nKey.SetValue("HowToConnectWindows", Setting.m_HowToConnectWindows);
            }
            else
            {
                // Each delete is guarded by a name check because RegistryKey.DeleteValue(name)
                // throws when the value does not exist. Values left behind are harmless on load,
                // since LoadSetting reads them only while the stored AutoSave is true.
                if (nKey.GetValueNames().Contains("AutoAdj"))
                {
                    nKey.DeleteValue("AutoAdj");
                }

                if (nKey.GetValueNames().Contains("DisableAero"))
                {
                    nKey.DeleteValue("DisableAero");
                }

                if (nKey.GetValueNames().Contains("EnableHWEncoder"))
                {
                    nKey.DeleteValue("EnableHWEncoder");
                }

                if (nKey.GetValueNames().Contains("HWEncIdx"))
                {
                    nKey.DeleteValue("HWEncIdx");
                }

                if (nKey.GetValueNames().Contains("FPSConstraint"))
                {
                    nKey.DeleteValue("FPSConstraint");
                }

                if (nKey.GetValueNames().Contains("EO_BitRate"))
                {
                    nKey.DeleteValue("EO_BitRate");
                }

                if (nKey.GetValueNames().Contains("EO_Profile"))
                {
                    nKey.DeleteValue("EO_Profile");
                }

                if (nKey.GetValueNames().Contains("DisableOverlayBlending"))
                {
                    nKey.DeleteValue("DisableOverlayBlending");
                }

                if (nKey.GetValueNames().Contains("AspectRatio"))
                {
                    nKey.DeleteValue("AspectRatio");
                }

                if (nKey.GetValueNames().Contains("AutoRatio"))
                {
                    nKey.DeleteValue("AutoRatio");
                }



                if (nKey.GetValueNames().Contains("USBBackChannel"))
                {
                    nKey.DeleteValue("USBBackChannel");
                }

                if (nKey.GetValueNames().Contains("RemoteCursor"))
                {
                    nKey.DeleteValue("RemoteCursor");
                }

                if (nKey.GetValueNames().Contains("FileShareEnable"))
                {
                    nKey.DeleteValue("FileShareEnable");
                }

                if (nKey.GetValueNames().Contains("FileSharePinCode"))
                {
                    nKey.DeleteValue("FileSharePinCode");
                }
           
                if (nKey.GetValueNames().Contains("FileShareRootPath"))
                {
                    nKey.DeleteValue("FileShareRootPath");
                }

                // Also removes Language, a value that this class never writes.
                if (nKey.GetValueNames().Contains("Language"))
                {
                    nKey.DeleteValue("Language");
                }

                if (nKey.GetValueNames().Contains("ServerName"))
                {
                    nKey.DeleteValue("ServerName");
                }

                if (nKey.GetValueNames().Contains("ConnectingName"))
                {
                    nKey.DeleteValue("ConnectingName");
                }

                if (nKey.GetValueNames().Contains("ConnectingNameSwitch"))
                {
                    nKey.DeleteValue("ConnectingNameSwitch");
                }

                if (nKey.GetValueNames().Contains("LoginCode"))
                {
                    nKey.DeleteValue("LoginCode");
                }

                if (nKey.GetValueNames().Contains("LoginSwitch"))
                {
                    nKey.DeleteValue("LoginSwitch");
                }

                if (nKey.GetValueNames().Contains("NetPrioritySwitch"))
                {
                    nKey.DeleteValue("NetPrioritySwitch");
                }

                if (nKey.GetValueNames().Contains("AttendeePreview"))
                {
                    nKey.DeleteValue("AttendeePreview");
                }

                if (nKey.GetValueNames().Contains("OverwriteEnable"))
                {
                    nKey.DeleteValue("OverwriteEnable");
                }

                if (nKey.GetValueNames().Contains("HardwareDecodeEnable"))
                {
                    nKey.DeleteValue("HardwareDecodeEnable");
                }
                

                
            }
      
            nKey.SetValue( "AutoSave" , Setting.m_bAutoSave ); 
            nKey.Close();
            return true;
        }
        /// <summary>
        /// Restores the in-memory values only; it writes nothing to the registry. Property
        /// assignments raise their events when handlers are attached and the value changes, while
        /// the m_ fields change silently.
        /// </summary>
        public static void Reset2Default(AppSetting Setting)
        {            
            Setting.AutoRatio                   = true ;
            Setting.AspectRatio                 = 0    ;
            Setting.OverwriteEnable             = false;
            Setting.MaxConcurrentPresenter      = 1;

            // Assigned through the fields, not the AutoSave and AutoAdj properties, so neither
            // change event fires on reset.
            Setting.m_bAutoSave                 = false;
            Setting.m_bAutoAdj                  = false;
            Setting.m_bDisableAero              = false;
            Setting.m_iHWEncIdx                 = 0;
            Setting.m_bEnableHWEncoder          = false;            
            Setting.m_iFPSConstraint            = 35;
            Setting.m_iEO_ProfileIdx            = 0;
            Setting.m_iEO_BitRate               = -1;
            Setting.m_bDisableOverlayBlending   = false;
            Setting.m_bUSBBackChannelEnable     = false;
            Setting.m_bRemoteCursorEnable       = false;
            Setting.m_bFileShareEnable          = false;
            Setting.m_FileSharePinCode          = "";
            Setting.m_FileShareRootPath         = "" ;            
            Setting.m_bAutoScaleDown            = false;
            Setting.m_iProfileIdx               = 0;
            Setting.m_iPresetIdx                = 0;
            Setting.m_iTuneIdx                  = 0;
            Setting.m_iModeIdx                  = 0;            
            Setting.m_iBitRate                  = -1;
            Setting.m_iQP                       = -1;
            Setting.m_fIpratio                  = -1;
            Setting.m_fPbratio                  = -1;
            Setting.m_iVBVMaxRate               = -1;
            Setting.m_iVBVBufferSize            = -1;
            Setting.m_fCRF                      = -1;
            Setting.m_iIntraRefresh             = -1;
            Setting.m_iDeblocking               = -1;
             
            Setting.m_iThreadNum                = -1;   
            Setting.m_iUseSlicedThreadIdx       = 0;
            Setting.strAdmPwd                   = "";
            Setting.m_strUpdateUrl              = String.Empty;
            // Resolves the host name again, replacing any ServerName loaded from the registry.
            Setting.m_serverName                = Dns.GetHostName();
            Setting.m_loginCode                 = String.Empty;
            Setting.m_ConnectingName            = String.Empty;

            Setting.m_ConnectingNameSwitch      = 1;
            Setting.m_codeSwitch                = 2;    //Random
            Setting.m_netPrioritySwitch         = 1;
           

            Setting.OverwriteEnable             = true;
            Setting.m_attendeePreview           = 3;

            Setting.m_bHardwareDecodeEnable     = false;

            Setting.m_bAirViewEnable             = true;

            Setting.m_bSoAPEnable               = false;


            Setting.AllowBackchannelWhenMultiView = false;


            // Goes through the property, unlike LoadSetting, so NetworkPairingModeChanged fires
            // here if a handler is attached and the mode was not 0.
            Setting.NetworkPairingMode          = 0;

        }
    }
}
