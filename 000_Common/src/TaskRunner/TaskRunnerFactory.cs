namespace OfficeIntegration.Common.TaskRunner
{
    /// <summary>
    /// Creates the runner that fits each kind of task description.
    /// </summary>
    public class TaskRunnerFactory
    {
        public RepeatActionTaskRunner Create(RepeatActionTaskInfo taskInfo)
        {
            return new RepeatActionTaskRunner(taskInfo);
        }

        public DelayedActionTaskRunner Create(DelayedActionTaskInfo taskInfo)
        {
            return new DelayedActionTaskRunner(taskInfo);
        }
    }
}
