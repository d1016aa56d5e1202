// Stand-in for the media SDK's managed wrapper (namespace PeerMedia): its delegates, enums and
// the interfaces that the program implements. The SDK is a native engine, renderer and receiver
// link that cannot be had here; only the members the program calls are declared, and the enum
// values are the stand-in's own (none is written in the program, apart from the mirrors that
// UserControl1 keeps of BelongingsState and DiscoveryWay).
using System.Collections.Generic;

namespace PeerMedia
{
    public delegate void NotificationHandler(Dictionary<string, object> data);
    public delegate void PBCReturnHandler(Dictionary<string, object> InData, Dictionary<string, object> OutData);
    public delegate void JobEventHandler(Dictionary<string, object> InData, Dictionary<string, object> OutData);
    public delegate void OperationExecutorHandler(OperationManaged Operation, bool bWait);

    public enum PMDomainStatus
    {
        PMDomainStatus_Ready,
        PMDomainStatus_Disabled,
        PMDomainStatus_Error,
        PMDomainStatus_Degraded
    }

    public enum BelongingsState
    {
        BS_NotExist = 0,
        BS_Discovered = 1,
        BS_Self = 2,
        Scan_Start,
        Scan_Inprogress,
        Scan_Stopped,
        Probe_Start,
        Probe_Inprogress,
        Probe_Stopped
    }

    public enum DiscoveryWay
    {
        DC_MANUAL = 0,
        DC_Lan = 1,
        DC_Jingle = 2
    }

    public enum ECM_ERROR
    {
        ECM_ERROR_NONE = 0,
        ECM_ERROR_FUNCTION_FAILED,
        ECM_ERROR_DUPLICATED
    }

    public enum PMPlayerError
    {
        NoError = 0,
        PM_PLAYER_ERROR_SUCCESS = 0,
        Cancelled,
        PMP_Error_Invalid_Login_Code,
        PM_PLAYER_ERROR_PBC_CONNECT,
        PM_PLAYER_ERROR_PBC_WINDOW_INVALID
    }

    public enum PMHIDType
    {
        HID_MOUSE,
        HID_KEYBOARD,
        HID_TOUCH
    }

    public enum HIDKeyboardAction
    {
        HID_KEYBOARD_KEYDOWN,
        HID_KEYBOARD_KEYUP
    }

    public enum HIDMouseAction
    {
        HID_MOUSE_MOVE,
        HID_MOUSE_LDOWN,
        HID_MOUSE_LDBLCLK,
        HID_MOUSE_LUP,
        HID_MOUSE_RDOWN,
        HID_MOUSE_RUP,
        HID_MOUSE_MDOWN,
        HID_MOUSE_MUP,
        HID_MOUSE_WHEEL
    }

    public enum HIDTouchAction
    {
        HID_TOUCH_DOWN,
        HID_TOUCH_MOVE,
        HID_TOUCH_UP
    }

    public interface IPMOperationExecutor
    {
        bool ExecOperation(OperationManaged Operation, bool bWait);
        bool ExecSelfOperation(string OperationName, Dictionary<string, object> InData, Dictionary<string, object> OutData);
        bool RemoveOperation(uint BindingID);
        bool SetOperation(OperationManaged Operation, uint BindingID);
    }

    public interface IPMGUIDisplayViewController
    {
        bool ChangeDisplayMode(int NewModeID);
        bool ChangeAppearance(int ViewID, Dictionary<string, object> Info);
        bool AcquireDisplayView(int ViewID, ref object ViewHandle);
        void ReleaseDisplayView(int ViewID);
        int GetDisplayMode();
    }

    public interface IPMPBCGUIDelegate
    {
        bool CanFeatureStart(string FeatureName);
        void BeforeFeatureStart(string FeatureName, object FeatureHandle);
        void OnFeatureStatusChanged(string FeatureName, object FeatureHandle, int State, Dictionary<string, object> Info);
        void OnPBCStatusChanged(object PBCHandle, int State, Dictionary<string, object> Info);
    }

    public interface IInformWall
    {
        System.IntPtr GetWallWindowHandle();
        void LayoutDidChanged(int type);
        void ViewAcquired(NSInformViewInformManaged viewInform);
        void ViewRelease(NSInformViewInformManaged viewInform);
        void ViewAppearanceChanged(NSInformViewInformManaged viewInform);
        NSRectManaged GetWallRect();
        void SetCallback(NSInformWallCallbackManaged callback);
    }
}
