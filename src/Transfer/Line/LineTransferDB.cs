/*
 * Finds the Line account id in databases stored in a source folder. SocialMbdbBuildTask uses that
 * id to name Line's message database in the restore packet. Dispose has nothing to release, so the
 * using block around this class only limits its scope.
 */
using System;
using System.IO;
using System.Linq;

using ZALRELIN.Common;
using ZALRELIN.Common.Data;
using ZALRELIN.Device.IOS;
using ZALRELIN.Device.IOS.iTunesBackup;

namespace ZALRELIN.Device.AppTransfer.Transfer.Line
{
    internal class LineTransferDB: IDisposable
    {
        private string srcDir;

        public LineTransferDB(string srcpath)
        {
            this.srcDir = srcpath;
        }

        public void Dispose()
        {
        }
        /// <summary>
        /// Tries naver_line.db first, reading chat_id from a chat_history row of type 33. If that
        /// gives nothing, it reads mid from the e2ee keystore row where both keys are present.
        /// Missing files are logged. If an exception is thrown, it is logged and the id read so far
        /// is returned, possibly empty.
        /// </summary>
        public string GetAccountID()
        {
            Loger.WriteLine("select Line account", LogLevel.Notify);
            string accountid = string.Empty;
            try
            {
                string naverdpath = Path.Combine(srcDir, "naver_line.db");
                if (File.Exists(naverdpath))
                {
                    using (SqliteHelper dbhelper = new SqliteHelper(naverdpath))
                    {
                        accountid = dbhelper.ExecuteStringScalar("select chat_id from chat_history where type = 33");
                    }
                }
                else
                {
                        Loger.WriteLine("Select other db, Line account db is not exist: " + naverdpath, LogLevel.Notify);
                }
                // The second source is consulted only when the first file is missing or its query
                // gave no id.
                if (string.IsNullOrEmpty(accountid))
                {
                    Loger.WriteLine("select Line account two", LogLevel.Notify);
                    naverdpath = Path.Combine(srcDir, "e2ee");
                    if (File.Exists(naverdpath))
                    {
                        using (SqliteHelper dbhelper = new SqliteHelper(naverdpath))
                        {
                            accountid = dbhelper.ExecuteStringScalar("select mid from keystore where pubkey is NOT NULL and prikey is NOT NULL");
                        }
                    }
                    else
                    {
                        Loger.WriteLine("Line account db is not exist: " + naverdpath, LogLevel.Notify);
                    }
                }
            }
            catch (Exception ex)
            {
                Loger.WriteLine("GetAccountID failed: ", ex);
            }

            return accountid;
        }
    }
}
