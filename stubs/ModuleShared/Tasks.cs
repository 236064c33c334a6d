// Stand-in for the AMP host's shared library (ModuleShared): running tasks and the task manager.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ModuleShared
{
    public enum TaskState
    {
        Running,
        Completed,
        Failed,
        Cancelled
    }

    public class RunningTask : ActionResult
    {
        private readonly TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private int ended;

        public Guid Id { get; } = Guid.NewGuid();
        public Guid ParentTaskId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Speed { get; set; }
        public int ProgressPercent { get; set; }
        public bool IsIndeterminate { get; set; }
        public bool FastDismiss { get; set; }
        public string UrlTitle { get; set; }
        public TaskState State { get; private set; }
        public override bool Status => State == TaskState.Completed;

        public event EventHandler Updated;

        public void End(TaskState state = TaskState.Completed, string reason = null)
        {
            if (Interlocked.Exchange(ref ended, 1) != 0)
                return;

            Reason = reason ?? Reason;
            if (state == TaskState.Completed)
                ProgressPercent = 100;

            State = state;
            PushUpdates();
            completion.TrySetResult(true);
        }

        public Task WaitForCompletionAsync() => completion.Task;

        public RunningTask Run(Action<RunningTask> action)
        {
            Task.Run(() =>
            {
                try
                {
                    action(this);
                    End();
                }
                catch (Exception ex)
                {
                    End(TaskState.Failed, ex.Message);
                }
            });
            return this;
        }

        public void PushUpdates() => Updated?.Invoke(this, EventArgs.Empty);

        public static RunningTask FailureReason(string reason, string url = null, string urlTitle = null)
        {
            var task = new RunningTask { Url = url, UrlTitle = urlTitle };
            task.End(TaskState.Failed, reason);
            return task;
        }
    }

    public class TaskManager
    {
        public RunningTask CreateTask(string name, string description, bool isHidden, bool isIndeterminate, bool isAppStateTask, object context, bool fastDismiss, bool isSilent)
        {
            return new RunningTask { Name = name, Description = description, IsIndeterminate = isIndeterminate, FastDismiss = fastDismiss };
        }
    }
}
