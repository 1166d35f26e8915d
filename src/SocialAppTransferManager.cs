/*
 * Runs a social app transfer to the destination iOS device as a fixed sequence of steps, each
 * enabled by a bit in TransferStepName: prepare, backup, transfer, build the restore packet and
 * restore, then delete the working folder. Each step also needs the previous result to be true, so
 * the sequence stops at the first failure and that result is returned. Steps report weighted
 * progress to the base task. Child tasks forward their own progress through
 * OnStepTaskProgressChanged, so StepProgress follows the current step.
 */
using System;
using System.IO;
using System.Threading;
using System.Timers;
using System.Xml.Serialization;

using ZALRELIN.Common;
using ZALRELIN.Configuration;

using ZALRELIN.Device.AppTransfer.Transfer.Line;
using ZALRELIN.Device.AppTransfer.AppData;
using ZALRELIN.Device.AppTransfer.Transfer;
using ZALRELIN.Device.IOS;
using ZALRELIN.Device.IOS.iTunesBackup;

namespace ZALRELIN.Device.AppTransfer
{
    internal class SocialAppTransferManager : SocialAppDataTransferTask
    {
        private IIOSDeviceConnection Connection;
        private IIOSDeviceConnection SrcConnection;
        private string BackupDir;
        private string SrcBackup;
        private TransferKind Kind;
        private CustomContentTypes AppKind;

        /// <summary>
        /// BackupDir is TmpDir combined with the destination device's UDID, so each destination
        /// gets its own working folder. The backup step may later replace it with SrcBackup.
        /// </summary>
        public SocialAppTransferManager(IIOSDeviceConnection SrcConnection, IIOSDeviceConnection Connection, TransferKind Kind, string SrcBackup, string TmpDir, CustomContentTypes AppKind, SyncCompletedHandler completed, object userstate)
            : base(completed, userstate)
        {
            this.Connection = Connection;
            this.SrcConnection = SrcConnection;
            this.Kind = Kind;
            this.SrcBackup = SrcBackup;
            this.AppKind = AppKind;
            BackupDir = PathUtils.Combine(TmpDir, Connection.BaseDevice.Info.UDID);
        }

        protected override bool OnWork(object userstate)
        {
            return StartTransfer(TransferStepName);
        }

        /// <summary>
        /// fRemainder tracks the share of overall progress not yet handed out. With every step
        /// enabled and a non-Android kind it goes 1.0, 0.95, 0.55, 0.45, 0.35, and the restore task
        /// gets 0.35 - 0.1 = 0.25. For AndroidToDevice the transfer step takes 0.05, which leaves
        /// 0.4 and a restore weight of 0.3.
        /// </summary>
        private bool StartTransfer(StepName step)
        {
            bool ret = true;
            Double fRemainder = 1.0;
            Loger.WriteLine("Start Scoial app data transfer", LogLevel.Notify);
            // A step runs only when its bit is set in step and every earlier step succeeded.
            if ((step & StepName.Prepare) == StepName.Prepare && ret)
            {
                Loger.WriteLine("Start Prepare", LogLevel.Notify);
                SetNextStep(StepName.Prepare);
                ret = Prepare();
                SetStepProgress(CurrentStep, 100.0);
                base.OnStepChanged(0.05);
                fRemainder -= 0.05;
            }
            //备份
            if ((step & StepName.Backup) == StepName.Backup && ret)
            {
                Loger.WriteLine("Start Backup", LogLevel.Notify);
                SetNextStep(StepName.Backup);
                ret = true;
                // No device backup is made in this step: it waits one second and reports full
                // progress.
                Thread.Sleep(1000);
                SetStepProgress(CurrentStep, 100.0);
                base.OnStepChanged(0.4);
                fRemainder -= 0.4;
                // With no source device on an Android transfer, the caller's backup already holds
                // the data and becomes the working folder. DeleteBackup then leaves it alone,
                // because SrcBackup equals BackupDir.
                if ((null == SrcConnection) && (Kind == TransferKind.AndroidToDevice))
                {
                    BackupDir = SrcBackup;
                }
            }
            if ((step & StepName.Transfer) == StepName.Transfer && ret)
            {
                Loger.WriteLine("Start Transfer", LogLevel.Notify);
                SetNextStep(StepName.Transfer);
                // An Android source gets no per-app task here. The step is announced, waits one
                // second and is marked complete.
                if (Kind == TransferKind.AndroidToDevice)
                {
                    base.OnStepChanging(CurrentStep.ToString(), CurrentStep);
                    Thread.Sleep(1000);
                    SetStepProgress(CurrentStep, 100.0);
                    base.OnStepChanged(0.05);
                    fRemainder -= 0.05;
                }
                else
                {

                    AsyncTask task = null;
                    // The WhatsAppBusiness test stands apart from the if/else chain that follows,
                    // so a task from the chain replaces it whenever one of the chain's flags is
                    // also set. Within the chain, the first matching flag in the order WhatsApp,
                    // WeChat, Viber, Line, Kik wins.
                    if ((AppKind & CustomContentTypes.WhatsAppBusiness) == CustomContentTypes.WhatsAppBusiness)
                    {
                        task = new WhatsAppTransferTask(Connection, SrcBackup, BackupDir, null, null, CustomContentTypes.WhatsAppBusiness);
                    }
                    if ((AppKind & CustomContentTypes.WhatsApp) == CustomContentTypes.WhatsApp)
                    {
                        task = new WhatsAppTransferTask(Connection, SrcBackup, BackupDir, null, null, CustomContentTypes.WhatsApp);
                    }
                    else if ((AppKind & CustomContentTypes.WeChat) == CustomContentTypes.WeChat)
                    {
                        task = new WeChatTransferTask(Connection, SrcBackup, BackupDir, null, null);
                    }
                    else if ((AppKind & CustomContentTypes.Viber) == CustomContentTypes.Viber)
                    {
                        task = new ViberTransferTask(Connection, SrcBackup, BackupDir, null, null);
                    }
                    else if ((AppKind & CustomContentTypes.Line) == CustomContentTypes.Line)
                    {
                        task = new LineTransferTask(Connection, SrcBackup, BackupDir, null, null);
                    }
                    else if ((AppKind & CustomContentTypes.Kik) == CustomContentTypes.Kik)
                    {
                        task = new KikTransferTask(Connection, SrcBackup, BackupDir, null, null);
                    }
                    // With no matching flag there is no task, and ret stays true. Otherwise the
                    // task's result decides whether the restore and cleanup steps run, and its
                    // progress is reported under the Transfer step.
                    if (null != task)
                    {
                        task.ProgressChanged -= new System.ComponentModel.ProgressChangedEventHandler(this.OnStepTaskProgressChanged);
                        task.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.OnStepTaskProgressChanged);
                        ret = base.ExecuteTask(task, CurrentStep.ToString(), CurrentStep, 0.2);
                    }
                    fRemainder -= 0.1;
                }
            }

            if ((step & StepName.Restore) == StepName.Restore && ret)
            {
                Loger.WriteLine("Start create restore packet", LogLevel.Notify);
                // The Restore flag covers two steps: building the restore packet, then restoring
                // it to the device.
                SetNextStep(StepName.CreateRestorePacket);
                // The packet is built in the working folder from the source backup, with AppKind
                // choosing the app's domains and database.
                SocialMbdbBuildTask task = new SocialMbdbBuildTask(Connection.BaseDevice, SrcBackup, BackupDir, null, null, AppKind);
                task.ProgressChanged -= new System.ComponentModel.ProgressChangedEventHandler(this.OnStepTaskProgressChanged);
                task.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.OnStepTaskProgressChanged);
                ret = base.ExecuteTask(task, 0.1);
                fRemainder -= 0.1;

                // The restore only runs on a complete packet, so a failed build stays a failure.
                if (ret)
                {
                    Loger.WriteLine("Start Restore", LogLevel.Notify);
                    SetNextStep(StepName.Restore);
                    // The restore weight is computed from fRemainder, so it depends on which
                    // earlier steps actually ran.
                    SocialAppRestoreTask restoretask = new SocialAppRestoreTask(Connection, SrcBackup, BackupDir, AppKind, null, null);
                    restoretask.ProgressChanged -= new System.ComponentModel.ProgressChangedEventHandler(this.OnStepTaskProgressChanged);
                    restoretask.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.OnStepTaskProgressChanged);
                    ret = base.ExecuteTask(restoretask, CurrentStep.ToString(), CurrentStep, fRemainder - 0.1);
                }
            }
            //清除临时文件
            if ((step & StepName.DeleteCache) == StepName.DeleteCache && ret)
            {
                Loger.WriteLine("Start DeleteCache", LogLevel.Notify);
                SetNextStep(StepName.DeleteCache);
                ret = DeleteBackup();
                SetStepProgress(CurrentStep, 100.0);
                // Succeeded when the working folder was deleted (or is the caller's source),
                // Canceled when deleting it failed.
                base.OnStepChanged(CurrentStep.ToString(), CurrentStep, ret ? TaskCompletedStatus.Succeeded : TaskCompletedStatus.Canceled);
            }
            Loger.WriteLine("End", LogLevel.Notify);
            return ret;
        }

        /// <summary>
        /// 节点准备，检测目标设备连接
        /// </summary>
        private bool Prepare()
        {
            // Fails with DeviceDisconnect when there is no connection or the device has not
            // arrived, and with FindMyPhone when Find My iPhone is on. Both cases set ErrorCode
            // and ErrorText and stop the sequence.
            if ((null != Connection) && (Connection.BaseDevice.IsArrived))
            {
                if (Connection.BaseDevice.Info.FindMyiPhone)
                {
                    this.ErrorCode = (int)BackupErrorCode.FindMyPhone;
                    this.ErrorText = "Dest device Find my iPhone is Open";
                    return false;
                }
            }
            else
            {
                this.ErrorCode = (int)BackupErrorCode.DeviceDisconnect;
                this.ErrorText = "Dest device is dicconnection";
                return false;
            }
            return true;
        }

        /// <summary>
        /// 删除备份文件
        /// </summary>
        private bool DeleteBackup()
        {
            try
            {
                // The comparison ignores case. When BackupDir was switched to SrcBackup the folder
                // stays, and a folder that is already gone also counts as success. An exception is
                // logged and returns false, which marks DeleteCache as Canceled.
                if (!SrcBackup.Equals(BackupDir, StringComparison.InvariantCultureIgnoreCase) && Directory.Exists(BackupDir))
                {
                    Directory.Delete(BackupDir, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                Loger.WriteLine("DeleteBackup failed: ", ex);
            }
            return false;
        }
    }
}
