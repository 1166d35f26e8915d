/*
 * Turns a set of backup records into an iOS backup folder. It first copies in the files that come
 * from this machine, then writes the manifest that lists every record. The device's major version
 * chooses the layout: from iOS 10 the files go into two-character subfolders and are listed in a
 * Manifest.db SQLite table, before that they stay flat and are listed in Manifest.mbdb. Either
 * way, records are merged by FileId into what the manifest already holds. Progress gives 90% to
 * the copy loop and 10% to the manifest.
 */
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using ZALRELIN.Common;
using ZALRELIN.Common.Data;
using ZALRELIN.Serialization;

namespace ZALRELIN.Device.IOS.iTunesBackup
{
    /// <summary>
    /// Copies each record's file to its place in the backup and writes the manifest: Manifest.db
    /// from iOS 10 on, Manifest.mbdb before. Rows already in a manifest stay.
    /// </summary>
    public class iTunesBackupFilesBuildTask : AsyncTask
    {
        private readonly AMDevice device;
        private readonly string backupPath;
        private readonly Dictionary<string, MBFileRecord> records;
        private readonly CustomContentTypes contentTypes;

        public iTunesBackupFilesBuildTask(AMDevice device, string backupPath, Dictionary<string, MBFileRecord> records, CustomContentTypes contentTypes, SyncCompletedHandler completed = null, object userstate = null)
            : base(completed, userstate)
        {
            this.device = device;
            this.backupPath = backupPath;
            this.records = records;
            this.contentTypes = contentTypes;
        }

        protected override bool OnWork(object userstate)
        {
            // The same test must decide both GetBackupPath and the manifest kind, or the manifest
            // would point at files in the wrong places; ProductVersion must not be null.
            bool manifestDB = device.Info.ProductVersion.Major >= 10;
            Loger.WriteLine(string.Format("Build {0} backup files: {1} records", contentTypes, records.Count), LogLevel.Notify);
            Directory.CreateDirectory(backupPath);
            foreach (MBFileRecord record in records.Values)
            {
                // Records without LocalPath, such as files already in the backup and folder
                // entries, are only listed; existing targets are overwritten.
                if (record.LocalPath != null)
                {
                    string target = MBFileRecord.GetBackupPath(backupPath, record.FileId, manifestDB);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(record.LocalPath, target, true);
                }
                // The 0.9 is split evenly, so 45 records add 0.02 each; with no records the loop
                // never runs and nothing is divided by zero.
                OnStepChanged(0.9 / records.Count);
            }
            if (manifestDB)
            {
                WriteManifestDb();
            }
            else
            {
                string mbdb = Path.Combine(backupPath, "Manifest.mbdb");
                var all = new Dictionary<string, MBFileRecord>();
                // Rows from an existing Manifest.mbdb are read first, so the new records below
                // replace any entry with the same FileId and keep all the others.
                if (File.Exists(mbdb))
                {
                    foreach (MBFileRecord record in MBFileRecord.ReadMbdb(mbdb))
                    {
                        all[record.FileId] = record;
                    }
                }
                foreach (MBFileRecord record in records.Values)
                {
                    all[record.FileId] = record;
                }
                MBFileRecord.WriteMbdb(mbdb, all.Values);
            }
            // The last 10% is reported once the manifest is written.
            OnStepChanged(0.1);
            return true;
        }

        private void WriteManifestDb()
        {
            using (var helper = new SqliteHelper(Path.Combine(backupPath, "Manifest.db")))
            {
                // IF NOT EXISTS keeps the rows of an existing Manifest.db. BEGIN leaves a
                // transaction open until the COMMIT below, which works only because the helper
                // runs every command on one connection.
                helper.ExecuteNonQuery("CREATE TABLE IF NOT EXISTS Files (fileID TEXT PRIMARY KEY, domain TEXT, relativePath TEXT, flags INTEGER, file BLOB); BEGIN;");
                foreach (MBFileRecord record in records.Values)
                {
                    // Each row's file column is a binary property list holding Size, Mode and
                    // LastModified.
                    var file = new NSDictionary();
                    file.Add("Size", record.Size);
                    file.Add("Mode", (long)record.Mode);
                    file.Add("LastModified", record.Time);
                    // fileID is the primary key, so a record whose id is already listed replaces
                    // that row.
                    helper.ExecuteNonQuery("INSERT OR REPLACE INTO Files (fileID, domain, relativePath, flags, file) VALUES (@id, @domain, @path, @flags, @file)",
                        new SQLiteParameter("@id", record.FileId),
                        new SQLiteParameter("@domain", record.Domain),
                        new SQLiteParameter("@path", record.RelativePath),
                        new SQLiteParameter("@flags", record.IsDirectory ? 2 : 1),
                        new SQLiteParameter("@file", file.GetBytes(NSPropertyListFormat.Binary)));
                }
                // Disposing the helper after this commit closes the connection and releases
                // Manifest.db.
                helper.ExecuteNonQuery("COMMIT");
            }
        }
    }
}
