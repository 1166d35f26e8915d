// Stand-in for an iOS device: a folder on this machine plays the phone. A restore puts each file
// of the backup at <folder>/<domain>/<relativePath>; a backup copies nothing.
using System;
using System.Collections.Generic;
using System.IO;
using ZALRELIN;
using ZALRELIN.Common;
using ZALRELIN.Common.Data;
using ZALRELIN.Device.IOS;
using ZALRELIN.Device.IOS.iTunesBackup;

namespace SocialAppTransfer.Stubs
{
    public class FolderDevice : IIOSDeviceConnection
    {
        public FolderDevice(string folder, string udid, Version productVersion)
        {
            Folder = folder;
            BaseDevice = new AMDevice { IsArrived = true, Info = { UDID = udid, ProductVersion = productVersion } };
        }

        public string Folder { get; }

        /// <summary>A locked device refuses to restore.</summary>
        public bool Locked { get; set; }

        public AMDevice BaseDevice { get; }

        public CustomBackupTask CustomBackup(int kind, MutableDirectoryInfo backupDir, SyncCompletedHandler completed, object userstate)
        {
            return new BackupTask(completed, userstate);
        }

        public AsyncTask CustomRestore(string backupDir, string password, CustomContentTypes contentTypes, SyncCompletedHandler completed, object userstate)
        {
            return new RestoreTask(this, backupDir, completed, userstate);
        }

        private class BackupTask : CustomBackupTask
        {
            public BackupTask(SyncCompletedHandler completed, object userstate)
                : base(completed, userstate)
            {
            }

            protected override bool OnWork(object userstate)
            {
                return true;
            }
        }

        private class ManifestRow
        {
            public string fileID;
            public string domain;
            public string relativePath;
            public long flags;
        }

        private class RestoreTask : AsyncTask
        {
            private readonly FolderDevice device;
            private readonly string backupDir;

            public RestoreTask(FolderDevice device, string backupDir, SyncCompletedHandler completed, object userstate)
                : base(completed, userstate)
            {
                this.device = device;
                this.backupDir = backupDir;
            }

            protected override bool OnWork(object userstate)
            {
                if (device.Locked)
                {
                    OnStepChanging("Restore", BackupErrorCode.LockingDevice);
                    return false;
                }
                string manifestDb = Path.Combine(backupDir, "Manifest.db");
                bool manifestDB = File.Exists(manifestDb);
                var records = new List<MBFileRecord>();
                if (manifestDB)
                {
                    using (var helper = new SqliteHelper(manifestDb))
                    {
                        foreach (ManifestRow row in helper.ExecuteDataList<ManifestRow>("SELECT fileID, domain, relativePath, flags FROM Files"))
                        {
                            records.Add(new MBFileRecord(row.domain, row.relativePath) { FileId = row.fileID, Mode = row.flags == 2 ? MBFileRecord.DirectoryMode : MBFileRecord.FileMode });
                        }
                    }
                }
                else
                {
                    records = MBFileRecord.ReadMbdb(Path.Combine(backupDir, "Manifest.mbdb"));
                }
                foreach (MBFileRecord record in records)
                {
                    string target = Path.Combine(device.Folder, record.Domain, record.RelativePath);
                    if (record.IsDirectory)
                    {
                        Directory.CreateDirectory(target);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(MBFileRecord.GetBackupPath(backupDir, record.FileId, manifestDB), target, true);
                    }
                    OnStepChanged(1.0 / records.Count);
                }
                return true;
            }
        }
    }
}
