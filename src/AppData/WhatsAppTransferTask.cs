/*
 * Moves WhatsApp and Line chat data from an Android backup into iOS form. WhatsAppTransferTask
 * picks the target database folder from the iOS major version and runs TransferTask. TransferTask
 * either creates a fresh chat database or snapshots an existing one to "_copy", then calls the
 * native WhatsAppAndToIos. When a snapshot was taken, it also calls ComBineIosData.
 * WhatsAppMbdbBuildTask reads ws_app.db to list the chat database and media files into backup
 * records, then hands them to iTunesBackupFilesBuildTask. LineTransferTask recreates ios_line.db
 * through LineDB and calls the native LineAnd2Ios.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using ZALRELIN.Device.IOS;
using ZALRELIN.Common;
using ZALRELIN.Common.Data;
using ZALRELIN.Device.IOS.iTunesBackup;

namespace ZALRELIN.Device.AppTransfer.AppData
{
    /// <summary>
    /// Works from the folder above BackupPath, which must contain Databases\ws_app.db, and turns
    /// its rows into records for a backup build.
    /// </summary>
    class WhatsAppMbdbBuildTask : MbdbBuildTask
    {
        /// <summary>
        /// Only rows with a device path are read; flag later decides which folder the local path is
        /// resolved against.
        /// </summary>
        private const string SelectNewFiles = "select p_path as localpath, i_path as devpath, modify_flag as flag from media_info where i_path is not null";
        private const string DEST_DB_NAME = "ws_app.db";
        private const string WhatsAppDomainGroup = "AppDomainGroup-group.net.whatsapp.WhatsApp.shared";
        private const string WABusinessAppDomainGroup = "AppDomainGroup-group.net.whatsapp.WhatsAppSMB.shared";
        AMDevice Device;
        string SrcBackupDir;
        string BackupPath;
        private bool bManifestDB = false;

        /// <summary>
        /// Cleared at the start of each OnWork run and passed to SetMbdbRecordProperties before any
        /// records are added. It is then handed to iTunesBackupFilesBuildTask, so a reused instance
        /// starts from an empty set.
        /// </summary>
        Dictionary<string, MBFileRecord> FilterRecords;
        private CustomContentTypes customType = CustomContentTypes.CCWhatsApp;

     
        public WhatsAppMbdbBuildTask(AMDevice Device, string SrcBackupDir, string BackupPath, SyncCompletedHandler completed, object userstate, CustomContentTypes customType = CustomContentTypes.CCWhatsApp)
            : base(new MutableDirectoryInfo(BackupPath), completed, userstate)
        {
            this.Device = Device;
            this.SrcBackupDir = SrcBackupDir;
            this.BackupPath = BackupPath;
            if (Device.Info.ProductVersion.Major >= 10)
            { bManifestDB = true; }
            else
            { bManifestDB = false; }
            FilterRecords = new Dictionary<string, MBFileRecord>();
            this.customType = customType;
        }
       
        /// <summary>
        /// The order is fixed: reset the records, register the dictionary, gather files. If
        /// gathering fails, no backup build runs and the task fails.
        /// </summary>
        protected override bool OnWork(object userstate)
        {
            FilterRecords.Clear();
            SetMbdbRecordProperties(bManifestDB, FilterRecords);
            if (!GetNewWhatsAppFiles())
            { return false; }

            return ExecuteTask(new iTunesBackupFilesBuildTask(Device, BackupPath, FilterRecords, customType));
        }

        /// <summary>
        /// Returns false only when ws_app.db is missing or an exception escapes the per-row
        /// handling. Rows that are bad or missing on disk are logged and skipped without failing
        /// the run.
        /// </summary>
        private bool GetNewWhatsAppFiles()
        {
            bool isOK = true;
            try
            {
                // The business variant swaps both the domain group and the database file name
                // together.
                string domainGroup = WhatsAppDomainGroup;
                string fileName = "7c7fba66680ef796b916b067077cc246adacf01d";
                if (CustomContentTypes.CCWABusiness == customType)
                {
                    domainGroup = WABusinessAppDomainGroup;
                    fileName = "724bd3b98b18518b455a87c1f3ac3a0d189c4466";
                }


                // For example, BackupPath "C:\work\backup" gives DestPath "C:\work" and a compare
                // database at "C:\work\Databases\ws_app.db".
                string DestPath = Path.GetDirectoryName(BackupPath);
                string strCompareDbPath = PathUtils.Combine(DestPath, "Databases", DEST_DB_NAME);
               if (File.Exists(strCompareDbPath))
                {
                    Dictionary<string, string> dir = new Dictionary<string, string>();
                    Loger.WriteLine("Start create new whatsapp db node", LogLevel.DEBUG);

                    // The chat database record is added before any media. The dir dictionary is
                    // shared by every AddDir call in this run.
                    AddSqliteRecord(domainGroup, fileName, "ChatStorage.sqlite");
                    AddDir(domainGroup, "ChatStorage.sqlite", dir);
                    using (SqliteHelper helper = new SqliteHelper(strCompareDbPath))
                    {
                        List<NewFiles> files = helper.ExecuteDataList<NewFiles>(SelectNewFiles);
                        if (files != null && files.Count > 0)
                        {
                            foreach (NewFiles file in files)
                            {
                                try
                                {
                                    // A leading slash is dropped, so "/Media/a.jpg" becomes
                                    // "Media/a.jpg".
                                    if (file.devpath.StartsWith("/"))
                                    {
                                        file.devpath = file.devpath.Substring(1);
                                    }
                                    // Paths that end in a separator have no file name and are
                                    // skipped, as are paths with invalid characters or an empty
                                    // "//" segment.
                                    if (string.IsNullOrEmpty(UnixPath.GetFileName(file.devpath)) || UnixPath.IsPathInvalidChars(file.devpath))
                                    { continue; }
                                    if (file.devpath.Contains("//"))
                                    { continue; }

                                    if (!string.IsNullOrEmpty(file.localpath))
                                    {
                                        string filepath = Path.Combine(SrcBackupDir, file.localpath);
                                        // With localpath "m\1.jpg", flag 3 resolves to
                                        // "C:\work\m\1.jpg" under DestPath; any other flag
                                        // resolves under SrcBackupDir.
                                        if (file.flag == 3)
                                        {
                                            filepath = Path.Combine(DestPath, file.localpath);
                                        }

                                        // A file missing on disk is only logged, so it is simply
                                        // left out of the records.
                                        if (File.Exists(filepath))
                                        {
                                            AddRecord(domainGroup, filepath, file.devpath);
                                            AddDir(domainGroup, file.devpath, dir);
                                        }
                                        else { Loger.WriteLine("File is not exist, path is: " + filepath, LogLevel.ERROR); }
                                    }
                                    else
                                    {
                                        Loger.WriteLine("localpath is null, devpath is :" + file.devpath, LogLevel.ERROR);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Loger.WriteLine("devpath is: " + file.devpath + ", localpath is: " + file.localpath, ex);
                                }
                            }
                        }
                        else 
                        {
                            Loger.WriteLine("ws_app.db i_path all null", LogLevel.DEBUG);
                        }

                        helper.Close();
                    }
                }
                else { Loger.WriteLine(strCompareDbPath + " is not exist", LogLevel.ERROR); isOK = false; }
            }
            catch (System.Exception ex)
            {
                Loger.WriteLine("GetNewWhatsAppFiles failed", ex);
                isOK = false;
            }
           
            return isOK;
        }
        
    }

    /// <summary>
    /// Row shape for SelectNewFiles; the field names match the query's column aliases localpath,
    /// devpath and flag.
    /// </summary>
    class NewFiles
    {
        [Obfuscation]
        public string localpath;
        [Obfuscation]
        public string devpath;
        [Obfuscation]
        public int flag;
    }

    /// <summary>
    /// Prepares the backup folder and runs one TransferTask with the folder chosen in Init.
    /// </summary>
    class WhatsAppTransferTask : AsyncTask
    {
        private IIOSDeviceConnection Connection;
        private string SrcBackup;
        private string BackupDir;
        private string iOSWhatsAppDBDir;
        private string TempDir;
        private CustomContentTypes customType = CustomContentTypes.CCWhatsApp;

        public WhatsAppTransferTask(IIOSDeviceConnection Connection, string SrcBackup, string BackupDir, SyncCompletedHandler completed, object userstate, CustomContentTypes customType = CustomContentTypes.CCWhatsApp)
            : base(completed, userstate)
        {
            this.Connection = Connection;
            this.SrcBackup = SrcBackup;
            this.BackupDir = BackupDir;
            this.customType = customType;
            // TempDir is the parent of BackupDir, so the native transfer's temporary files sit
            // beside the backup folder.
            TempDir = Path.GetDirectoryName(this.BackupDir);

            Init();
        }

        /// <summary>
        /// With a null or empty BackupDir nothing is set, and iOSWhatsAppDBDir stays null.
        /// </summary>
        private void Init()
        {
            if (!string.IsNullOrEmpty(BackupDir))
            {
                if (!Directory.Exists(BackupDir))
                {
                    Directory.CreateDirectory(BackupDir);
                }

                try
                {                    
                    iOSWhatsAppDBDir = BackupDir;
                    // On iOS 10 and later, the database goes into a subfolder picked by content
                    // type; other types and older versions use BackupDir itself. A failure is
                    // logged and leaves the value already assigned.
                    if (Connection.BaseDevice.Info.ProductVersion.Major >= 10)
                    {
                        if (CustomContentTypes.CCWhatsApp == customType)
                        { iOSWhatsAppDBDir = Path.Combine(BackupDir, "7c"); }
                        else if (CustomContentTypes.CCWABusiness == customType)
                        { iOSWhatsAppDBDir = Path.Combine(BackupDir, "72"); }
                    }                    
                }
                catch (Exception ex)
                {
                    Loger.WriteLine("WhatsAppTransferTask Init failed: ", ex);
                }
            }
        }

        protected override bool OnWork(object userstate)
        {
            // No completion handler or user state is passed to the inner task; the outer task
            // reports the result.
            return ExecuteTask(
                new TransferTask(Connection.BaseDevice.Info.ProductVersion.Major, IOSConfig.LogPath, SrcBackup, iOSWhatsAppDBDir, TempDir, null, null, customType), 1);
        }
    }

    /// <summary>
    /// Runs the native conversion. Each native call is treated as successful only when it returns
    /// 0.
    /// </summary>
    class TransferTask : AsyncTask
    {
        /// <summary>
        /// All three imports pass strings as BSTR with stdcall, from the same native library.
        /// </summary>
        [DllImport("WhatsAppAnd2Ios1", CallingConvention = CallingConvention.StdCall)]
        public static extern int ComBineIosData([MarshalAs(UnmanagedType.BStr)] string SourceDb, [MarshalAs(UnmanagedType.BStr)] string dbpath);

        [DllImport("WhatsAppAnd2Ios1", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetLogPath([MarshalAs(UnmanagedType.BStr)] string logdir);            

        [DllImport("WhatsAppAnd2Ios1", CallingConvention = CallingConvention.StdCall)]
        public static extern int WhatsAppAndToIos([MarshalAs(UnmanagedType.BStr)] string androidBackup, [MarshalAs(UnmanagedType.BStr)] string iosBackup, [MarshalAs(UnmanagedType.BStr)] string tempPath);



        private string LogPath;
        private string AndroidBackup;
        private string iOSWhatsAppDBDir;
        private int vermajor;
        private string TempDir;
        /// <summary>
        /// Set by CreateNewWhatsAppDb when the target database already existed, and read later in
        /// OnWork to decide on the merge step.
        /// </summary>
        private bool bOverride = false;
        private CustomContentTypes customType = CustomContentTypes.CCWhatsApp;
                
        public TransferTask(int vermajor, string LogPath, string AndroidBackup, string iOSWhatsAppDBDir, string TempDir, SyncCompletedHandler completed, object userstate, CustomContentTypes customType = CustomContentTypes.CCWhatsApp)
            : base(completed, userstate)
        {
            this.LogPath = LogPath;
            this.AndroidBackup = AndroidBackup;
            this.iOSWhatsAppDBDir = iOSWhatsAppDBDir;
            this.vermajor = vermajor;
            this.TempDir = TempDir;
            this.bOverride = false;
            this.customType = customType;
        }

        /// <summary>
        /// CreateNewWhatsAppDb must run first because it sets bOverride. SetLogPath must return 0,
        /// otherwise the task stops with -1002. A transfer failure sets -1001, and the merge runs
        /// only after a successful transfer of an existing database. The return value reflects the
        /// last native result.
        /// </summary>
        protected override bool OnWork(object userstate)
        {
            Loger.WriteLine("TransferTask create whatsapp db", LogLevel.DEBUG);

            CreateNewWhatsAppDb();

            // LogPath names a file, so its containing folder is created before the native library
            // is told to write there.
            string dir = System.IO.Path.GetDirectoryName(LogPath);
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            Loger.WriteLine("WhatsApp log path is: " + LogPath, LogLevel.DEBUG);
            int result = SetLogPath(LogPath);

            Loger.WriteLine("DC ret value 1:  " + result.ToString(), LogLevel.DEBUG);
            if (0 == result)
            {               
                Loger.WriteLine("Android backup packet path is: " + AndroidBackup, LogLevel.DEBUG);
                Loger.WriteLine("Whatsapp dir path is: " + iOSWhatsAppDBDir, LogLevel.DEBUG);
                Loger.WriteLine("Temp dir path is: " + TempDir, LogLevel.DEBUG);

                // FileInfo.Length throws FileNotFoundException when the file is absent. A backup
                // without Databases\msgstore.db therefore stops OnWork here, before the native
                // transfer.
                long testSize = new FileInfo(System.IO.Path.Combine(System.IO.Path.Combine(AndroidBackup, "Databases"), "msgstore.db")).Length;
                System.Diagnostics.Trace.WriteLine("msgstore.db size: " + testSize.ToString());

                Loger.WriteLine("<Android2iOS> start transfer dll...", LogLevel.DEBUG);

                result = WhatsAppAndToIos(AndroidBackup, iOSWhatsAppDBDir, TempDir);

                Loger.WriteLine("DC ret value 2:  " + result.ToString(), LogLevel.DEBUG);
                if (result != 0)
                {
                    Loger.WriteLine("WhatsAppAndToIos failed, error code is: " + result.ToString(), LogLevel.ERROR);
                    Loger.WriteLine("Src Path is: " + AndroidBackup + ", and Dest path is: " + iOSWhatsAppDBDir, LogLevel.ERROR);
                    ErrorCode = -1001;
                    ErrorText = "Android to iOS transfer fun failed";
                }

                // Runs only when a snapshot was taken before the transfer.
                if (bOverride && result == 0)
                {
                    result = SetLogPath(LogPath);
                    Loger.WriteLine("DC ret value 3:  " + result.ToString(), LogLevel.DEBUG);
                    if (0 == result)
                    {
                        Loger.WriteLine("Start ComBineIosData", LogLevel.INFO);

                        string fileName = "7c7fba66680ef796b916b067077cc246adacf01d";
                        if (CustomContentTypes.CCWABusiness == customType)
                        {
                            fileName = "724bd3b98b18518b455a87c1f3ac3a0d189c4466";
                        }

                        // The database written by the transfer and the pre-transfer snapshot are
                        // passed to ComBineIosData in that order.
                        string dbPath = Path.Combine(iOSWhatsAppDBDir, fileName);
                        string copyPath = dbPath + "_copy";
                        Loger.WriteLine(string.Format("Start ComBineIosData: {0} to {1}", copyPath, dbPath), LogLevel.INFO);

                        result = ComBineIosData(dbPath, copyPath);

                        Loger.WriteLine("DC ret value 4:  " + result.ToString(), LogLevel.DEBUG);
                        if (result != 0)
                        {
                            // A merge failure gets its own error code, separate from the
                            // transfer's -1001.
                            ErrorCode = 10001003;
                            ErrorText = "Increment failed, result is : " + result.ToString();
                        }
                    }                  
                }
            }
            else
            {
                Loger.WriteLine(string.Format("SetLogPath failed, error code is : {0}, LogPath is: {1}", result, LogPath), LogLevel.ERROR);
                ErrorCode = -1002;
                ErrorText = "Android to iOS Log fun failed";
            }
            return result == 0;
        }

        /// <summary>
        /// When the database exists, it is kept in place and copied to "_copy", replacing any
        /// earlier copy. Otherwise a new one is built for the device's iOS major version.
        /// Exceptions are not caught here and end OnWork.
        /// </summary>
        private void CreateNewWhatsAppDb()
        {
            string fileName = "7c7fba66680ef796b916b067077cc246adacf01d";
            if (CustomContentTypes.CCWABusiness == customType)
            {
                fileName = "724bd3b98b18518b455a87c1f3ac3a0d189c4466";
            }

            string dbPath = Path.Combine(iOSWhatsAppDBDir, fileName);
            if (File.Exists(dbPath))
            {
                bOverride = true;
                File.Copy(dbPath, dbPath + "_copy", true);
                return;
            }

            using (WhatsappDB db = new WhatsappDB(dbPath))
            {
                db.CreateNewDB(this.vermajor);
            }
        }
    }

    /// <summary>
    /// Recreates the iOS Line database and then converts the Android Line data with the native
    /// library.
    /// </summary>
    class LineTransferTask : AsyncTask
    {
        private const string DATABASE = "Databases";
        private const string iOSDBName = "ios_line.db";
        private IIOSDeviceConnection Connection;
        private string SrcBackup;
        private string BackupDir;
        private string iOSTmpDir;
        private string LogPath;

        [DllImport("LineAndIos", CallingConvention = CallingConvention.StdCall)]
        public static extern int SetLogPath([MarshalAs(UnmanagedType.BStr)] string logdir);
        
        [DllImport("LineAndIos", CallingConvention = CallingConvention.StdCall)]
        public static extern int LineAnd2Ios(
            [MarshalAs(UnmanagedType.BStr)] string androidDir,
            [MarshalAs(UnmanagedType.BStr)] string tempDir,
            [MarshalAs(UnmanagedType.BStr)] string accouintId);

        public LineTransferTask(IIOSDeviceConnection Connection, string SrcBackup, string BackupDir, SyncCompletedHandler completed, object userstate)
            : base(completed, userstate)
        {
            this.Connection = Connection;
            this.SrcBackup = SrcBackup;
            this.BackupDir = BackupDir;
            // The log path is read from IOSConfig once, when the task is built.
            this.LogPath = IOSConfig.LogPath;
        }

        protected override bool OnWork(object userstate)
        {
            Loger.WriteLine("Start TransferTask Line", LogLevel.DEBUG);

            // When the database cannot be created the conversion is skipped and the task fails.
            if (CreateNewLineDB())
            {
                Loger.WriteLine("End create new line db", LogLevel.DEBUG);

                string logdir = System.IO.Path.GetDirectoryName(LogPath);
                if (!System.IO.Directory.Exists(logdir))
                {
                    System.IO.Directory.CreateDirectory(logdir);
                }
                Loger.WriteLine("LineTransfer log path is: " + LogPath, LogLevel.DEBUG);
                int result = SetLogPath(LogPath);
                Loger.WriteLine("LineTransfer set log path result is:" + result.ToString(), LogLevel.DEBUG);

                // With BackupDir "C:\work\backup", tempDir is "C:\work\Databases", the same folder
                // where CreateNewLineDB put ios_line.db.
                string tempDir = PathUtils.Combine(Path.GetDirectoryName(this.BackupDir), DATABASE);
                Loger.WriteLine("Start line android to ios", LogLevel.DEBUG);

                Loger.WriteLine("Android backup path is: " + SrcBackup, LogLevel.DEBUG);
                Loger.WriteLine("Temp path is: " + tempDir, LogLevel.DEBUG);

                result = LineAnd2Ios(SrcBackup, tempDir, string.Empty);

                Loger.WriteLine("Line to iOS result is: " + result.ToString(), LogLevel.DEBUG);
                // A nonzero native result fails the task without setting ErrorCode or ErrorText.
                if (result != 0)
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            Loger.WriteLine("End TransferTask Line", LogLevel.DEBUG);
            return true;
        }

        /// <summary>
        /// Any existing file is deleted first, because LineDB.CreateNewDB leaves a non-empty file
        /// untouched; this way a fresh schema is written. Exceptions while building the path or the
        /// database are logged, and the method returns false.
        /// </summary>
        private bool CreateNewLineDB()
        {
            Loger.WriteLine("Start create new line db", LogLevel.DEBUG);
            try
            {
                string dbPath = PathUtils.Combine(Path.GetDirectoryName(this.BackupDir), DATABASE, iOSDBName);
                if (File.Exists(dbPath))
                {
                    FileUtils.SafeDeleteFile(dbPath);
                }

                using (var db = new AppData.Line.LineDB(dbPath))
                {
                    return db.CreateNewDB();
                }
            }
            catch (Exception ex) 
            {
                Loger.WriteLine("CreateNewLineDB failed: ", ex);
            }
            return false;
        }
    }
}
