using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Threading;

namespace NSSModel
{
    /// <summary>
    /// Waits that keep a WPF dispatcher pumping when they run on its thread, so that work the
    /// waited-for event depends on (a BeginInvoke'd status handler, a window's Loaded) still runs.
    /// Off such a thread they block plainly and never load WPF.
    /// </summary>
    public static class NSSModelUtils
    {
        public static readonly TimeSpan InfiniteTimeout = Timeout.InfiniteTimeSpan;

        public delegate bool IsSignaledCallback();

        /// <summary>
        /// True when the handle is signalled, false when the timeout passes first.
        /// </summary>
        public static bool Wait(WaitHandle handle, TimeSpan timeout)
        {
            if (!OnDispatcherThread())
            {
                return handle.WaitOne(timeout);
            }
            return PumpUntil(() => handle.WaitOne(0), timeout);
        }

        /// <summary>
        /// True once the callback reports the condition, false when the timeout passes first.
        /// </summary>
        public static bool Wait(IsSignaledCallback isSignaled, TimeSpan timeout)
        {
            if (OnDispatcherThread())
            {
                return PumpUntil(isSignaled, timeout);
            }
            Stopwatch clock = Stopwatch.StartNew();
            while (!isSignaled())
            {
                if (timeout != InfiniteTimeout && clock.Elapsed >= timeout) return false;
                Thread.Sleep(10);
            }
            return true;
        }

        // No dispatcher can exist before WPF's WindowsBase is loaded, and asking without it would
        // load it.
        private static bool OnDispatcherThread()
        {
            foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name == "WindowsBase")
                {
                    return HasDispatcher();
                }
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool HasDispatcher()
        {
            return Dispatcher.FromThread(Thread.CurrentThread) != null;
        }

        /// <summary>
        /// Runs the dispatcher in short nested frames until the condition holds or the timeout
        /// passes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool PumpUntil(IsSignaledCallback isSignaled, TimeSpan timeout)
        {
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            Stopwatch clock = Stopwatch.StartNew();
            while (!isSignaled())
            {
                if (timeout != InfiniteTimeout && clock.Elapsed >= timeout) return false;
                DispatcherFrame frame = new DispatcherFrame();
                DispatcherTimer tick = new DispatcherTimer(TimeSpan.FromMilliseconds(10), DispatcherPriority.Background,
                    delegate { frame.Continue = false; }, dispatcher);
                Dispatcher.PushFrame(frame);
                tick.Stop();
            }
            return true;
        }
    }
}
