/*
 * Runs whole transfers through SocialAppDataTransfer and SocialAppTransferManager onto a
 * FolderDevice whose restored files land under Root/phone by domain and relative path.
 * Root/android is the Android source and Root/tmp the working folder. Tests read Z_UUID from
 * Z_METADATA to identify delivered chat stores and compare media contents on the phone. They cover
 * iOS 9 and 14, Line accounts, prepared iOS folders, a retry after failure, the step order and
 * device states that refuse the data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SocialAppTransfer.Stubs;
using Xunit;
using ZALRELIN.Common.Data;
using ZALRELIN.Device.AppTransfer;
using ZALRELIN.Device.AppTransfer.AppData;
using ZALRELIN.Device.IOS;

namespace SocialAppTransfer.Tests
{
    /// <summary>
    /// Whole transfers through SocialAppDataTransfer onto the stand-in device.
    /// </summary>
    public class TransferTests : TempFolderTest
    {
        private const string WhatsAppGroup = "AppDomainGroup-group.net.whatsapp.WhatsApp.shared";
        private const string ChatStorage = "7c7fba66680ef796b916b067077cc246adacf01d";

        private string Android => Path.Combine(Root, "android");
        private string Tmp => Path.Combine(Root, "tmp");
        private string Phone => Path.Combine(Root, "phone");

        private FolderDevice NewDevice(int major)
        {
            // The UDID also names the working folder Tmp/UDID, which some tests inspect.
            return new FolderDevice(Phone, "UDID", new Version(major, 0));
        }

        /// <summary>
        /// By default this is a BackupToDevice transfer from the android folder. source replaces
        /// that folder for AndroidToDevice.
        /// </summary>
        private (bool ok, int code, string text) Transfer(FolderDevice device, CustomContentTypes app, TransferKind kind = TransferKind.BackupToDevice, string source = null)
        {
            return Run(done => new SocialAppDataTransfer(null, device).TransferSocialAppDataTask(source ?? Android, Tmp, kind, app, done, null));
        }

        /// <summary>
        /// With msgstore false only the media is written, which lets a test make the first transfer
        /// fail.
        /// </summary>
        private void AndroidBackup(bool msgstore = true)
        {
            if (msgstore)
            {
                Sql(Path.Combine(Android, "Databases", "msgstore.db"), "CREATE TABLE messages(_id INTEGER PRIMARY KEY, data)");
            }
            WriteFile("android/Media/WhatsApp Images/a.jpg", "picture");
        }

        /// <summary>
        /// Equal Z_UUID values show the same store file was kept rather than created again.
        /// </summary>
        private static string StoreUuid(string path)
        {
            using (var helper = new SqliteHelper(path))
            {
                return helper.ExecuteStringScalar("SELECT Z_UUID FROM Z_METADATA");
            }
        }

        private string OnPhone(string domain, string path)
        {
            return File.ReadAllText(Path.Combine(Phone, domain, path));
        }

        [Fact]
        public void WhatsAppReachesAnIos14Device()
        {
            AndroidBackup();

            Assert.True(Transfer(NewDevice(14), CustomContentTypes.WhatsApp).ok);

            Assert.NotEmpty(StoreUuid(Path.Combine(Phone, WhatsAppGroup, "ChatStorage.sqlite")));
            Assert.Equal("picture", OnPhone(WhatsAppGroup, "Media/WhatsApp Images/a.jpg"));
            // After success the working folder Tmp/UDID must be gone.
            Assert.False(Directory.Exists(Path.Combine(Tmp, "UDID")));
        }

        [Fact]
        public void ACallerListeningOnlyToStepProgressSeesEveryStep()
        {
            AndroidBackup();
            var steps = new List<StepName>();

            Run(done =>
            {
                var task = new SocialAppTransferManager(null, NewDevice(14), TransferKind.BackupToDevice, Android, Tmp, CustomContentTypes.WhatsApp, done, null);
                task.StepProgress += (step, progress) =>
                {
                    // A step is recorded only when it differs from the last one, so repeated
                    // progress for one step counts once. For example, Prepare, Prepare, Backup
                    // gives Prepare, Backup.
                    if (steps.Count == 0 || steps[steps.Count - 1] != step)
                    {
                        steps.Add(step);
                    }
                };
                task.Start(default);
            });

            Assert.Equal(new[] { StepName.Prepare, StepName.Backup, StepName.Transfer, StepName.CreateRestorePacket, StepName.Restore, StepName.DeleteCache }, steps);
        }

        [Fact]
        public void WhatsAppBusinessReachesAnIos9DeviceThroughManifestMbdb()
        {
            const string group = "AppDomainGroup-group.net.whatsapp.WhatsAppSMB.shared";
            AndroidBackup();

            Assert.True(Transfer(NewDevice(9), CustomContentTypes.WhatsAppBusiness).ok);

            Assert.NotEmpty(StoreUuid(Path.Combine(Phone, group, "ChatStorage.sqlite")));
            Assert.Equal("picture", OnPhone(group, "Media/WhatsApp Images/a.jpg"));
        }

        [Fact]
        public void LineReachesTheDeviceUnderItsAccount()
        {
            const string group = "AppDomainGroup-group.com.linecorp.line";
            // The type 33 row gives the account id u42 used in the private store path.
            Sql(Path.Combine(Android, "Databases", "naver_line.db"), "CREATE TABLE chat_history(chat_id, type); INSERT INTO chat_history VALUES ('u42', 33);");
            WriteFile("android/Media/chat/1.thumb", "small");
            WriteFile("android/Media/chat/1.jpg", "big");

            Assert.True(Transfer(NewDevice(14), CustomContentTypes.Line).ok);

            Assert.NotEmpty(StoreUuid(Path.Combine(Phone, group, "Library/Application Support/PrivateStore/P_u42/Messages/Line.sqlite")));
            Assert.Equal("small", OnPhone(group, "Media/chat/1.thumb"));
            Assert.Equal("big", OnPhone("AppDomain-jp.naver.line", "Media/chat/1.jpg"));

            // A Line database that cannot be created fails the conversion.
            string lineDb = Path.Combine(Tmp, "Databases", "ios_line.db");
            // Replacing ios_line.db with a directory makes the store impossible to create.
            // LineTransferTask, run directly, must then report failure.
            File.Delete(lineDb);
            Directory.CreateDirectory(lineDb);
            Assert.False(Run(done => new LineTransferTask(NewDevice(14), Android, Path.Combine(Tmp, "UDID"), done, null).Start(default)).ok);
        }

        [Fact]
        public void AndroidToDeviceRestoresAPreparedIosWorkingFolder()
        {
            // The prepared folder's parent holds Databases/ws_app.db, one level above the source.
            string prepared = Path.Combine(Root, "work", "prepared");
            WriteFile("work/prepared/7c/" + ChatStorage, "prepared chats");
            WriteFile("work/prepared/Media/a.jpg", "picture");
            WsApp(Path.Combine(Root, "work", "Databases", "ws_app.db"), "('Media/a.jpg', '/Media/a.jpg', 0)");

            Assert.True(Transfer(NewDevice(14), CustomContentTypes.WhatsApp, TransferKind.AndroidToDevice, prepared).ok);

            Assert.Equal("prepared chats", OnPhone(WhatsAppGroup, "ChatStorage.sqlite"));
            Assert.Equal("picture", OnPhone(WhatsAppGroup, "Media/a.jpg"));
            // Manifest.db is written into the prepared folder itself.
            Assert.True(File.Exists(Path.Combine(prepared, "Manifest.db")));

            // A packet that cannot be built is not restored from the Manifest.db left behind.
            File.Delete(Path.Combine(Root, "work", "Databases", "ws_app.db"));
            Assert.False(Transfer(NewDevice(14), CustomContentTypes.WhatsApp, TransferKind.AndroidToDevice, prepared).ok);
        }

        [Fact]
        public void ASecondTransferMergesIntoTheFolderAFailedOneLeft()
        {
            // With no msgstore.db the first transfer fails and nothing reaches the phone, but a
            // chat store is left in Tmp/UDID/7c.
            AndroidBackup(msgstore: false);
            Assert.False(Transfer(NewDevice(14), CustomContentTypes.WhatsApp).ok);
            Assert.False(Directory.Exists(Phone));
            string uuid = StoreUuid(Path.Combine(Tmp, "UDID", "7c", ChatStorage));

            AndroidBackup();
            Assert.True(Transfer(NewDevice(14), CustomContentTypes.WhatsApp).ok);

            // The same UUID shows the second run reused the store left by the failed one.
            Assert.Equal(uuid, StoreUuid(Path.Combine(Phone, WhatsAppGroup, "ChatStorage.sqlite")));
        }

        [Theory]
        [InlineData("FindMyiPhone", BackupErrorCode.FindMyPhone, "Dest device Find my iPhone is Open")]
        [InlineData("Detached", BackupErrorCode.DeviceDisconnect, "Dest device is dicconnection")]
        [InlineData("Locked", BackupErrorCode.LockingDevice, "Please unlock the phone screen")]
        public void ADeviceThatCannotTakeTheDataFailsWithItsCode(string state, BackupErrorCode code, string text)
        {
            AndroidBackup();
            FolderDevice device = NewDevice(14);
            // Each row sets only one of the three conditions.
            device.BaseDevice.Info.FindMyiPhone = state == "FindMyiPhone";
            device.BaseDevice.IsArrived = state != "Detached";
            device.Locked = state == "Locked";

            Assert.Equal((false, (int)code, text), Transfer(device, CustomContentTypes.WhatsApp));
            // A refused transfer must restore nothing.
            Assert.False(Directory.Exists(Phone));
        }
    }
}
