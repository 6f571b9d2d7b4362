using System;
using System.Threading;
using JalvaRia.Net.NF20Extension.Tasks;

using Action = JalvaRia.Net.NF20Extension.Tasks.Action;

/// <summary>
/// Starts each unit of work on its own background thread and reports its end through the
/// AsyncAction it returns.
/// </summary>
internal class TaskStarter
{
    public AsyncAction StartNew(Action work, TaskCreationOptions options)
    {
        AsyncAction task = new AsyncAction(work);
        Thread thread = new Thread(delegate()
        {
            try
            {
                task.Execute();
            }
            catch (Exception ex)
            {
                task.Faulted = true;
                task.Failure = ex;
            }
            finally
            {
                task.Completed = true;
                ((ManualResetEvent)task.Done).Set();
            }
        });
        thread.IsBackground = true;
        thread.Start();
        return task;
    }
}
