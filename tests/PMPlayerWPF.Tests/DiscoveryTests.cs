/*
 * Drives PMSystem through the SDK's notification manager rather than calling it: each test posts a
 * named notification with a dictionary payload, then checks what PMSystem stored or told its scan
 * observer. The domain test checks that a Ready status stores its handle and a later Error status
 * leaves it in place. The scan tests give PMSystem an observer that logs each callback. They check
 * that each status shown reaches OnScanEvent, that a full report then adds or deletes a record
 * according to the record's own discovering state, and that an unknown status reaches no callback.
 * The system instance may be a shared default, so each scan test installs its own observer.
 */
using System;
using System.Collections.Generic;
using NSSModel;
using PeerMedia;
using Xunit;

namespace PMPlayerWPF.Tests
{
    /// <summary>
    /// PMSystem hears the SDK's domain and scan events through the notification manager; the
    /// tests post them as the SDK would.
    /// </summary>
    public class DiscoveryTests
    {
        /// <summary>
        /// Falls back to a new PMSystem built with null when there is no default one; the tests
        /// rely on this instance hearing notifications posted to the default manager.
        /// </summary>
        readonly PMSystem system = PMSystem.GetDefaultPMSystem() ?? new PMSystem(null);

        /// <summary>
        /// Logs each callback as a string so a test can assert the exact sequence, and keeps the
        /// last added record so its fields can be checked.
        /// </summary>
        sealed class Observer : BelongingsScanObserver
        {
            public readonly List<string> Calls = new List<string>();
            public BelongingsRecordManaged Added;
            public void addDiscoverBelongingRecord(BelongingsRecordManaged record) { Calls.Add("add"); Added = record; }
            public void delDiscoverBelongingRecord(BelongingsRecordManaged record) { Calls.Add("del"); }
            /// <summary>
            /// The status arrives as an int and is cast back to BelongingsState so the log shows
            /// the enum name, e.g. "event:Scan_Inprogress".
            /// </summary>
            public void OnScanEvent(int status) { Calls.Add("event:" + (BelongingsState)status); }
        }

        static void Post(string name, Dictionary<string, object> data)
        {
            NotificationManagerManaged.defaultNotificationManager().PostNotification(name, data);
        }

        /// <summary>
        /// Builds a full scan report: status is the scan's overall state, and recordState goes
        /// under m_DiscoveringState, which the tests show decides between add and delete. The
        /// values use mixed types on purpose, such as uint features, a ushort audio port and a long
        /// video port.
        /// </summary>
        static Dictionary<string, object> Report(BelongingsState status, BelongingsState recordState)
        {
            return new Dictionary<string, object>
            {
                {"Status", (int)status}, {"m_SupportedFeatures", 3u}, {"m_WantedFeature", 0u},
                {"m_Name", "Room 1"}, {"m_DisplayVersionNumber", "2.1"}, {"m_Password", ""},
                {"m_Address", "10.1.2.3"}, {"m_Options", ""}, {"m_Port", 6625}, {"m_DeviceType", 4},
                {"m_DiscoveringState", recordState}, {"m_CommWay", DiscoveryWay.DC_Lan}, {"m_Attr", 1},
                {"m_UIDLength", 0}, {"m_UID", IntPtr.Zero}, {"m_MACLength", 0}, {"m_MAC", IntPtr.Zero},
                {"jid", ""}, {"serverType", ""}, {"xmppSupport", false}, {"xfOptions", 0}, {"wanIP", 0u},
                {"wanAuthPort", 7001}, {"wanAudioPort", (ushort)7002}, {"wanVideoPort", 7003L},
                {"DomainHandle", IntPtr.Zero}, {"m_Version", 9u},
            };
        }

        [Fact]
        public void ReadyDomainStatusStoresItsHandleAndOtherStatesKeepIt()
        {
            Post("PM_Notification_Domain_Status_Changed", new Dictionary<string, object>
                { {"STATE", PMDomainStatus.PMDomainStatus_Ready}, {"DOMAINHANDLE", new IntPtr(42)} });
            Assert.Equal(new IntPtr(42), system.m_DomainHandle);

            // This payload has no DOMAINHANDLE key; the handle stored by the Ready post must
            // survive it.
            Post("PM_Notification_Domain_Status_Changed", new Dictionary<string, object>
                { {"STATE", PMDomainStatus.PMDomainStatus_Error} });
            Assert.Equal(new IntPtr(42), system.m_DomainHandle);
        }

        [Fact]
        public void ScanReportAddsOrRemovesTheRecordByItsOwnState()
        {
            Observer observer = new Observer();
            system.m_BelongingsScanObserver = observer;

            // Status and record state are both Scan_Inprogress, so the observer must hear the scan
            // event first and then receive the added record.
            Post("PM_Notification_Belongings_Scan_Status", Report(BelongingsState.Scan_Inprogress, BelongingsState.Scan_Inprogress));
            Assert.Equal(new[] { "event:Scan_Inprogress", "add" }, observer.Calls);
            Assert.True(observer.Added.m_bValid);
            Assert.Equal("Room 1", observer.Added.m_Name);
            Assert.Equal("10.1.2.3", observer.Added.m_Address);
            Assert.Equal(6625, observer.Added.m_Port);
            Assert.Equal(DiscoveryWay.DC_Lan, observer.Added.m_CommWay);
            // The report carries the video port as the long 7003, and the record is expected to
            // expose it as the ushort 7003.
            Assert.Equal((ushort)7003, observer.Added.wanVideoPort);

            observer.Calls.Clear();
            // A record state of Scan_Start is expected to delete rather than add, even though the
            // overall status is Probe_Inprogress.
            Post("PM_Notification_Belongings_Scan_Status", Report(BelongingsState.Probe_Inprogress, BelongingsState.Scan_Start));
            Assert.Equal(new[] { "event:Probe_Inprogress", "del" }, observer.Calls);

            observer.Calls.Clear();
            // A record state of BS_Discovered gives neither add nor delete, only the scan event.
            Post("PM_Notification_Belongings_Scan_Status", Report(BelongingsState.Scan_Inprogress, BelongingsState.BS_Discovered));
            Assert.Equal(new[] { "event:Scan_Inprogress" }, observer.Calls);
        }

        [Fact]
        public void StartAndStopReportsReachOnlyOnScanEventAndUnknownOnesNothing()
        {
            Observer observer = new Observer();
            system.m_BelongingsScanObserver = observer;

            // These four posts carry only a Status key with no record fields, and each must reach
            // OnScanEvent and nothing else.
            foreach (BelongingsState state in new[] { BelongingsState.Scan_Start, BelongingsState.Scan_Stopped, BelongingsState.Probe_Start, BelongingsState.Probe_Stopped })
                Post("PM_Notification_Belongings_Scan_Status", new Dictionary<string, object> { {"Status", (int)state} });
            // 999 matches none of the states above and must produce no callback at all.
            Post("PM_Notification_Belongings_Scan_Status", new Dictionary<string, object> { {"Status", 999} });

            Assert.Equal(new[] { "event:Scan_Start", "event:Scan_Stopped", "event:Probe_Start", "event:Probe_Stopped" }, observer.Calls);
        }
    }
}
