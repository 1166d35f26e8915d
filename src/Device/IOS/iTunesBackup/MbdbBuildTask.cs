using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using ZALRELIN.Common;

namespace ZALRELIN.Device.IOS.iTunesBackup
{
    /// <summary>
    /// Gathers the records of an iOS backup: files to copy in, files already in the backup, and
    /// the folders that hold them.
    /// </summary>
    public abstract class MbdbBuildTask : AsyncTask
    {
        private readonly MutableDirectoryInfo backupDir;
        private bool manifestDB;
        private Dictionary<string, MBFileRecord> records;

        protected MbdbBuildTask(MutableDirectoryInfo backupDir, SyncCompletedHandler completed, object userstate)
            : base(completed, userstate)
        {
            this.backupDir = backupDir;
            Directory.CreateDirectory(backupDir.FullName);
        }

        /// <summary>
        /// Sets the layout of the backup (Manifest.db from iOS 10 on) and the records to fill.
        /// </summary>
        protected void SetMbdbRecordProperties(bool manifestDB, Dictionary<string, MBFileRecord> records)
        {
            this.manifestDB = manifestDB;
            this.records = records;
        }

        /// <summary>
        /// A file on this machine, copied into the backup at devPath of the domain.
        /// </summary>
        protected void AddRecord(string domain, string localPath, string devPath)
        {
            var info = new FileInfo(localPath);
            var record = new MBFileRecord(domain, devPath) { LocalPath = localPath, Size = info.Length, Time = info.LastWriteTimeUtc };
            records[record.FileId] = record;
        }

        /// <summary>
        /// A file already in the backup under fileId; dbHash stores the SHA-1 of its content.
        /// </summary>
        protected void AddSqliteRecord(string domain, string fileId, string devPath, bool dbHash = false)
        {
            string path = MBFileRecord.GetBackupPath(backupDir.FullName, fileId, manifestDB);
            var info = new FileInfo(path);
            var record = new MBFileRecord(domain, devPath) { FileId = fileId, Size = info.Length, Time = info.LastWriteTimeUtc };
            if (dbHash)
            {
                record.DataHash = SHA1.HashData(File.ReadAllBytes(path));
            }
            records[fileId] = record;
        }

        /// <summary>
        /// A record for each parent folder of devPath that dirs does not hold yet.
        /// </summary>
        protected void AddDir(string domain, string devPath, Dictionary<string, string> dirs)
        {
            for (int i = devPath.IndexOf('/'); i > 0; i = devPath.IndexOf('/', i + 1))
            {
                string dir = devPath.Substring(0, i);
                if (!dirs.ContainsKey(dir))
                {
                    var record = new MBFileRecord(domain, dir) { Mode = MBFileRecord.DirectoryMode };
                    dirs[dir] = record.FileId;
                    records[record.FileId] = record;
                }
            }
        }
    }
}
