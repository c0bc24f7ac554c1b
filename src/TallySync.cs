using System;
using System.Windows.Forms;

namespace BrariVia
{
    /// <summary>
    /// Syncs Tally to the cloud on request, for example after data entered on a phone reached
    /// Tally. The main window hands it its own sync, which runs on the window's thread.
    /// </summary>
    class TallySync
    {
        public enum StatusO { READY, BUSY }

        private readonly Control owner;
        private readonly Action startSync;
        private StatusO status = StatusO.READY;

        public TallySync(Control owner, Action startSync)
        {
            this.owner = owner;
            this.startSync = startSync;
        }

        /// <summary>
        /// BUSY from a request until the sync it started, or one already running, has ended.
        /// </summary>
        public StatusO Status
        {
            get
            {
                if (status == StatusO.BUSY && !Globals.isTallySyncing)
                {
                    status = StatusO.READY;
                }
                return status;
            }
        }

        public void InitiateTallySync(string mode, string reason)
        {
            Globals.writeLog("InitiateTallySync", mode + " " + reason);
            status = StatusO.BUSY;
            owner.Invoke(startSync);
        }
    }
}
