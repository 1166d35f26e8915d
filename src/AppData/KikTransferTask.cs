/*
 * Kik step of a social app transfer. SocialAppTransferManager creates it when Kik is the flag its
 * chain selects, keeps the destination connection, source backup and working folder it is given,
 * and runs it through ExecuteTask, where true counts as success.
 */
using ZALRELIN.Common;
using ZALRELIN.Common.Data;
using ZALRELIN.Device.IOS;

namespace ZALRELIN.Device.AppTransfer.AppData
{
    internal class KikTransferTask : AsyncTask
    {
        private IIOSDeviceConnection Connection;
        private string SrcBackup;
        private string BackupDir;
        private string iOSTmpDir;

        public KikTransferTask(IIOSDeviceConnection Connection, string SrcBackup, string BackupDir, SyncCompletedHandler completed, object userstate)
            : base(completed, userstate)
        {
            this.Connection = Connection;
            this.SrcBackup = SrcBackup;
            this.BackupDir = BackupDir;
        }

        protected override bool OnWork(object userstate)
        {
            return true;
        }
    }
}
