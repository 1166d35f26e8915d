using System;

namespace ZALRELIN.Device.AppTransfer
{
    public delegate void TransferStepHandle(StepName oldStep, StepName newStep);

    public delegate void StepProgressHandle(StepName step, double progress);

    /// <summary>
    /// A running transfer; TransferStepName selects the steps it runs.
    /// </summary>
    public interface ISocialAppDataTransferTask
    {
        event TransferStepHandle TransferStep;
        event StepProgressHandle StepProgress;
        StepName TransferStepName { get; set; }
    }

    [Flags]
    public enum StepName
    {
        None = 0,
        Prepare = 1,
        Backup = 2,
        Transfer = 4,
        CreateRestorePacket = 8,
        Restore = 16,
        DeleteCache = 32,
        All = Prepare | Backup | Transfer | Restore | DeleteCache,
    }

    public enum TransferKind
    {
        /// <summary>The source folder already is the iOS working folder.</summary>
        AndroidToDevice,
        /// <summary>The source folder is an Android backup, converted here.</summary>
        BackupToDevice,
    }
}
