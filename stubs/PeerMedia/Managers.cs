// Stand-in for the media SDK's managed wrapper (namespace PeerMedia): the process-wide managers.
// The notification manager is real publish/subscribe; the others keep what they are given.
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace PeerMedia
{
    public static class WrapperUtil
    {
        public static void OutputLog(int level, string message)
        {
            Trace.WriteLine(message);
        }
    }

    /// <summary>
    /// Handlers registered under a name are called, on the posting thread, for every post under
    /// that name; AddNotification's token removes exactly that registration.
    /// </summary>
    public class NotificationManagerManaged
    {
        private static readonly NotificationManagerManaged g_Default = new NotificationManagerManaged();
        private readonly object sync = new object();
        private readonly Dictionary<string, List<KeyValuePair<object, NotificationHandler>>> handlers =
            new Dictionary<string, List<KeyValuePair<object, NotificationHandler>>>();

        public static NotificationManagerManaged defaultNotificationManager()
        {
            return g_Default;
        }

        public object AddNotification(string name, NotificationHandler handler)
        {
            object token = new object();
            lock (sync)
            {
                List<KeyValuePair<object, NotificationHandler>> list;
                if (!handlers.TryGetValue(name, out list))
                {
                    list = new List<KeyValuePair<object, NotificationHandler>>();
                    handlers.Add(name, list);
                }
                list.Add(new KeyValuePair<object, NotificationHandler>(token, handler));
            }
            return token;
        }

        public void RemoveNotification(string name, object token)
        {
            lock (sync)
            {
                List<KeyValuePair<object, NotificationHandler>> list;
                if (handlers.TryGetValue(name, out list))
                    list.RemoveAll(entry => ReferenceEquals(entry.Key, token));
            }
        }

        public void PostNotification(string name, Dictionary<string, object> data)
        {
            List<KeyValuePair<object, NotificationHandler>> list;
            lock (sync)
            {
                if (!handlers.TryGetValue(name, out list)) return;
                // Handlers run outside the lock, so one may register or remove another.
                list = new List<KeyValuePair<object, NotificationHandler>>(list);
            }
            foreach (KeyValuePair<object, NotificationHandler> entry in list)
                entry.Value(data);
        }
    }

    public class OperationManagerManaged
    {
        private static readonly OperationManagerManaged g_Default = new OperationManagerManaged();
        private readonly Dictionary<string, object> executors = new Dictionary<string, object>();

        public static OperationManagerManaged defaultOperationManager()
        {
            return g_Default;
        }

        public void RegisterExecutor(string name, OperationExecutorHandler executor)
        {
            lock (executors) executors[name] = executor;
        }

        public void RegisterExecutor(string name, IPMOperationExecutor executor)
        {
            lock (executors) executors[name] = executor;
        }
    }

    /// <summary>
    /// An operation that the engine hands to an executor; running it calls its body.
    /// </summary>
    public class OperationManaged
    {
        private readonly string name;
        private readonly bool executorDefined;
        private readonly Func<Dictionary<string, object>, Dictionary<string, object>, bool> body;

        public OperationManaged(string name, bool executorDefined, Func<Dictionary<string, object>, Dictionary<string, object>, bool> body)
        {
            this.name = name;
            this.executorDefined = executorDefined;
            this.body = body;
        }

        public bool DoesExecutorDef()
        {
            return executorDefined;
        }

        public string GetOperationName()
        {
            return name;
        }

        public void ExecOperation()
        {
            body(new Dictionary<string, object>(), new Dictionary<string, object>());
        }

        public bool ExecOperation(Dictionary<string, object> InData, ref Dictionary<string, object> OutData)
        {
            if (OutData == null) OutData = new Dictionary<string, object>();
            return body(InData, OutData);
        }
    }

    public class PMDisplayViewManagerManaged
    {
        private static readonly PMDisplayViewManagerManaged g_Default = new PMDisplayViewManagerManaged();
        private int displayMode;
        private IPMGUIDisplayViewController controller;

        public static PMDisplayViewManagerManaged defaultDisplayViewManager()
        {
            return g_Default;
        }

        public void SetDisplayMode(int mode)
        {
            displayMode = mode;
        }

        public void SetDisplayViewController(IPMGUIDisplayViewController controller)
        {
            this.controller = controller;
        }
    }
}
