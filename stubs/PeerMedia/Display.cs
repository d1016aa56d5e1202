// Stand-in for the media SDK's managed wrapper (namespace PeerMedia): the inform wall, the
// renderer that shows a receiver's video in views of a host window. Nothing is rendered here; the
// wall keeps what it is given and hands out views by ID, and a snapshot cannot be saved.
using System;
using System.Collections.Generic;

namespace PeerMedia
{
    public class NSInformWallManagerManaged
    {
        private static readonly NSInformWallManagerManaged g_Default = new NSInformWallManagerManaged();
        private readonly Dictionary<object, NSInformViewInformManaged> views = new Dictionary<object, NSInformViewInformManaged>();
        private bool autoChangeLayout;
        private IInformWall wall;
        private NSRectManaged wallRect;
        private NotificationHandler statisticsHandler;
        private bool statisticsEnabled;

        public static NSInformWallManagerManaged GetDefaultInformWallManager()
        {
            return g_Default;
        }

        public bool EnableAutoChangeLayout(bool enable)
        {
            autoChangeLayout = enable;
            return true;
        }

        public bool IsAutoChangeLayout()
        {
            return autoChangeLayout;
        }

        /// <summary>
        /// Nothing changes the layout here, so the wall stays in its first one.
        /// </summary>
        public int GetCurrentLayout()
        {
            return 0;
        }

        public bool Start()
        {
            return true;
        }

        public bool SaveSnapshotPng(string path)
        {
            return false;
        }

        /// <summary>
        /// Takes the lowest free view ID and returns the handle of that view.
        /// </summary>
        public object AcquireView()
        {
            lock (views)
            {
                uint id = 0;
                while (FindView(id) != null) id++;
                object handle = new object();
                views.Add(handle, new NSInformViewInformManaged(id));
                return handle;
            }
        }

        public void ReleaseView(int viewId)
        {
            lock (views)
            {
                foreach (KeyValuePair<object, NSInformViewInformManaged> entry in views)
                {
                    if (entry.Value.ID == (uint)viewId)
                    {
                        views.Remove(entry.Key);
                        return;
                    }
                }
            }
        }

        private NSInformViewInformManaged FindView(uint id)
        {
            foreach (NSInformViewInformManaged view in views.Values)
                if (view.ID == id) return view;
            return null;
        }

        public NSInformViewInformManaged GetInformViewInform(object handle)
        {
            lock (views)
            {
                NSInformViewInformManaged view;
                return handle != null && views.TryGetValue(handle, out view) ? view : null;
            }
        }

        /// <summary>
        /// A wall that is set receives the callback through which it reports its size.
        /// </summary>
        public void SetInformWall(IInformWall wall)
        {
            this.wall = wall;
            if (wall != null) wall.SetCallback(new NSInformWallCallbackManaged(this));
        }

        internal void WallSizeChanged(NSRectManaged rect)
        {
            wallRect = rect;
        }

        public bool ChangeAppearance(int viewId, Dictionary<string, object> info)
        {
            lock (views) return FindView((uint)viewId) != null;
        }

        public void EnableStatistics(bool enable, NotificationHandler handler)
        {
            statisticsEnabled = enable;
            statisticsHandler = handler;
        }
    }

    public class NSInformViewInformManaged
    {
        public uint ID { get; private set; }

        internal NSInformViewInformManaged(uint id)
        {
            ID = id;
        }
    }

    public class NSRectManaged
    {
        public int X { get; private set; }
        public int Y { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }

        public NSRectManaged(int x, int y, int w, int h)
        {
            X = x;
            Y = y;
            Width = w;
            Height = h;
        }
    }

    public class NSInformWallCallbackManaged
    {
        private readonly NSInformWallManagerManaged manager;

        internal NSInformWallCallbackManaged(NSInformWallManagerManaged manager)
        {
            this.manager = manager;
        }

        public void WallSizeChanged(NSRectManaged rect)
        {
            manager.WallSizeChanged(rect);
        }
    }
}
