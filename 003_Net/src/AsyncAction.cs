using System;
using System.Collections.Generic;
using System.Threading;

using Action = JalvaRia.Net.NF20Extension.Tasks.Action;

internal class AsyncAction {
    /// <summary>
    /// One starter instance shared by every task in the process.
    /// </summary>
    static readonly TaskStarter sharedStarter = new TaskStarter();
    Action work;

    /// <summary>
    /// Gets the shared task starter
    /// </summary>
    public static TaskStarter SharedStarter {
        get { return sharedStarter; }
    }

    Boolean isFinished;
    Boolean isFaulted;
    Exception ex;

    /// <summary>
    /// Manual-reset, so once signalled it stays set and every later Wait returns at once. Nothing
    /// in this class sets it; whatever runs the work must signal it.
    /// </summary>
    readonly WaitHandle waitHandle = new ManualResetEvent(false);

    /// <summary>
    /// Indicates wether the work is finished
    /// </summary>
    public Boolean Completed {
        get { return isFinished; }
        set { isFinished = value; }
    }

    /// <summary>
    /// Indicates wether the work has failed
    /// </summary>
    public Boolean Faulted {
        get { return isFaulted; }
        set { isFaulted = value; }
    }

    /// <summary>
    /// Gets and sets the exception if there was one
    /// </summary>
    public Exception Failure {
        get { return ex; }
        set { ex = value; }
    }

    /// <summary>
    /// Gets the handle that is signalled when the work is done
    /// </summary>
    public WaitHandle Done {
        get { return waitHandle; }
    }

    /// <summary>
    /// Constructs the Task with the work needed to be done
    /// </summary>
    /// <param name="work">Unit of work</param>
    public AsyncAction(Action work) {
        this.work = work;
    }

    /// <summary>
    /// Invokes the given work
    /// </summary>
    public void Execute() {
        // A null work item does nothing, and the handle is still left unsignalled.
        if (work != null) {
            work();
        }
    }

    /// <summary>
    /// Waits until the task has finished executing
    /// </summary>
    public void Wait() {
        Done.WaitOne();
    }

    /// <summary>
    /// Waits until all tasks of the list have finished executing
    /// </summary>
    /// <param name="tasks">Task List</param>
    public static void WaitAllOf(params AsyncAction[] tasks) {
        WaitHandle[] handles = new WaitHandle[tasks.Length];
        for (int i = 0; i < tasks.Length; i++) {
            handles[i] = tasks[i].Done;
        }
        // WaitHandle.WaitAll takes at most 64 handles, and on an STA thread it throws.
        WaitHandle.WaitAll(handles);
    }
    /// <summary>
    /// Waits until any task of the list has finished executing
    /// </summary>
    /// <param name="tasks">Task List</param>
    public static int WaitAnyOf(params AsyncAction[] tasks) {
        WaitHandle[] handles = new WaitHandle[tasks.Length];
        for (int i = 0; i < tasks.Length; i++) {
            handles[i] = tasks[i].Done;
        }
        // Returns the index of the first task whose handle is signalled, in the order the tasks
        // were passed.
        return WaitHandle.WaitAny(handles);
    }
}
