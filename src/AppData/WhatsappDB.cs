/*
 * Builds an empty SQLite message database at a given path and releases its connection on disposal.
 * The constructor sets up a SqliteHelper for the path once, so every statement later issued by
 * CreateNewDB uses those connection settings. CreateNewDB writes nothing unless the file is
 * missing or empty; when it does build, it creates the folder and file, runs the schema scripts
 * from WhatsappSql, and inserts one Z_METADATA row whose plist comes from GetTableZMETADATAPlist.
 * Call Dispose after use so the helper is closed.
 */
namespace ZALRELIN.Device.AppTransfer.AppData
{
    using System;
    using System.IO;
    using ZALRELIN.Common;
    using ZALRELIN.Serialization;
    using System.Data.SQLite;
    using ZALRELIN.Common.Data;

    internal class WhatsappDB : IDisposable
    {
        private string dbPath;
        private SqliteHelper helper;

        public WhatsappDB(string dbPath)
        {
            this.dbPath = dbPath;
            // Dates are stored as Unix epoch values in UTC, the journal uses WAL mode, and the
            // flags ask the library to log exceptions thrown from callbacks and modules.
            this.helper = new SqliteHelper(this.dbPath, SQLiteDateFormats.UnixEpoch, DateTimeKind.Utc, SQLiteJournalModeEnum.Wal, SQLiteConnectionFlags.LogCallbackException | SQLiteConnectionFlags.LogModuleException);
        }

        public void Dispose()
        {
            if (this.helper != null)
            {
                this.helper.Close();
            }
        }

        /// <summary>
        /// Returns true both after building a new database and when a non-empty file already
        /// exists, in which case nothing is touched; returns false only when an exception was
        /// caught and logged.
        /// </summary>
        public bool CreateNewDB(int vermajor)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(this.dbPath);
                // A zero-length file counts as missing, so an empty placeholder is rebuilt rather
                // than kept.
                if (!fileInfo.Exists || fileInfo.Length == 0)
                {
                    string directoryName = Path.GetDirectoryName(this.dbPath);
                    if (!Directory.Exists(directoryName))
                    {
                        Directory.CreateDirectory(directoryName);
                    }
                    // The file is created before any statement runs, so the schema scripts below
                    // execute against a blank database.
                    SQLiteConnection.CreateFile(this.dbPath);
                    this.helper.ExecuteNonQuery(WhatsappSql.CreateMessageDBSqls);
                    this.helper.ExecuteNonQuery("PRAGMA schema_version = 80");
                    this.helper.ExecuteNonQuery(WhatsappSql.InitZ_PRIMARYKEYTable);
                    // Only newer layouts get the model cache table: vermajor 10 or more adds
                    // Z_MODELCACHE, while 9 leaves it out.
                    if (vermajor >= 10)
                    {
                        this.helper.ExecuteNonQuery("CREATE TABLE Z_MODELCACHE (Z_CONTENT BLOB)", null);
                    }
                    // The UUID uses the "d" format in upper case, giving 36 characters with
                    // hyphens, and a new one is made for each database built.
                    this.helper.ExecuteNonQuery("INSERT INTO Z_METADATA (Z_VERSION, Z_UUID, Z_PLIST) VALUES(1, @Z_UUID, @Z_PLIST);",
                        new SQLiteParameter("@Z_UUID", Guid.NewGuid().ToString("d").ToUpper()),
                        new SQLiteParameter("@Z_PLIST", this.GetTableZMETADATAPlist()));
                }
                return true;
            }
            catch (Exception ex)
            {
                Loger.WriteLine("Create new Whatsapp db failed: ", ex);
                return false;
            }
        }

        /// <summary>
        /// Serializes a fixed nested dictionary (per-entity hash bytes, a one-entry version
        /// identifier array and several flags and numbers) as a binary property list; no value
        /// depends on the path or on input, so every call builds the same content.
        /// </summary>
        private byte[] GetTableZMETADATAPlist()
        {
            NSDictionary versionHashes = new NSDictionary();
            versionHashes.Add("WABlackListItem", Convert.FromBase64String("tUA3p+9kSuWHiSPnaawz92JFG1ZbX1lYqXQ5LZKKJrI="));
            versionHashes.Add("WAChatProperties", Convert.FromBase64String("F4Z/TeC3UHNEjwQKYM7jaTKQUjuIIS1dGFGW9cRKyYg="));
            versionHashes.Add("WAChatPushConfig", Convert.FromBase64String("JsOqXCugh9yblQizJpgydq9NOq4tRR/+KkB7NzcnxdE="));
            versionHashes.Add("WAChatSession", Convert.FromBase64String("cIH0yhAdR0Dfnppo1uoKn4fOJFs+OlnxpgGe7hPEX1M="));
            versionHashes.Add("WAGroupInfo", Convert.FromBase64String("rR8insFrF+ZMe8OojOCPPev7xdUqTzRb7K4wXYfFEIA="));
            versionHashes.Add("WAGroupMember", Convert.FromBase64String("CW4183OS9qQQI5hK7r4Nf04YfTF0H4KGruSiI1MzCxo="));
            versionHashes.Add("WAGroupMembersChange", Convert.FromBase64String("d1Vvxbp9ZVNTSrDTv4Jj1NwSQEpxlldFu5JZZPknqqI="));
            versionHashes.Add("WAMediaItem", Convert.FromBase64String("5A9IQaGE0ilROaoxThmUjjmUzF3NRxpSQpm4Hm+/VTo="));
            versionHashes.Add("WAMessage", Convert.FromBase64String("m2CUa9KXTWD/Vq5Z5ZryQja+NOM6GqT3YyG8HlFRq4U="));
            versionHashes.Add("WAMessageDataItem", Convert.FromBase64String("egi1cp6MenetyRhAXkB9eJagoZZDqFnG+CJYItwG5c4="));
            versionHashes.Add("WAMessageInfo", Convert.FromBase64String("wp9GrwH/lqQ6AewpbnZAa+bqaZrRk6MIB2R06ezJ+GM="));
            versionHashes.Add("WAProfilePictureItem", Convert.FromBase64String("1hxXtAGIcw9H05Jk/hqNbr9DulKQfO62nZryrt9ENt0="));
            versionHashes.Add("WAProfilePushName", Convert.FromBase64String("a0yoL9zv2lEbusS9T6ty+DSQ1gNEl033Y4T2CmwJAt4="));
            versionHashes.Add("WAVCardMention", Convert.FromBase64String("+fHT1s28GefKfUQONYjLiZRrI1Bo0lM3JNA3ZS+ZhPg="));
            versionHashes.Add("WAZ1PaymentTransaction", Convert.FromBase64String("oquz/d0WrCIdfQ39lX8EeacTnIRuZo6/A21CeXmBZkQ="));
            NSArray versionIdentifiers = new NSArray();
            versionIdentifiers.Add("2.12.14");
            NSDictionary metadata = new NSDictionary();
            metadata.Add("BizChatSystemMessageAddedForTwoTiers", true);
            metadata.Add("GroupsRequested", 1545705150.334673);
            metadata.Add("ListsRequested", true);
            metadata.Add("MediaSectionID", true);
            metadata.Add("NSPersistenceFrameworkVersion", 866);
            metadata.Add("NSStoreModelVersionHashes", versionHashes);
            metadata.Add("NSStoreModelVersionHashesVersion", 3);
            metadata.Add("NSStoreModelVersionIdentifiers", versionIdentifiers);
            metadata.Add("NSStoreType", "SQLite");
            metadata.Add("VCardsMentionsIndex", new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            metadata.Add("_NSAutoVacuumLevel", 2);
            metadata.Add("s.docIDOffset", 4);
            metadata.Add("wa.futureproofVersion", 1);
            metadata.Add("wa.repairedIndexes", 1);
            return metadata.GetBytes(NSPropertyListFormat.Binary);
        }
    }
}
