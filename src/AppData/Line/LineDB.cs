/*
 * Builds an empty Line chat database in the SQLite layout used on iOS. CreateNewDB acts only when
 * the file is missing or has zero length. It creates the folder and the file, runs the schema SQL
 * from LineDBSql, sets the schema version, fills Z_PRIMARYKEY and inserts one Z_METADATA row. That
 * row holds a new uppercase UUID and the XML property list built by GetTableZMETADATAPlist. The
 * helper is opened in the constructor and released by Dispose, so callers wrap the instance in a
 * using block.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using ZALRELIN.Common;
using ZALRELIN.Common.Data;
using System.Data.SQLite;
using ZALRELIN.Serialization;

namespace ZALRELIN.Device.AppTransfer.AppData.Line
{
    class LineDB : IDisposable
    {
        private string dbPath = null;
        private SqliteHelper helper = null;

        /// <summary>
        /// The helper stores dates as Unix epoch values in UTC and uses WAL journaling, and every
        /// later statement in this class runs through it.
        /// </summary>
        public LineDB(string dbpath)
        {
            dbPath = dbpath;
            helper = new SqliteHelper(dbPath,
                SQLiteDateFormats.UnixEpoch,
                DateTimeKind.Utc,
                SQLiteJournalModeEnum.Wal,
                SQLiteConnectionFlags.LogCallbackException | SQLiteConnectionFlags.LogModuleException);
        }

        /// <summary>
        /// Returns true when the file already has content, without touching it, and also when a new
        /// schema was written. Any exception from the file system or SQL is logged and turns into
        /// false.
        /// </summary>
        public bool CreateNewDB()
        {
            try
            {
                FileInfo fi = new FileInfo(dbPath);
                // A zero-length file counts as missing and is rebuilt; a non-empty file is assumed
                // to be complete.
                if (!fi.Exists || fi.Length == 0)
                {
                    string dir = Path.GetDirectoryName(dbPath);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    SQLiteConnection.CreateFile(dbPath);

                    helper.ExecuteNonQuery(LineDBSql.CreateNewLineDB);
                    // This runs after the schema SQL because each schema change in SQLite bumps
                    // schema_version, and a value set earlier would be overwritten.
                    helper.ExecuteNonQuery("PRAGMA schema_version = 46");
                    helper.ExecuteNonQuery(LineDBSql.InitZ_PRIMARYKEYTable);
                    // The UUID uses the "d" format, which is 8-4-4-4-12 hex digits with hyphens,
                    // uppercased here.
                    helper.ExecuteNonQuery("INSERT INTO Z_METADATA (Z_VERSION, Z_UUID, Z_PLIST) VALUES(1, @Z_UUID, @Z_PLIST);",
                        new SQLiteParameter("@Z_UUID", Guid.NewGuid().ToString("d").ToUpper()),
                        new SQLiteParameter("@Z_PLIST", GetTableZMETADATAPlist()));
                }

                return true;
            }
            catch (Exception ex)
            {
                Loger.WriteLine("Create new Line db failed: ", ex);
            }
            return false;
        }

        public void Dispose()
        {
            if (helper != null)
                helper.Dispose();
        }

        /// <summary>
        /// Maps twelve entity names to fixed hash bytes, wraps them with the version fields and a
        /// one-element identifier array, and serializes the result as an XML plist for Z_PLIST.
        /// </summary>
        private byte[] GetTableZMETADATAPlist()
        {
            NSDictionary nsd = new NSDictionary();

            nsd.Add("Chat", Convert.FromBase64String("DNBoMJnCYH4keQnbMEztZ8mMXEDUJ1r9MRaiJaFbPpU="));
            nsd.Add("ChatMetadata", Convert.FromBase64String("d4s9nsoKf3tkJcLAeO36tAyKkPQtDcNzHUiqusEkK5M="));
            nsd.Add("Contact", Convert.FromBase64String("5SC/L5OtN6FMnPw6UEzpF7nGytm1Bm+0/9pqj0jDajg="));
            nsd.Add("Group", Convert.FromBase64String("AIcUkQibnHQ+NcDfZuyALX3TcvR9CIeNOATocetK5xQ="));
            nsd.Add("Message", Convert.FromBase64String("IJ7+gzAR+KQJYJMcMdIlHcBM+/n1dONne0mQP4L0lzw="));
            nsd.Add("MessageMetadata", Convert.FromBase64String("mWDlYfb7XJdi3Ecq/M1wxXlPOhON2NlHxgkU/+bA9hw="));
            nsd.Add("Metadata", Convert.FromBase64String("1P1KXHUYEtXe1ET0mNwz5EtcWIvxBR5yCn85yfI77mg="));
            nsd.Add("MyHomeGroup", Convert.FromBase64String("IpEiR/AuXDYKLslIBSghES1hj/VaQlaqtqgPRo7F9N8="));
            nsd.Add("Notification", Convert.FromBase64String("E263vZupVvgOKpuTnbTY5+hL5z3qSODZwa4paP1s3vY="));
            nsd.Add("SNS", Convert.FromBase64String("oXSi611lZKkhkV0I3sIWzLd3iQPIk310VuNQE8OWkMY="));
            nsd.Add("StickerPackage", Convert.FromBase64String("h6QhTR7+CG0BMhmm/MyCs2wy0wXKImqZmyoTN/+gw0o="));
            nsd.Add("User", Convert.FromBase64String("OV6QHLn6oQbp4fJIs1D+zPgViRgHTGi3CAL8IPG38P4="));

            NSArray na = new NSArray();
            na.Add("");

            NSDictionary ret = new NSDictionary();
            ret.Add("NSPersistenceFrameworkVersion", 1041);
            ret.Add("NSStoreModelVersionHashes", nsd);
            ret.Add("NSStoreModelVersionHashesDigest", "gywXs2544oO6Fp7xzBt6FW6YvnThbC7+DpFOKwhDSktWAjGQnKgOT4sBP4N2ujmeB29ABZS9Ra+cZDwpYQLcaQ==");
            ret.Add("NSStoreModelVersionHashesVersion", 3);
            ret.Add("NSStoreModelVersionIdentifiers", na);
            ret.Add("NSStoreType", "SQLite");
            ret.Add("_NSAutoVacuumLevel", 2);

            return ret.GetBytes(NSPropertyListFormat.Xml);
        }
    }
}
