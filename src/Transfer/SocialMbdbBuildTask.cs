/*
 * Builds the restore packet for one social app inside a backup folder. OnWork clears the shared
 * FilterRecords dictionary and hands it, with the manifest format flag, to the MbdbBuildTask base.
 * CreateNewAppFiles then resolves the app's domains and database path, copies the Line database
 * when needed and walks media_info in ws_app.db to register each device file. Finally, an
 * iTunesBackupFilesBuildTask runs over the same dictionary, so CreateNewAppFiles must finish first
 * and its failure fails the task.
 */
using System;
using System.Data.SQLite;
using System.Collections.Generic;
using System.IO;

using ZALRELIN.Common.Data;
using ZALRELIN.Device.IOS;
using ZALRELIN.Device.IOS.iTunesBackup;
using ZALRELIN.Device.AppTransfer.Transfer.Line;

namespace ZALRELIN.Device.AppTransfer.Transfer
{
    internal class SocialMbdbBuildTask : MbdbBuildTask
    {
        #region DB Content
        /// <summary>
        /// 选择新文件的SQL
        /// </summary>
        private const string SelectNewFiles = "select p_path as localpath, i_path as devpath, modify_flag as flag from media_info where i_path is not null";
        /// <summary>
        /// ws_app.db and ios_line.db are both read from a Databases folder under the parent
        /// directory of BackupPath.
        /// </summary>
        private const string DEST_DB_NAME = "ws_app.db";

        private const string DATABASE = "Databases";
        private const string iOSLineDBName = "ios_line.db";
        #endregion

        #region Filed
        private AMDevice Device;
        private string SrcBackupDir;
        private string BackupPath;
        private bool bManifestDB;
        private Dictionary<string, MBFileRecord> FilterRecords;

        /// <summary>
        /// Selects the app. Besides choosing a branch in SetAppResotre and CreateNewAppFiles, it is
        /// passed on to iTunesBackupFilesBuildTask.
        /// </summary>
        private CustomContentTypes customType = CustomContentTypes.WhatsApp;
        #endregion

        #region Construction

        /// <summary>
        /// These fields are filled by SetAppResotre on first use and kept for later runs.
        /// dbHashName is the backup file name of the app database, domainName and groupdomainName
        /// are the app and group domains, and devDbName is the database path on the device.
        /// </summary>
        private string dbHashName = string.Empty;
        private string domainName = string.Empty;
        private string groupdomainName = string.Empty;
        private string devDbName = string.Empty;
        private bool dbHash = false;
        /// <summary>
        /// Line account id from LineTransferDB. When it stays empty, no Line database path is set
        /// and SetAppResotre fails.
        /// </summary>
        private string lineAccountDir = string.Empty;

        public SocialMbdbBuildTask(AMDevice Device, string SrcBackupDir, string BackupPath, SyncCompletedHandler completed, object userstate, CustomContentTypes customType = CustomContentTypes.WhatsApp)
            : base(new MutableDirectoryInfo(BackupPath), completed, userstate)
        {
            this.Device = Device;
            this.SrcBackupDir = SrcBackupDir;
            this.BackupPath = BackupPath;

            // iOS 10 and later use the manifest layout: 9.3 gives false, and 10.0 gives true.
            if (Device.Info.ProductVersion.Major >= 10)
            {
                bManifestDB = true;
            }
            else
            {
                bManifestDB = false;
            }

            this.dbHash = false;
            FilterRecords = new Dictionary<string, MBFileRecord>();
            this.customType = customType;
        }
        #endregion

        #region Override Methods
        protected override bool OnWork(object userState)
        {
            // Cleared first so that a repeated run does not carry over records from an earlier
            // one.
            this.FilterRecords.Clear();
            base.SetMbdbRecordProperties(this.bManifestDB, this.FilterRecords);
            if (!CreateNewAppFiles())
            {
                return false;
            }
            // Reached only after CreateNewAppFiles succeeded, so the files build sees the complete
            // record set.
            return ExecuteTask(new iTunesBackupFilesBuildTask(Device, BackupPath, FilterRecords, customType, null, null));
        }

        private bool CreateNewAppFiles()
        {
            bool ret = true;
            // Resolved only while one of these three is still empty, so running the task again
            // reuses the first result.
            if (string.IsNullOrEmpty(dbHashName)||string.IsNullOrEmpty(groupdomainName)||string.IsNullOrEmpty(devDbName))
            {
                ret = SetAppResotre();
            }

            Loger.WriteLine("SocialApp group domain is: " + groupdomainName, LogLevel.Notify);
            Loger.WriteLine("SocialApp domain is: " + domainName, LogLevel.Notify);
            Loger.WriteLine("SocialApp devpath is: " + devDbName, LogLevel.Notify);
            Loger.WriteLine("SocialApp db hash name is: " + dbHashName, LogLevel.Notify);
            // The values are logged before the check, so a failed lookup still shows what was
            // found.
            if (!ret)
            {
                Loger.WriteLine("SocialApp resotre path set failed:", LogLevel.Notify);
                return false;
            }

            try
            {
                // basepath is the parent of BackupPath. Files with flag 3 are resolved against it,
                // and its Databases folder holds the app databases.
                string basepath = Path.GetDirectoryName(BackupPath);
                string dbpath = PathUtils.Combine(basepath, DATABASE, DEST_DB_NAME);
                if (File.Exists(dbpath))
                {
                    Dictionary<string, string> iconPathGroupDict = new Dictionary<string, string>();
                    Dictionary<string, string> datasPathDict = new Dictionary<string, string>();

                    Loger.WriteLine("Start create new social db node", LogLevel.Notify);

                    // For Line, the converted database replaces the app database in the packet
                    // under the hash name, overwriting any file already there.
                    if ((customType & CustomContentTypes.Line) == CustomContentTypes.Line)
                    {
                        string lineDBpath = PathUtils.Combine(basepath, DATABASE, iOSLineDBName);
                        if (!string.IsNullOrEmpty(lineDBpath) && File.Exists(lineDBpath))
                        {
                            string path = PathUtils.Combine(BackupPath, dbHashName);
                            // In the manifest layout the file goes into a subfolder named after
                            // the first two characters of the hash name, so a name starting "ab"
                            // lands in BackupPath/ab. The older layout keeps it directly in
                            // BackupPath.
                            string dir = PathUtils.Combine(BackupPath, dbHashName.Substring(0, 2));
                            if (bManifestDB)
                            {
                                if (!Directory.Exists(dir))
                                {
                                    Directory.CreateDirectory(dir);
                                }
                                path = PathUtils.Combine(dir, dbHashName);
                            }
                            File.Copy(lineDBpath, path, true);
                        }
                    }

                    // The app database is registered under the group domain, and its folders go
                    // into the group folder set.
                    AddSqliteRecord(groupdomainName, dbHashName, devDbName, dbHash);
                    AddDir(groupdomainName, devDbName, iconPathGroupDict);
                    using (SqliteHelper helper = new SqliteHelper(dbpath))
                    {
                        string countsql = "SELECT count(_id) from media_info WHERE i_path is NOT NULL";
                        int count = helper.ExecuteIntScalar(countsql);
                        ulong idx = 0;
                        // Reads media_info in pages of 5000 rows, rounding the page count up. For
                        // example, 12001 rows give 3 pages at offsets 0, 5000 and 10000, and 0
                        // rows skip the loop.
                        for (int z = count % 5000 == 0 ? count / 5000 : (count / 5000 + 1); z > 0; z--, idx += 5000)
                        {
                            string selectsql = string.Format(SelectNewFiles + " LIMIT {0}, {1}", idx, 5000);
                            List<NewFiles> files = helper.ExecuteDataList<NewFiles>(selectsql);

                            if (null != files && files.Count > 0)
                            {
                                foreach (var item in files)
                                {
                                    try
                                    {
                                        // Device paths are kept relative, so a leading slash is
                                        // dropped before the checks below.
                                        if (item.devpath.StartsWith("/"))
                                        {
                                            item.devpath = item.devpath.Substring(1);
                                        }
                                        // Rows without a file name, with invalid characters or
                                        // with an empty segment ("//") are skipped, not treated as
                                        // failures.
                                        if (string.IsNullOrEmpty(UnixPath.GetFileName(item.devpath)) ||
                                            UnixPath.IsPathInvalidChars(item.devpath))
                                        {
                                            continue;
                                        }
                                        if (item.devpath.Contains("//"))
                                        {
                                            continue;
                                        }
                                        if (!string.IsNullOrEmpty(item.localpath))
                                        {
                                            string localpath = Path.Combine(SrcBackupDir, item.localpath);
                                            // Flag 3 files sit beside the packet under basepath.
                                            // Every other flag is relative to the source backup.
                                            if (item.flag == 3)
                                            {
                                                localpath = Path.Combine(basepath, item.localpath);
                                            }
                                            if (File.Exists(localpath))
                                            {
                                                if ((customType & CustomContentTypes.Line) == CustomContentTypes.Line)
                                                {

                                                    // For Line, files whose extension contains "thumb"
                                                    // go under the group domain and all others under the
                                                    // app domain, each with its own folder set. Other
                                                    // apps put every file under the group domain.
                                                    if (Path.GetExtension(item.devpath).Contains("thumb"))
                                                    {
                                                        AddRecord(groupdomainName, localpath, item.devpath);
                                                        AddDir(groupdomainName, item.devpath, iconPathGroupDict);
                                                    }
                                                    else
                                                    {
                                                        AddRecord(domainName, localpath, item.devpath);
                                                        AddDir(domainName, item.devpath, datasPathDict);
                                                    }
                                                }
                                                else
                                                {
                                                    AddRecord(groupdomainName, localpath, item.devpath);
                                                    AddDir(groupdomainName, item.devpath, iconPathGroupDict);
                                                }
                                            }
                                            else
                                            {
                                                Loger.WriteLine("File is not exist, path is: " + localpath, LogLevel.Error);
                                            }
                                        }
                                        else
                                        {
                                            Loger.WriteLine("localpath is null, devpath is :" + item.devpath, LogLevel.Error);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Loger.WriteLine("devpath is: " + item.devpath + ", localpath is: " + item.localpath, ex);
                                    }

                                }
                            }
                            else
                            {
                                Loger.WriteLine("ws_app.db i_path all null", LogLevel.Notify);
                            }
                        }
                        helper.Close();
                    }
                }
                else
                {
                    Loger.WriteLine(dbpath + " is not exist", LogLevel.Error);
                    ret = false;
                }
            }
            catch (Exception ex)
            {
                Loger.WriteLine("CreateNewAppFiles failed", ex);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Fills the domains, database path and hash name for the chosen app. customType must equal
        /// one case exactly; combined flags and other apps fall to default and leave the fields as
        /// they were. Returns true only when domainName and devDbName are both non-empty.
        /// </summary>
        private bool SetAppResotre()
        {
            switch (this.customType)
            {
                case CustomContentTypes.WhatsApp:
                    dbHashName = "7c7fba66680ef796b916b067077cc246adacf01d";
                    domainName = "AppDomain-net.whatsapp.WhatsApp";
                    groupdomainName = "AppDomainGroup-group.net.whatsapp.WhatsApp.shared";
                    devDbName = "ChatStorage.sqlite";
                    dbHash = false;
                    break;
                case CustomContentTypes.WhatsAppBusiness:
                    dbHashName = "724bd3b98b18518b455a87c1f3ac3a0d189c4466";
                    domainName = "AppDomain-net.whatsapp.WhatsAppSMB";
                    groupdomainName = "AppDomainGroup-group.net.whatsapp.WhatsAppSMB.shared";
                    devDbName = "ChatStorage.sqlite";
                    dbHash = false;
                    break;
                case CustomContentTypes.Line:
                    groupdomainName = "AppDomainGroup-group.com.linecorp.line";
                    domainName = "AppDomain-jp.naver.line";
                    // GetLineDBHashName sets lineAccountDir, so it has to run before the check
                    // that builds devDbName from it.
                    dbHashName = GetLineDBHashName();
                    if (!string.IsNullOrEmpty(lineAccountDir))
                    {
                        devDbName = string.Format("Library/Application Support/PrivateStore/P_{0}/Messages/Line.sqlite", lineAccountDir);
                    }
                    dbHash = false;
                    break;
                default:
                    break;
            }

            return !(string.IsNullOrEmpty(domainName) || string.IsNullOrEmpty(domainName) || string.IsNullOrEmpty(devDbName));
        }

        /// <summary>
        /// Reads the account id from the Databases folder beside BackupPath and stores it in
        /// lineAccountDir. It then asks BackupService for the backup file id of that account's
        /// Line.sqlite under the Line group domain. Without an id the name stays empty.
        /// </summary>
        private string GetLineDBHashName()
        {
            string hashname = "";
            string lineGroupDomain = "AppDomainGroup-group.com.linecorp.line";
            string lineDBName = "Library/Application Support/PrivateStore/P_{0}/Messages/Line.sqlite";
            string dir = PathUtils.Combine(Path.GetDirectoryName(this.BackupPath), DATABASE);
            lineAccountDir = string.Empty;
            using (LineTransferDB line = new LineTransferDB(dir))
            {
                lineAccountDir = line.GetAccountID();
            }

            if (!string.IsNullOrEmpty(lineAccountDir))
            {
                string dbname = string.Format(lineDBName, lineAccountDir);
                hashname = BackupService.GetBackupFileId(lineGroupDomain, dbname);
            }

            return hashname;
        }
        #endregion
    }

    /// <summary>
    /// Row shape for SelectNewFiles: the query aliases its columns to these field names so
    /// ExecuteDataList can fill them. A flag of 3 moves the local file lookup to basepath.
    /// </summary>
    class NewFiles
    {
        [System.Reflection.Obfuscation]
        public string localpath;
        [System.Reflection.Obfuscation]
        public string devpath;
        [System.Reflection.Obfuscation]
        public int flag;
    }

}
