/*
 * Formats log text with string.Format and passes it, with a numeric level, to
 * PeerMedia.WrapperUtil.OutputLog. It also declares the observer interface that PMSystem calls
 * while belongings scans and probes run.
 */
using System;

namespace NSSModel 
{
    public class Logger
    {
        // log level
        public const int LS_SENSITIVE = (0);
        public const int LS_VERBOSE = (1);
        public const int LS_INFO = (2);
        public const int LS_WARNING = (3);
        public const int LS_ERROR = (4);

        /// <summary>
        /// sFormat placeholders must match objects, or string.Format throws FormatException before
        /// anything is logged.
        /// </summary>
        static public void OutputLog(int level, string sFormat, params object[] objects)
        {
            string message = string.Format(sFormat, objects);
            PeerMedia.WrapperUtil.OutputLog(level, message);
        }
    }
    public interface BelongingsScanObserver
    {
        void addDiscoverBelongingRecord(PeerMedia.BelongingsRecordManaged record);
        void delDiscoverBelongingRecord(PeerMedia.BelongingsRecordManaged record);
        void OnScanEvent(Int32 status);
    }
}
