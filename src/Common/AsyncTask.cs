using System;
using System.ComponentModel;
using System.Threading;

namespace ZALRELIN
{
    /// <summary>
    /// Tells the caller how a task ended: whether it succeeded, its ErrorCode and ErrorText, and
    /// the userstate the task was built with.
    /// </summary>
    public delegate void SyncCompletedHandler(bool succeeded, int errorCode, string errorText, object userstate);
}

namespace ZALRELIN.Common
{
    /// <summary>
    /// The state a task is started in; the zero value means "run".
    /// </summary>
    public enum ExpectTaskState
    {
        Run = 0,
    }

    public enum TaskCompletedStatus
    {
        Succeeded,
        Canceled,
    }

    /// <summary>
    /// A step that starts (Status is null) or ends. A handler that sets Cancel stops the task that
    /// raised the step, and that task fails.
    /// </summary>
    public interface IAsyncTaskStepEventArgs
    {
        string Name { get; }
        object Value { get; }
        TaskCompletedStatus? Status { get; }
        bool Cancel { get; set; }
    }

    /// <summary>
    /// A unit of work that runs OnWork on a background thread, or on its parent's thread when the
    /// parent runs it through ExecuteTask, and reports progress and named steps.
    /// </summary>
    public abstract class AsyncTask
    {
        private class StepEventArgs : IAsyncTaskStepEventArgs
        {
            public string Name { get; set; }
            public object Value { get; set; }
            public TaskCompletedStatus? Status { get; set; }
            public bool Cancel { get; set; }
        }

        private readonly SyncCompletedHandler completed;
        private readonly object userstate;
        private double progress;

        public int ErrorCode { get; protected set; }
        public string ErrorText { get; protected set; }

        public event ProgressChangedEventHandler ProgressChanged;
        public event EventHandler<IAsyncTaskStepEventArgs> StepChanged;

        protected AsyncTask(SyncCompletedHandler completed, object userstate)
        {
            this.completed = completed;
            this.userstate = userstate;
        }

        protected abstract bool OnWork(object userstate);

        public void Start(ExpectTaskState state)
        {
            new Thread(() => Run()) { IsBackground = true }.Start();
        }

        private bool Run()
        {
            bool ok;
            try
            {
                ok = OnWork(userstate);
            }
            catch (Exception ex)
            {
                Loger.WriteLine(GetType().Name + " failed: ", ex);
                ok = false;
            }
            if (completed != null)
            {
                completed(ok, ErrorCode, ErrorText, userstate);
            }
            return ok;
        }

        private void SetProgress(double value)
        {
            progress = value;
            if (ProgressChanged != null)
            {
                ProgressChanged(this, new ProgressChangedEventArgs((int)Math.Round(Math.Min(progress, 1.0) * 100), userstate));
            }
        }

        /// <summary>
        /// Adds share (of 1.0) to this task's progress.
        /// </summary>
        protected void OnStepChanged(double share)
        {
            SetProgress(progress + share);
        }

        protected void OnStepChanging(string name, object value)
        {
            RaiseStep(name, value, null);
        }

        protected void OnStepChanged(string name, object value, TaskCompletedStatus status)
        {
            RaiseStep(name, value, status);
        }

        private void RaiseStep(string name, object value, TaskCompletedStatus? status)
        {
            var e = new StepEventArgs { Name = name, Value = value, Status = status };
            if (StepChanged != null)
            {
                StepChanged(this, e);
            }
            if (e.Cancel)
            {
                throw new OperationCanceledException("Step " + name + " was canceled");
            }
        }

        /// <summary>
        /// Runs the child on this thread, mapping its progress into share of this task's progress.
        /// A failing child hands its error up.
        /// </summary>
        protected bool ExecuteTask(AsyncTask task, double share = 1.0)
        {
            double start = progress;
            ProgressChangedEventHandler handler = (s, e) => SetProgress(start + share * e.ProgressPercentage / 100.0);
            task.ProgressChanged += handler;
            bool ok = task.Run();
            task.ProgressChanged -= handler;
            if (!ok && task.ErrorCode != 0)
            {
                ErrorCode = task.ErrorCode;
                ErrorText = task.ErrorText;
            }
            SetProgress(start + share);
            return ok;
        }

        protected bool ExecuteTask(AsyncTask task, string name, object value, double share)
        {
            OnStepChanging(name, value);
            bool ok = ExecuteTask(task, share);
            OnStepChanged(name, value, ok ? TaskCompletedStatus.Succeeded : TaskCompletedStatus.Canceled);
            return ok;
        }
    }
}
