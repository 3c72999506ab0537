/*
 * Owns the single WCF listener for the process. Opening creates and starts it only when none
 * exists, and closing stops it and clears the field so that a later open starts a new one.
 */
namespace Pegasus.Scheduler
{
    internal static class CommunicationsManager
    {
        #region Fields

        private static object lockFlag = new object();

        private static WCFService listener;

        #endregion

        #region Internal methods

        internal static void OpenChannels()
        {
            if (listener == null)
            {
                listener = new WCFService();
                listener.Begin();
            }
        }

        internal static void CloseChannels()
        {
            if (listener != null)
            {
                listener.Stop();
            }
            listener = null;
        }

        internal static string SummaryForLog()
        {
            return "Listening on this transport:";
        }

        #endregion
    }
}
