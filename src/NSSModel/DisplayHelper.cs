using PeerMedia;

namespace NSSModel
{
    /// <summary>
    /// Takes a view of the inform wall for a playback session to render into.
    /// </summary>
    public class AcquireDisplayHelper
    {
        private readonly NSInformWallManagerManaged m_InformWallManager;

        public AcquireDisplayHelper(NSInformWallManagerManaged InformWallManager)
        {
            m_InformWallManager = InformWallManager;
        }

        /// <summary>
        /// The view's handle, or null when the wall has no view to give.
        /// </summary>
        public object AcquireDisplayView()
        {
            return m_InformWallManager.AcquireView();
        }
    }

    /// <summary>
    /// Gives a view taken by AcquireDisplayHelper back to the inform wall.
    /// </summary>
    public class ReleaseDisplayHelper
    {
        private readonly NSInformWallManagerManaged m_InformWallManager;

        public ReleaseDisplayHelper(NSInformWallManagerManaged InformWallManager)
        {
            m_InformWallManager = InformWallManager;
        }

        public void ReleaseDisplayView(int viewId)
        {
            m_InformWallManager.ReleaseView(viewId);
        }
    }
}
