/*
 * Shared paths, plus the two device-side tasks used around a social app transfer. IOSConfig
 * resolves the cache and log locations once and makes sure the cache folder exists.
 * SocialAppBackupTask and SocialAppRestoreTask each wrap a custom backup or restore call on the
 * device connection and run it as a child task with full weight. Both copy any BackupErrorCode the
 * child reports into their own ErrorCode and ErrorText.
 */
using System.IO;

using ZALRELIN.Configuration;
using ZALRELIN.Common;
using ZALRELIN.Device.IOS;

namespace ZALRELIN.Device.AppTransfer
{
    internal static class IOSConfig
    {
        public static string LogPath;
        public static readonly string LocalTempPath;
        /// <summary>
        /// The static constructor runs once, on first use of IOSConfig, and creates the cache
        /// folder if it is missing.
        /// </summary>
        static IOSConfig()
        {
            LocalTempPath = BaseConfig.Instance.WorkingDirectory.iOSCachePath;
            LogPath = PathUtils.Combine(BaseConfig.MyAppDataPath, "Log", "SocialAppDump", "SocialAppTransfer.log");
            if (!System.IO.Directory.Exists(LocalTempPath))
            {
                System.IO.Directory.CreateDirectory(LocalTempPath);
            }
        }
    }

    internal class SocialAppBackupTask : AsyncTask
    {
        #region IAsyncTask Members
        private IIOSDeviceConnection Connection;
        private string BackupDir;
        private CustomContentTypes AppKind;
        public SocialAppBackupTask(IIOSDeviceConnection Connection, string BackupDir, CustomContentTypes AppKind, SyncCompletedHandler completed, object userstate)
            : base(completed, userstate)
        {
            this.Connection = Connection;
            this.BackupDir = BackupDir;
            this.AppKind = AppKind;
        }

        protected override bool OnWork(object userstate)
        {
            // The backup targets BackupDir, and AddContentFilter narrows it to AppKind.
            // StepChanged is hooked before ExecuteTask starts the child, so codes raised during
            // the run reach the handler.
            var task = Connection.CustomBackup(0, new MutableDirectoryInfo(BackupDir), null, null);
            task.AddContentFilter(AppKind);
            task.StepChanged += Task_StepChanged;
            return ExecuteTask(task, 1.0);
        }

        /// <summary>
        /// Turns a BackupErrorCode step value into a message, and ignores any other value. Codes
        /// without a case still set ErrorCode, with an empty ErrorText.
        /// </summary>
        private void Task_StepChanged(object sender, IAsyncTaskStepEventArgs e)
        {
            string log = string.Empty;
            if (e.Value != null && e.Value is BackupErrorCode)
            {
                BackupErrorCode code = (BackupErrorCode)e.Value;
                switch (code)
                {
                    case BackupErrorCode.PhoneLowVersion:
                        log = "The device ios is lower";
                        break;
                    // Only a missing backup password sets Cancel on the event args. A wrong
                    // password and the other codes only record the error.
                    case BackupErrorCode.BackupPasswordRequired:
                        log = "Please put in backup password";
                        e.Cancel = true;
                        break;
                    case BackupErrorCode.BackupWrongPasswordRequired:
                        log = "Please put in backup password";
                        break;
                    case BackupErrorCode.LockingDevice:
                        log = "Please unlock the phone screen";
                        break;
                    case BackupErrorCode.FindMyPhone:
                        log = "Please close Find my iPhone";
                        break;
                    case BackupErrorCode.PasswordNotRightAfterReInput:
                        log = "Please put in right password";
                        break;
                    case BackupErrorCode.BackupDiskSpaceEmpty:
                        log = "The Backup Disk is no enough space";
                        break;
                    case BackupErrorCode.iPhoneDiskSpaceEmpty:
                        log = "The iPhone is no enough space";
                        break;
                }

                // Each new code overwrites the last one, so the task keeps the most recent code
                // reported.
                this.ErrorCode = (int)e.Value;
                this.ErrorText = log;
            }
        }
        #endregion
    }

    internal class SocialAppRestoreTask : AsyncTask
    {
        #region IAsyncTask Members
        private IIOSDeviceConnection Connection;
        private string BackupDir;
        private string SrcBackup;
        private CustomContentTypes AppKind;
        public SocialAppRestoreTask(IIOSDeviceConnection Connection, string SrcBackup, string BackupDir, CustomContentTypes AppKind, SyncCompletedHandler completed, object userstate)
            : base(completed, userstate)
        {
            this.Connection = Connection;
            this.BackupDir = BackupDir;
            this.SrcBackup = SrcBackup;
            this.AppKind = AppKind;
        }

        protected override bool OnWork(object userstate)
        {
            // Restores the packet in BackupDir, limited to AppKind, with an empty string as the
            // second argument.
            var task = Connection.CustomRestore(BackupDir, string.Empty, AppKind, null, null);
            task.StepChanged += Task_StepChanged;
            return ExecuteTask(task, 1.0);
        }

        /// <summary>
        /// Uses the same mapping as SocialAppBackupTask: BackupPasswordRequired also sets Cancel,
        /// unlisted codes keep an empty ErrorText, and the most recent code wins.
        /// </summary>
        private void Task_StepChanged(object sender, IAsyncTaskStepEventArgs e)
        {
            string log = string.Empty;
            if (e.Value != null && e.Value is BackupErrorCode)
            {
                BackupErrorCode code = (BackupErrorCode)e.Value;
                switch (code)
                {
                    case BackupErrorCode.PhoneLowVersion:
                        log = "The device ios is lower";
                        break;
                    case BackupErrorCode.BackupPasswordRequired:
                        log = "Please put in backup password";
                        e.Cancel = true;
                        break;
                    case BackupErrorCode.BackupWrongPasswordRequired:
                        log = "Please put in backup password";
                        break;
                    case BackupErrorCode.LockingDevice:
                        log = "Please unlock the phone screen";
                        break;
                    case BackupErrorCode.FindMyPhone:
                        log = "Please close Find my iPhone";
                        break;
                    case BackupErrorCode.PasswordNotRightAfterReInput:
                        log = "Please put in right password";
                        break;
                    case BackupErrorCode.BackupDiskSpaceEmpty:
                        log = "The Backup Disk is no enough space";
                        break;
                    case BackupErrorCode.iPhoneDiskSpaceEmpty:
                        log = "The iPhone is no enough space";
                        break;
                }

                this.ErrorCode = (int)e.Value;
                this.ErrorText = log;
            }
        }
        #endregion
    }
}
