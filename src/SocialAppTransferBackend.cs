/*
 * Public entry point for moving social app data to an iOS device, plus the step plumbing shared by
 * the task that does the work. SocialAppDataTransfer holds the source and destination connections
 * and, on each request, creates and starts a SocialAppTransferManager, which derives from
 * SocialAppDataTransferTask. That base keeps the selected steps in TransferStepName and tracks
 * CurrentStep. It also turns step switches and child task progress into TransferStep and
 * StepProgress events.
 */
using System.Xml.Serialization;

using ZALRELIN.Device.IOS;
using ZALRELIN.Common;

namespace ZALRELIN.Device.AppTransfer
{
    public class SocialAppDataTransfer
    {
        IIOSDeviceConnection sourceDevice;
        IIOSDeviceConnection destDevice;
        public SocialAppDataTransfer(IIOSDeviceConnection sourceDevice, IIOSDeviceConnection destDevice)
        {
            this.sourceDevice = sourceDevice;
            this.destDevice = destDevice;
        }

        /// <summary>
        /// The manager is returned once Start has been called, so the caller keeps a handle on the
        /// running work and can follow its step and progress events through the interface.
        /// </summary>
        public ISocialAppDataTransferTask TransferSocialAppDataTask(string SrcBackup, string TmpDir, TransferKind SrcKind, CustomContentTypes AppKind, SyncCompletedHandler completed, object userstate)
        {
            SocialAppTransferManager transfermanager = new SocialAppTransferManager(sourceDevice, destDevice, SrcKind, SrcBackup, TmpDir, AppKind, completed, userstate);
            transfermanager.Start(default(ExpectTaskState));
            return transfermanager;
        }
    }

    internal abstract class SocialAppDataTransferTask : AsyncTask, ISocialAppDataTransferTask
    {
        #region ISocialAppDataTransferTask Members

        /// <summary>
        /// Bit flags that StartTransfer tests one by one. The default All selects every step, and
        /// CurrentStep starts at None until the first step is entered.
        /// </summary>
        private StepName stepName = StepName.All;
        public StepName CurrentStep = StepName.None;

        public event TransferStepHandle TransferStep;
        public event StepProgressHandle StepProgress;

        public SocialAppDataTransferTask(SyncCompletedHandler completed, object userstate)
            : base(completed, userstate)
        {

        }
        /// <summary>
        /// Handler attached to child tasks' ProgressChanged. The child's percentage is reported
        /// under whichever step is current when the event fires.
        /// </summary>
        protected void OnStepTaskProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            SetStepProgress(CurrentStep, e.ProgressPercentage);
        }
        protected void SetStepProgress(StepName step, double dprogress)
        {
            if (StepProgress != null)
            {
                StepProgress(step, dprogress);
            }
        }

        /// <summary>
        /// TransferStep is raised before CurrentStep is updated. Moving the assignment above the
        /// event would make both handler arguments the new step.
        /// </summary>
        protected void SetNextStep(StepName newStep)
        {
            if (TransferStep != null)
            {
                // Handlers receive the previous step and then the new one.
                TransferStep(this.CurrentStep, newStep);
            }
            CurrentStep = newStep;
        }

        public StepName TransferStepName
        {
            get
            {
                return stepName;
            }
            set
            {
                stepName = value;
            }
        }

        #endregion
    }
}
