/*
 * Prepares backup-record building for WeChat on top of MbdbBuildTask, whose base gets BackupPath
 * wrapped as a MutableDirectoryInfo. The constructor stores the device, source backup folder and
 * backup path, picks the backup manifest format from the device version and starts an empty record
 * dictionary, while OnWork reports success.
 */
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Runtime.Serialization.Json;

using ZALRELIN.Common;
using ZALRELIN.Common.Data;

using ZALRELIN.Device.AppTransfer.Transfer;

using ZALRELIN.Device.IOS;
using ZALRELIN.Device.IOS.iTunesBackup;
namespace ZALRELIN.Device.AppTransfer.AppData
{
    internal class WeChatMbdbBuildTask : MbdbBuildTask
    {
        #region Filed
        private AMDevice Device;
        private string SrcBackupDir;
        private string BackupPath;
        private bool bManifestDB;
        private Dictionary<string, MBFileRecord> FilterRecords;
        #endregion

        #region Construction
        public WeChatMbdbBuildTask(AMDevice Device, string SrcBackupDir, string BackupPath, SyncCompletedHandler completed, object userstate)
            : base(new MutableDirectoryInfo(BackupPath), completed, userstate)
        {
            this.Device = Device;
            this.SrcBackupDir = SrcBackupDir;
            this.BackupPath = BackupPath;

            // The format switches at major version 10: a device on 9.3 gets false, and one on 10.0
            // or later gets true.
            if (Device.Info.ProductVersion.Major >= 10)
            {
                bManifestDB = true;
            }
            else
            {
                bManifestDB = false;
            }
            FilterRecords = new Dictionary<string, MBFileRecord>();
        }
        #endregion

        #region Override Methods
        protected override bool OnWork(object userState)
        {
            return true;
        }
        #endregion
    }
}
