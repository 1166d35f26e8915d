/*
 * Sets out what a device connection offers and the data types passed across it. A connection
 * exposes its AMDevice state and returns a backup task and a restore task. Both tasks are
 * AsyncTask subclasses, so the caller either starts them or runs them inside a parent task.
 * CustomContentTypes is a flags enum, so one value can name several apps, and BackupErrorCode
 * numbers the failures a task may report.
 */
using System;

namespace ZALRELIN.Device.IOS
{
    /// <summary>
    /// A connected iOS device. The library's caller hands it in.
    /// </summary>
    public interface IIOSDeviceConnection
    {
        AMDevice BaseDevice { get; }

        /// <summary>
        /// kind is a bare int; the interface gives it no meaning of its own.
        /// </summary>
        CustomBackupTask CustomBackup(int kind, MutableDirectoryInfo backupDir, SyncCompletedHandler completed, object userstate);

        Common.AsyncTask CustomRestore(string backupDir, string password, CustomContentTypes contentTypes, SyncCompletedHandler completed, object userstate);
    }

    /// <summary>
    /// A device backup limited to the content types added to its filter.
    /// </summary>
    public abstract class CustomBackupTask : Common.AsyncTask
    {
        protected CustomBackupTask(SyncCompletedHandler completed, object userstate)
            : base(completed, userstate)
        {
        }

        protected CustomContentTypes ContentFilter { get; private set; }

        public void AddContentFilter(CustomContentTypes contentTypes)
        {
            // The filter is OR-ed, so repeated calls add apps and none are ever removed; it starts
            // at 0, which names no app.
            ContentFilter |= contentTypes;
        }
    }

    public class AMDevice
    {
        public bool IsArrived { get; set; }
        public AMDeviceInfo Info { get; } = new AMDeviceInfo();
    }

    public class AMDeviceInfo
    {
        public string UDID { get; set; }
        public Version ProductVersion { get; set; }
        public bool FindMyiPhone { get; set; }
    }

    /// <summary>
    /// A folder on this machine.
    /// </summary>
    public class MutableDirectoryInfo
    {
        public MutableDirectoryInfo(string path)
        {
            FullName = path;
        }

        public string FullName { get; }
    }

    [Flags]
    public enum CustomContentTypes
    {
        WhatsApp = 1,
        WhatsAppBusiness = 2,
        WeChat = 4,
        Viber = 8,
        Line = 16,
        Kik = 32,
        /// <summary>
        /// These aliases share the values of WhatsApp and WhatsAppBusiness, so parsing either name
        /// gives the same flag.
        /// </summary>
        CCWhatsApp = WhatsApp,
        CCWABusiness = WhatsAppBusiness,
    }

    public enum BackupErrorCode
    {
        /// <summary>
        /// Numbering starts at 1, so error code 0 has no name here.
        /// </summary>
        DeviceDisconnect = 1,
        FindMyPhone,
        PhoneLowVersion,
        BackupPasswordRequired,
        BackupWrongPasswordRequired,
        LockingDevice,
        PasswordNotRightAfterReInput,
        BackupDiskSpaceEmpty,
        iPhoneDiskSpaceEmpty,
    }
}
