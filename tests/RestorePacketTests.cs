/*
 * Builds restore packets with SocialMbdbBuildTask from an android folder, a ws_app.db media_info
 * table and a backup folder named after the device UDID, then reads back the manifest. Each test
 * seeds files with WriteFile and describes media rows as SQL VALUES tuples through WsApp. It runs
 * Build to completion and compares the manifest rows or records with exact, ordered expected
 * lists. iOS 14 is checked through Manifest.db and two-character subfolders, and iOS 9 through
 * Manifest.mbdb with files at the folder root. Line is checked through an account found in
 * naver_line.db or e2ee.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using ZALRELIN.Common.Data;
using ZALRELIN.Device.AppTransfer.Transfer;
using ZALRELIN.Device.IOS;
using ZALRELIN.Device.IOS.iTunesBackup;

namespace SocialAppTransfer.Tests
{
    /// <summary>
    /// The restore packet that SocialMbdbBuildTask builds from a converted ws_app.db.
    /// </summary>
    public class RestorePacketTests : TempFolderTest
    {
        private const string WhatsAppGroup = "AppDomainGroup-group.net.whatsapp.WhatsApp.shared";
        private const string LineGroup = "AppDomainGroup-group.com.linecorp.line";

        private string Android => Path.Combine(Root, "android");
        private string BackupDir => Path.Combine(Root, "UDID");

        /// <summary>
        /// Writes into Root/Databases/ws_app.db. Each tuple is (p_path, i_path, modify_flag).
        /// </summary>
        private void WsApp(string rows)
        {
            WsApp(Path.Combine(Root, "Databases", "ws_app.db"), rows);
        }

        /// <summary>
        /// Run blocks until the completion callback fires, and only its ok flag is kept. The major
        /// version passed to Device is what the tests vary to get either manifest form.
        /// </summary>
        private bool Build(int major, CustomContentTypes app)
        {
            return Run(done => new SocialMbdbBuildTask(Device(major), Android, BackupDir, done, null, app).Start(default)).ok;
        }

        /// <summary>
        /// Rows are sorted by path, then by domain, using ordinal comparison, so database row order
        /// does not matter. For example, "Library" in AppDomain-jp.naver.line sorts before
        /// "Library" in AppDomainGroup-... because '-' is below 'G'.
        /// </summary>
        private List<(string domain, string path, long flags)> ManifestRows()
        {
            var rows = new List<(string, string, long)>();
            using (var helper = new SqliteHelper(Path.Combine(BackupDir, "Manifest.db")))
            {
                foreach (var row in helper.ExecuteDataList<FileRow>("SELECT domain, relativePath, flags FROM Files"))
                {
                    rows.Add((row.domain, row.relativePath, row.flags));
                }
            }
            return rows.OrderBy(r => r.Item2, StringComparer.Ordinal).ThenBy(r => r.Item1, StringComparer.Ordinal).ToList();
        }

        private class FileRow
        {
            public string domain;
            public string relativePath;
            public long flags;
        }

        [Fact]
        public void WhatsAppOnIos10AndLaterGetsManifestDbAndTwoCharacterFolders()
        {
            // A file placed ahead of the build in the backup folder's 7c subfolder. The expected
            // manifest lists ChatStorage.sqlite with flag 1, the flag every file row carries,
            // while folders carry 2.
            WriteFile("UDID/7c/7c7fba66680ef796b916b067077cc246adacf01d", "chats");
            WriteFile("android/Media/a.jpg", "picture");
            WriteFile("Converted/b.jpg", "made here");
            // The rows are edge cases: a plain Android file, a flag-3 file whose source lies under
            // Root rather than android, a target ending in '/', a target with an empty segment, a
            // missing source, and null source or target. Only the first two are expected in the
            // manifest.
            WsApp("('Media/a.jpg', '/Media/Images/a.jpg', 0), ('Converted/b.jpg', '/Media/b.jpg', 3), ('Media/a.jpg', '/Media/dir/', 0), " +
                  "('Media/a.jpg', '/Media//c.jpg', 0), ('Media/missing.jpg', '/Media/m.jpg', 0), (NULL, '/Media/n.jpg', 0), ('Media/a.jpg', NULL, 0)");

            Assert.True(Build(14, CustomContentTypes.WhatsApp));

            // The leading '/' of i_path is dropped, and each parent folder gets its own row with
            // flag 2. Media/Images exists only because of the first row.
            Assert.Equal(new (string, string, long)[]
            {
                (WhatsAppGroup, "ChatStorage.sqlite", 1), (WhatsAppGroup, "Media", 2), (WhatsAppGroup, "Media/Images", 2),
                (WhatsAppGroup, "Media/Images/a.jpg", 1), (WhatsAppGroup, "Media/b.jpg", 1),
            }, ManifestRows());
            // Copied content is stored under its backup file id, inside a folder named by the id's
            // first two characters.
            string id = BackupService.GetBackupFileId(WhatsAppGroup, "Media/Images/a.jpg");
            Assert.Equal("picture", File.ReadAllText(Path.Combine(BackupDir, id.Substring(0, 2), id)));
            id = BackupService.GetBackupFileId(WhatsAppGroup, "Media/b.jpg");
            Assert.Equal("made here", File.ReadAllText(Path.Combine(BackupDir, id.Substring(0, 2), id)));
        }

        [Fact]
        public void WhatsAppBusinessOnIos9GetsManifestMbdbKeepingEarlierRecords()
        {
            const string group = "AppDomainGroup-group.net.whatsapp.WhatsAppSMB.shared";
            WriteFile("UDID/724bd3b98b18518b455a87c1f3ac3a0d189c4466", "chats");
            WriteFile("android/Media/a.jpg", "picture");
            // An existing Manifest.mbdb with a HomeDomain record that must survive beside the new
            // records.
            MBFileRecord.WriteMbdb(Path.Combine(BackupDir, "Manifest.mbdb"), new[] { new MBFileRecord("HomeDomain", "Library/old.plist") { Size = 3 } });
            WsApp("('Media/a.jpg', '/Media/a.jpg', 0)");

            Assert.True(Build(9, CustomContentTypes.WhatsAppBusiness));

            var records = MBFileRecord.ReadMbdb(Path.Combine(BackupDir, "Manifest.mbdb")).OrderBy(r => r.RelativePath, StringComparer.Ordinal).ToList();
            Assert.Equal(new[] { "ChatStorage.sqlite", "Library/old.plist", "Media", "Media/a.jpg" }, records.Select(r => r.RelativePath));
            Assert.Equal(new[] { group, "HomeDomain", group, group }, records.Select(r => r.Domain));
            Assert.Equal(new[] { false, false, true, false }, records.Select(r => r.IsDirectory));
            // Sizes follow content lengths: "chats" is 5 and "picture" is 7, the kept record stays
            // at 3, and the Media directory has 0.
            Assert.Equal(new long[] { 5, 3, 0, 7 }, records.Select(r => r.Size));
            string id = BackupService.GetBackupFileId(group, "Media/a.jpg");
            // For iOS 9 the file sits directly in the backup folder, with no two-character
            // subfolder.
            Assert.Equal("picture", File.ReadAllText(Path.Combine(BackupDir, id)));
        }

        [Theory]
        [InlineData("naver_line.db")]
        [InlineData("e2ee")]
        [InlineData(null)]
        public void LineTakesItsAccountAndSplitsThumbnailsFromOtherMedia(string accountDb)
        {
            const string appDomain = "AppDomain-jp.naver.line";
            // There are three account setups. In the first, chat_history holds a type 33 row for
            // u42. In the second, chat_history is empty and an e2ee keystore has u42 as the only
            // row with a private key. In the third there is no account database, and the build
            // must fail.
            if (accountDb == "naver_line.db")
            {
                Sql(Path.Combine(Root, "Databases", accountDb), "CREATE TABLE chat_history(chat_id, type); INSERT INTO chat_history VALUES ('other', 1), ('u42', 33);");
            }
            else if (accountDb == "e2ee")
            {
                Sql(Path.Combine(Root, "Databases", "naver_line.db"), "CREATE TABLE chat_history(chat_id, type);");
                Sql(Path.Combine(Root, "Databases", accountDb), "CREATE TABLE keystore(mid, pubkey, prikey); INSERT INTO keystore VALUES ('none', 'k', NULL), ('u42', 'k', 'p');");
            }
            WriteFile("Databases/ios_line.db", "line chats");
            WriteFile("android/Media/a.thumb", "small");
            WriteFile("android/Media/a.jpg", "big");
            WsApp("('Media/a.thumb', '/Library/Thumbs/a.thumb', 0), ('Media/a.jpg', '/Library/Images/a.jpg', 0)");

            bool ok = Build(14, CustomContentTypes.Line);

            // Only the null case may fail. The manifest is not checked for it.
            Assert.Equal(accountDb != null, ok);
            if (!ok)
            {
                return;
            }
            // Both account setups give u42, which names the P_u42 folder.
            const string lineDb = "Library/Application Support/PrivateStore/P_u42/Messages/Line.sqlite";
            // The thumbnail goes to the group domain and the image to the app domain. Parent
            // folders are listed per domain, so Library appears under both.
            Assert.Equal(new (string, string, long)[]
            {
                (appDomain, "Library", 2), (LineGroup, "Library", 2), (LineGroup, "Library/Application Support", 2),
                (LineGroup, "Library/Application Support/PrivateStore", 2), (LineGroup, "Library/Application Support/PrivateStore/P_u42", 2),
                (LineGroup, "Library/Application Support/PrivateStore/P_u42/Messages", 2), (LineGroup, lineDb, 1),
                (appDomain, "Library/Images", 2), (appDomain, "Library/Images/a.jpg", 1),
                (LineGroup, "Library/Thumbs", 2), (LineGroup, "Library/Thumbs/a.thumb", 1),
            }, ManifestRows());
            // The contents of Databases/ios_line.db must land at the account-specific path.
            string id = BackupService.GetBackupFileId(LineGroup, lineDb);
            Assert.Equal("line chats", File.ReadAllText(Path.Combine(BackupDir, id.Substring(0, 2), id)));
        }
    }
}
