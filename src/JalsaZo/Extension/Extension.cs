/*
 * Logging helpers and queue-driven worker types. Each logging extension here ends in a call to
 * Logger.Log with a LogFields tuple, while the static LoggerHandle set by IniLoggerExtension
 * serves only AddEasyLog and IsEnable, so it must exist before those do anything. The three queue
 * classes wrap a BlockingCollection and start one dedicated background thread per parallel worker:
 * callers add items, workers drain them through the supplied delegate, and Dispose stops intake
 * while queued items still run. InOutTrace times a using block and reports on it when a timeout
 * fires.
 */
using Microsoft.Extensions.Logging;
using NX_LiteShareLibrary.Extension;
using NX_ShareInterface;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using IMessageSystemLog = NX_ShareInterface.IEventLog;
using LogFields = (string, string, string, string, string, string, string, (string, string, double, string, string, string, string, (string, string, string, string)));

namespace JalsaZo.Extension;

public static class PropertyExtension
{
    /// <summary>
    /// Reads the same LoggerHandle static as Extension.LocalIPAddress, so the two always agree.
    /// </summary>
    public static string LocalIPAddress => LoggerHandle.LocalIPAddress;
}



public static class Extension
{
    /// <summary>
    /// Stays null until IniLoggerExtension runs; the Log methods below call the static Logger
    /// directly and do not depend on it.
    /// </summary>
    static LoggerHandle LoggerInstance;
    public static string LocalIPAddress => LoggerHandle.LocalIPAddress;
    public static void IniLoggerExtension(IObberaLogger obberaLogger, IMessageSystemLog systemLog)
    {
        // Only the first call creates the handle; later calls, even with different loggers, are
        // ignored.
        if (LoggerInstance is null)
            LoggerInstance = new LoggerHandle(obberaLogger, systemLog);
    }

    public static void AddEasyLog(Action<DateTime, LogLevel, string, string, string> easyLog)
    {
        // Before initialization the subscription is silently dropped, so call IniLoggerExtension
        // first. Each call adds another handler, so registering the same delegate twice delivers
        // every entry twice.
        if (LoggerInstance is not null)
            LoggerInstance.EasyLog += (dateTime, level, functionName, ip, message) => easyLog?.Invoke(dateTime, level, functionName, ip, message);
    }
    /// <summary>
    /// Reports false for every level until IniLoggerExtension has run.
    /// </summary>
    public static bool IsEnable(this LogLevel logLevel) => LoggerInstance?.IsEnable(logLevel) ?? false;





    /// <summary>
    /// The group text goes into the first slot of the nested tuple, the position LogAll uses for
    /// identity; every other field is an empty string with zero duration, and caller defaults to
    /// the calling member's name.
    /// </summary>
    public static void LogGroup(this LogLevel level, string group, string message, [CallerMemberName] string caller = "")
    {
        Logger.Log<IObberaLogModule, LogFields>(level, message, ("", "", "", "", "", "", "",
                                (group, "", 0d, "", "", "", "",
                                ("", "", "", ""))), caller);
    }

    /// <summary>
    /// Plain message with an empty group. Because three arguments fill all of this overload's
    /// parameters, a call written level.Log(text, value) binds here and records value as the caller
    /// name, not as an identity.
    /// </summary>
    public static void Log(this LogLevel level, string message, [CallerMemberName] string caller = "")
    {
        level.LogGroup("", message, caller);
    }

    /// <summary>
    /// Same as the overload above with the receiver swapped, so text can be logged as
    /// "text".Log(LogLevel.Warning).
    /// </summary>
    public static void Log(this string message, LogLevel level, [CallerMemberName] string caller = "")
    {
        Log(level, message, caller);
    }

    /// <summary>
    /// A positional three-argument call resolves to Log(level, message, caller) instead, so
    /// reaching this overload needs an explicit caller or a named identify argument. It stamps the
    /// current local time and puts identify in the identity field.
    /// </summary>
    public static void Log(this LogLevel level, string message, string identify, [CallerMemberName] string caller = "")
    {
        level.LogAllWithNow(identity: identify, message: message, function: caller);
    }

    /// <summary>
    /// Uses the supplied timestamp instead of the current time; every structured field, the group
    /// slot included, is empty.
    /// </summary>
    public static void Log(this LogLevel level, DateTime dateTime, string message, [CallerMemberName] string caller = "")
    {
        Logger.Log<IObberaLogModule, LogFields>(level, message, dateTime, ("", "", "", "", "", "", "",
                        ("", "", 0d, "", "", "", "",
                        ("", "", "", ""))), caller);
    }


    /// <summary>
    /// Same effect as Log(level, message, identify), but its distinct name lets three positional
    /// arguments reach the identity form.
    /// </summary>
    public static void IdentityLog(this LogLevel level, string message, string identify, [CallerMemberName] string caller = "")
    {
        level.LogAllWithNow(identity: identify, message: message, function: caller);
    }

    /// <summary>
    /// Stamps DateTime.Now, local time rather than UTC, and forwards every field to LogAll; callers
    /// set only what they need by name, e.g. LogLevel.Warning.LogAllWithNow(message: "x", account:
    /// "a").
    /// </summary>
    public static void LogAllWithNow(this LogLevel logLevel
                            , string? userIP = null, string? requestIP = null, string? message = null, string? messageOut = null
                            , string? channel = null, string? msgInTime = null, string? msgOutTime = null, string? serverIP = null
                            , string? identity = null, string? account = null, double duration = 0, string? function = null
                            , string? connectionID = null, string? screen = null, string? statistics = null, string? customData = null
                            , string? token = null, string? trackNo = null, string? performRecord = null, string? systemID = null)
    {
        logLevel.LogAll(DateTime.Now, userIP, requestIP, message, messageOut
                            , channel, msgInTime, msgOutTime, serverIP
                            , identity, account, duration, function
                            , connectionID, screen, statistics, customData
                            , token, trackNo, performRecord, systemID);
    }

    /// <summary>
    /// Builds the full LogFields tuple from the parameters. Message, dateTime and function travel
    /// as separate arguments outside the tuple, so function lands in the caller slot that
    /// CallerMemberName fills elsewhere. Null arguments are passed on as null, whereas LogGroup
    /// supplies empty strings.
    /// </summary>
    public static void LogAll(this LogLevel logLevel, DateTime dateTime
                            , string? userIP = null, string? requestIP = null, string? message = null, string? messageOut = null
                            , string? channel = null, string? msgInTime = null, string? msgOutTime = null, string? serverIP = null
                            , string? identity = null, string? account = null, double duration = 0, string? function = null
                            , string? connectionID = null, string? screen = null, string? statistics = null, string? customData = null
                            , string? token = null, string? trackNo = null, string? performRecord = null, string? systemID = null)
    {
        Logger.Log<IObberaLogModule, LogFields>(logLevel, message, dateTime, (userIP, requestIP, messageOut
                            , channel, msgInTime, msgOutTime, serverIP
                            , (identity, account, duration, connectionID
                            , screen, statistics, customData, (token
                            , trackNo, performRecord, systemID))), function);
    }



    /// <summary>
    /// Joins the sequence from LogEx.FullExceptionMsg one entry per line and logs it at Error under
    /// the group; here the helper's first argument is Environment.NewLine, where the next overload
    /// passes the caller's message.
    /// </summary>
    public static void LogGroupException(this Exception e, string group, [CallerMemberName] string caller = "")
    {
        LogGroup(LogLevel.Error, group, String.Join(Environment.NewLine, LogEx.FullExceptionMsg(Environment.NewLine, e)), caller);
    }

    public static void LogGroupException(this Exception e, string group, string message, [CallerMemberName] string caller = "")
    {
        LogGroup(LogLevel.Error, group, String.Join(Environment.NewLine, LogEx.FullExceptionMsg(message, e)), caller);
    }

    /// <summary>
    /// Produces a single line holding only message, e.Message and e.StackTrace, so inner exceptions
    /// do not appear; the attribute steers callers to LogGroupException.
    /// </summary>
    [Obsolete("LogGroupExceptionMoreMsg -> LogGroupException")]
    public static void LogGroupExceptionMoreMsg(this Exception e, string group, string message, [CallerMemberName] string caller = "")
    {
        LogGroup(LogLevel.Error, group, $"Information : [{message}] Message : [{e.Message}] StackTrace : [{e.StackTrace}]", caller);
    }
}


/// <summary>
/// Queue whose items each get a Task: an item is wrapped in a BlockingCollectionCompletionHandle, a
/// worker runs the delegate on it, then completes the handle's task with true or with the
/// delegate's exception, so an awaiting caller sees the failure.
/// </summary>
public class EasyBlockingCollectionWithWaitTask<T> : IDisposable
{
    private bool disposedValue;

    /// <summary>
    /// Applied to each worker thread when set; null keeps the runtime default.
    /// </summary>
    private readonly ThreadPriority? ThreadPriority;

    public int Count => BlockingCollection.Count;
    public int BoundedCapacity => BlockingCollection.BoundedCapacity;
    public bool IsAddingCompleted => BlockingCollection.IsAddingCompleted;
    public bool IsCompleted => BlockingCollection.IsCompleted;
    /// <summary>
    /// This initializer's collection is replaced, because every constructor chains to the main one,
    /// which assigns the field again.
    /// </summary>
    protected BlockingCollection<BlockingCollectionCompletionHandle<T>> BlockingCollection = new BlockingCollection<BlockingCollectionCompletionHandle<T>>();
    /// <summary>
    /// Rejects parallelNum below 1, then starts parallelNum workers numbered 0 to parallelNum - 1.
    /// A supplied collection decides the take order, e.g. a ConcurrentStack gives last in, first
    /// out; without one BlockingCollection uses a ConcurrentQueue, first in, first out. No bound is
    /// set either way, so Add does not wait for room.
    /// </summary>
    public EasyBlockingCollectionWithWaitTask(Func<T, int, Task> action, string name = "", int parallelNum = 1, IProducerConsumerCollection<BlockingCollectionCompletionHandle<T>> collection = null, ThreadPriority? threadPriority = null)
    {
        if (parallelNum < 1)
        {
            throw new ArgumentOutOfRangeException($"Are You Kidding Me? {nameof(parallelNum)} [{parallelNum}]");
        }

        if (collection != null)
        {
            BlockingCollection = new BlockingCollection<BlockingCollectionCompletionHandle<T>>(collection);
        }
        else
        {
            BlockingCollection = new BlockingCollection<BlockingCollectionCompletionHandle<T>>();
        }
        ThreadPriority = threadPriority;


        for (var i = 0; i < parallelNum; i++)
        {
            // Copies the loop variable because a for loop's variable is shared by every iteration
            // and the lambda runs later; without the copy, with parallelNum 3 the workers could
            // all receive index 3.
            var passInIndex = i;
            // Task.Run only hosts the call to Run, which returns at once after starting a
            // dedicated thread.
            Task.Run(() =>
            {         
                return Run(action, passInIndex, name);
            });
        }
    }
    /// <summary>
    /// These constructors adapt each delegate shape to Func&lt;T, int, Task&gt;; the Action forms
    /// run to completion on the worker and then report a completed task.
    /// </summary>
    public EasyBlockingCollectionWithWaitTask(Func<T, Task> action, string name = "", int parallelNum = 1, IProducerConsumerCollection<BlockingCollectionCompletionHandle<T>> collection = null, ThreadPriority? threadPriority = null) :
        this((item, index) => action.Invoke(item), name, parallelNum, collection, threadPriority) { }

    public EasyBlockingCollectionWithWaitTask(Action<T> action, string name = "", int parallelNum = 1, IProducerConsumerCollection<BlockingCollectionCompletionHandle<T>> collection = null, ThreadPriority? threadPriority = null) :
        this((item, index) => { action.Invoke(item); }, name, parallelNum, collection, threadPriority) { }

    public EasyBlockingCollectionWithWaitTask(Action<T, int> action, string name = "", int parallelNum = 1, IProducerConsumerCollection<BlockingCollectionCompletionHandle<T>> collection = null, ThreadPriority? threadPriority = null) :
        this((item, index) => { action.Invoke(item, index); return Task.CompletedTask; }, name, parallelNum, collection, threadPriority) { }

    /// <summary>
    /// Only completes adding: items already queued still run and their tasks still complete, and
    /// workers exit once the queue is empty. A later Add throws InvalidOperationException from
    /// BlockingCollection.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                BlockingCollection.CompleteAdding();
            }
            disposedValue = true;
        }
    }


    public void Dispose()
    {
        // 請勿變更此程式碼。請將清除程式碼放入 'Dispose(bool disposing)' 方法中
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Enqueues and drops the task; a failing item is still logged by the worker, but its exception
    /// reaches no caller.
    /// </summary>
    public void Add(T item)
    {
        AddAndWait(item);
    }
    /// <summary>
    /// The returned task completes only after a worker has run this item's delegate.
    /// </summary>
    public Task AddAndWait(T item)
    {
        var task = new BlockingCollectionCompletionHandle<T>() { Item = item };
        BlockingCollection.Add(task);
        return task.TaskCompletionSource.Task;
    }

    /// <summary>
    /// Starts one background worker thread and returns a completed task at once, so the constructor
    /// does not wait for workers. The async lambda given as ThreadStart is async void: the
    /// dedicated thread runs it only until the first await that does not finish synchronously,
    /// after which the loop continues on thread-pool threads, where the priority set below no
    /// longer applies.
    /// </summary>
    protected Task Run(Func<T, int, Task> action, int n, string name)
    {
        var thread = new Thread(new ThreadStart(
                async () =>
                {
                    try
                    {
                        // Blocks while the queue is empty and ends only after CompleteAdding has
                        // been called and every item has been taken.
                        foreach (var taskinfo in BlockingCollection.GetConsumingEnumerable())
                        {
                            T item = taskinfo.Item;
                            try
                            {
                                // Records which worker took the item before its delegate runs.
                                taskinfo.ProcessID = n;
                                await action.Invoke(item, n);
                                // Each handle is completed once, with true on success or with the
                                // exception on failure.
                                taskinfo.TaskCompletionSource.SetResult(true);
                            }
                            catch (Exception e)
                            {
                                e.LogException(name + " Execute Error!");
                                taskinfo.TaskCompletionSource.SetException(e);
                            }
                        }

                        // Each worker that leaves the loop disposes the shared collection; once it
                        // is disposed, another worker still enumerating may get
                        // ObjectDisposedException, which the catch below silences so that worker
                        // exits quietly.
                        BlockingCollection.SafeDispose();
                    }
                    catch (ObjectDisposedException) { }
                    catch (Exception e)
                    {
                        // Any other exception ends only this worker after logging; the other
                        // workers run on their own threads.
                        e.LogException(name ?? "");
                    }
                }
            ));    
        if (ThreadPriority.HasValue)
            thread.Priority = ThreadPriority.Value;
        // Background threads do not keep the process alive, so queued items may never run if the
        // process exits first.
        thread.IsBackground = true;
        thread.Start();
        return Task.CompletedTask;
    }
}

/// <summary>
/// Pairs a queued item with the task its producer awaits; ProcessID stays null until a worker takes
/// the item.
/// </summary>
public class BlockingCollectionCompletionHandle<T>
{
    public T Item;
    public int? ProcessID { get; internal set; }
    /// <summary>
    /// RunContinuationsAsynchronously keeps code awaiting this task off the worker thread, so the
    /// worker moves to its next item without running that code.
    /// </summary>
    public TaskCompletionSource<bool> TaskCompletionSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
}
/// <summary>
/// Same pairing, but the task carries a result of type R.
/// </summary>
public class BlockingCollectionCompletionHandle<T, R>
{
    public T Item;
    public int? ProcessID { get; internal set; }
    public TaskCompletionSource<R> TaskCompletionSource = new TaskCompletionSource<R>(TaskCreationOptions.RunContinuationsAsynchronously);
}
/// <summary>
/// Result-returning form of the queue above: AddAndWait gives a Task&lt;R&gt; completed with the
/// delegate's return value or its exception. This class has no fire-and-forget Add.
/// </summary>
public class EasyBlockingCollectionWithWaitTask<T, R> : IDisposable
{
    private bool disposedValue;

    private readonly ThreadPriority? ThreadPriority;

    public int Count => BlockingCollection.Count;
    public int BoundedCapacity => BlockingCollection.BoundedCapacity;
    public bool IsAddingCompleted => BlockingCollection.IsAddingCompleted;
    public bool IsCompleted => BlockingCollection.IsCompleted;
    protected BlockingCollection<BlockingCollectionCompletionHandle<T, R>> BlockingCollection = new BlockingCollection<BlockingCollectionCompletionHandle<T, R>>();
    public EasyBlockingCollectionWithWaitTask(Func<T, int, Task<R>> action, string name = "", int parallelNum = 1, IProducerConsumerCollection<BlockingCollectionCompletionHandle<T, R>> collection = null, ThreadPriority? threadPriority = null)
    {
        if (parallelNum < 1)
        {
            throw new ArgumentOutOfRangeException($"Are You Kidding Me? {nameof(parallelNum)} [{parallelNum}]");
        }

        if (collection != null)
        {
            BlockingCollection = new BlockingCollection<BlockingCollectionCompletionHandle<T, R>>(collection);
        }
        else
        {
            BlockingCollection = new BlockingCollection<BlockingCollectionCompletionHandle<T, R>>();
        }
        ThreadPriority = threadPriority;


        for (var i = 0; i < parallelNum; i++)
        {
            var passInIndex = i;
            Task.Run(() =>
            {
                return Run(action, passInIndex, name);
            });
        }
    }
    public EasyBlockingCollectionWithWaitTask(Func<T, Task<R>> action, string name = "", int parallelNum = 1, IProducerConsumerCollection<BlockingCollectionCompletionHandle<T, R>> collection = null, ThreadPriority? threadPriority = null) :
        this((item, index) => action.Invoke(item), name, parallelNum, collection, threadPriority) { }

    /// <summary>
    /// Wraps a synchronous function with Task.FromResult, so the function runs to completion on the
    /// worker before the result is set.
    /// </summary>
    public EasyBlockingCollectionWithWaitTask(Func<T, R> action, string name = "", int parallelNum = 1, IProducerConsumerCollection<BlockingCollectionCompletionHandle<T, R>> collection = null, ThreadPriority? threadPriority = null) :
        this((item, index) => Task.FromResult(action.Invoke(item)), name, parallelNum, collection, threadPriority) { }

    public EasyBlockingCollectionWithWaitTask(Func<T, int, R> action, string name = "", int parallelNum = 1, IProducerConsumerCollection<BlockingCollectionCompletionHandle<T, R>> collection = null, ThreadPriority? threadPriority = null) :
        this((item, index) => Task.FromResult(action.Invoke(item, index)), name, parallelNum, collection, threadPriority) { }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                BlockingCollection.CompleteAdding();
            }
            disposedValue = true;
        }
    }


    public void Dispose()
    {
        // 請勿變更此程式碼。請將清除程式碼放入 'Dispose(bool disposing)' 方法中
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Await the returned task to get the result; a delegate exception surfaces there and is also
    /// logged by the worker.
    /// </summary>
    public Task<R> AddAndWait(T item)
    {
        var task = new BlockingCollectionCompletionHandle<T, R>() { Item = item };
        BlockingCollection.Add(task);
        return task.TaskCompletionSource.Task;
    }

    protected Task Run(Func<T, int, Task<R>> action, int n, string name)
    {
        var thread = new Thread(new ThreadStart(
                async () =>
                {
                    try
                    {
                        foreach (var taskinfo in BlockingCollection.GetConsumingEnumerable())
                        {
                            T item = taskinfo.Item;
                            try
                            {
                                taskinfo.ProcessID = n;
                                var result = await action.Invoke(item, n);
                                // The value is set only after the awaited delegate finishes; e.g.
                                // a delegate returning 42 for an item completes that item's task
                                // with 42.
                                taskinfo.TaskCompletionSource.SetResult(result);
                            }
                            catch (Exception e)
                            {
                                e.LogException(name + " Execute Error!");
                                taskinfo.TaskCompletionSource.SetException(e);
                            }
                        }

                        // Same shutdown as the single-type queue: the draining worker disposes the
                        // collection, and the resulting ObjectDisposedException in other workers
                        // is ignored.
                        BlockingCollection.SafeDispose();
                    }
                    catch (ObjectDisposedException) { }
                    catch (Exception e)
                    {
                        e.LogException(name ?? "");
                    }
                }
            ));
        if (ThreadPriority.HasValue)
            thread.Priority = ThreadPriority.Value;
        thread.IsBackground = true;
        thread.Start();
        return Task.CompletedTask;
    }
}



/// <summary>
/// Fire-and-forget queue: Add returns nothing, and a delegate exception is logged under the queue's
/// name before the worker goes on to the next item. Constructors without a name use "UnDefineName".
/// </summary>
public class EasyBlockingCollection<T> : IDisposable
{
    private bool disposedValue;

    protected readonly System.Collections.Concurrent.BlockingCollection<T> BlockingCollection;
    private readonly ThreadPriority? ThreadPriority;

    public int Count => BlockingCollection.Count;
    public int BoundedCapacity => BlockingCollection.BoundedCapacity;
    public bool IsAddingCompleted => BlockingCollection.IsAddingCompleted;
    public bool IsCompleted => BlockingCollection.IsCompleted;

    public EasyBlockingCollection(Action<T> action) : this(action, "", 1) { }
    public EasyBlockingCollection(Action<T> action, string name, int parallelNum) : this(action, name, parallelNum, null, null) { }
    public EasyBlockingCollection(Action<T> action, int parallelNum = 1) : this(action, "UnDefineName", parallelNum) { }
    public EasyBlockingCollection(Action<T> action, IProducerConsumerCollection<T> collection, ThreadPriority? threadPriority, int parallelNum = 1) : this(action, "UnDefineName", parallelNum, collection, threadPriority) { }
    public EasyBlockingCollection(Func<T, Task> action, IProducerConsumerCollection<T> collection, ThreadPriority? threadPriority, int parallelNum = 1) : this(action, "UnDefineName", parallelNum, collection, threadPriority) { }
    public EasyBlockingCollection(Func<T, Task> action, int parallelNum) : this(action, "UnDefineName", parallelNum) { }
    public EasyBlockingCollection(Func<T, Task> action, int parallelNum = 1, IProducerConsumerCollection<T> collection = null, ThreadPriority? threadPriority = null) : this(action, "UnDefineName", parallelNum, collection, threadPriority) { }

    /// <summary>
    /// The Action-based constructors use action?.Invoke, so a null Action makes each item a no-op.
    /// </summary>
    public EasyBlockingCollection(Action<T, int> action, int parallelNum = 1, IProducerConsumerCollection<T> collection = null, ThreadPriority? threadPriority = null) :
        this((item, i) => { action?.Invoke(item, i); return Task.CompletedTask; }, "UnDefineName", parallelNum, collection, threadPriority)
    { }
    public EasyBlockingCollection(Func<T, int, Task> action, int parallelNum = 1, IProducerConsumerCollection<T> collection = null, ThreadPriority? threadPriority = null)
        : this(action, "UnDefineName", parallelNum, collection, threadPriority) { }
    public EasyBlockingCollection(Action<T, int> action, string name, int parallelNum = 1, IProducerConsumerCollection<T> collection = null, ThreadPriority? threadPriority = null) :
        this((item, i) => { action?.Invoke(item, i); return Task.CompletedTask; }, name, parallelNum, collection, threadPriority)
    { }
    public EasyBlockingCollection(Action<T> action, string name, int parallelNum = 1, IProducerConsumerCollection<T> collection = null, ThreadPriority? threadPriority = null) :
        this((item, i) => { action?.Invoke(item); return Task.CompletedTask; }, name, parallelNum, collection, threadPriority)
    { }
    public EasyBlockingCollection(Func<T, Task> action, string name, int parallelNum = 1, IProducerConsumerCollection<T> collection = null, ThreadPriority? threadPriority = null) :
        this((item, i) => action?.Invoke(item), name, parallelNum, collection, threadPriority)
    { }
    /// <summary>
    /// Every constructor ends here: parallelNum below 1 throws ArgumentOutOfRangeException, the
    /// optional collection sets the take order, and each of the parallelNum workers passes its own
    /// index, 0 to parallelNum - 1, as the delegate's second argument.
    /// </summary>
    public EasyBlockingCollection(Func<T, int, Task> action, string name, int parallelNum = 1, IProducerConsumerCollection<T> collection = null, ThreadPriority? threadPriority = null)
    {
        if (parallelNum < 1)
        {
            throw new ArgumentOutOfRangeException($"Are You Kidding Me? {nameof(parallelNum)} [{parallelNum}]");
        }

        if (collection != null)
        {
            BlockingCollection = new System.Collections.Concurrent.BlockingCollection<T>(collection);
        }
        else
        {
            BlockingCollection = new System.Collections.Concurrent.BlockingCollection<T>();
        }
        ThreadPriority = threadPriority;


        for (var i = 0; i < parallelNum; i++)
        {
            var passInIndex = i;
            Task.Run(() =>
            {
                return Run(action, passInIndex, name);
            });
        }
    }

    /// <summary>
    /// Virtual and invoked through Task.Run from the constructor, so an override may start running
    /// before a derived class's constructor body has finished.
    /// </summary>
    protected virtual Task Run(Func<T, int, Task> action, int n, string name)
    {
        var thread = new Thread(new ThreadStart(
                async () =>
                {
                    try
                    {
                        foreach (var item in BlockingCollection.GetConsumingEnumerable())
                        {
                            try
                            {
                                // Awaited before the next item is taken, so one worker handles its
                                // items one at a time; concurrency comes only from parallelNum.
                                await action.Invoke(item, n);
                            }
                            catch (Exception e)
                            {
                                e.LogException(name + " Execute Error!");
                            }
                        }

                        // Disposes the shared collection once the queue is drained; the
                        // ObjectDisposedException catch below covers other workers still
                        // enumerating.
                        BlockingCollection.SafeDispose();
                    }
                    catch (ObjectDisposedException) { }
                    catch (Exception e)
                    {
                        e.LogException(name ?? "");
                    }

                }
            ));
        if(ThreadPriority.HasValue)
            thread.Priority = ThreadPriority.Value;
        thread.IsBackground = true;
        thread.Start();
        return Task.CompletedTask;
    }
    /// <summary>
    /// Throws InvalidOperationException once Dispose has called CompleteAdding.
    /// </summary>
    public void Add(T item)
    {
        BlockingCollection.Add(item);
    }




    /// <summary>
    /// Stops intake only; queued items still run and workers exit when the queue empties.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                BlockingCollection.CompleteAdding();
            }
            disposedValue = true;
        }
    }
    public void Dispose()
    {
        // 請勿變更此程式碼。請將清除程式碼放入 'Dispose(bool disposing)' 方法中
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}


/// <summary>
/// Tracks entry into and exit from a block: keep the result of StartTrace in a using statement, and
/// its disposal marks the exit.
/// </summary>
public static class InOutTrace
{
    /// <summary>
    /// An empty or whitespace guid is replaced with a new GUID string and written back through ref,
    /// so the caller can reuse it. At timeOutMs a block still open is logged at Error; with
    /// errorOnLog false a block already closed is logged at Trace, while with errorOnLog true only
    /// the timeout case is logged.
    /// </summary>
    public static IDisposable StartTrace(string key, ref string guid, int timeOutMs = 3000, bool errorOnLog = true)
    => new Trace(key, ref guid, timeOutMs, errorOnLog);

    private class Trace : IDisposable
    {

        private StringBuilder sb = new StringBuilder();

        internal Trace(string key, ref string guid, int timeOutMs, bool errorOnLog)
        {
            guid = String.IsNullOrWhiteSpace(guid) ? Guid.NewGuid().ToString() : guid;
            // A ref parameter cannot be captured by the callback or the local iterator, so its
            // value is copied first.
            var identifyID = guid;
            Stopwatch = Stopwatch.StartNew();
            // The token cancels after timeOutMs whether or not the trace has been disposed, since
            // Dispose neither cancels nor disposes this source, so the report comes at the
            // timeout, not at disposal. A value of -1 never fires, so nothing is logged.
            CancellationTokenSource = new CancellationTokenSource(timeOutMs);
            var inThreadID = Thread.CurrentThread.ManagedThreadId;

            CancellationTokenSource.Token.Register(() =>
            {
                Stopwatch.Stop();
                // Only Dispose sets EndThreadID, so its presence tells whether the block exited in
                // time. With timeOutMs 3000, a block disposed after 1200 ms is reported at 3000 ms
                // as Trace with about 1.2 s elapsed, because the stopwatch stopped at disposal; an
                // undisposed block is reported as Error with about 3 s.
                var level = EndThreadID.HasValue ? LogLevel.Trace : LogLevel.Error;
                // errorOnLog true keeps only the Error case; false logs both cases.
                if (errorOnLog.Equals(false) || level == LogLevel.Error)
                    level.Log(String.Join(Environment.NewLine, IOTrace()), nameof(InOutTrace));
            });

            // The sequence is produced only when String.Join runs inside the callback, so it sees
            // EndThreadID and the elapsed time as they stand at the timeout.
            IEnumerable<string> IOTrace()
            {
                yield return key;
                yield return $"進入執行緒ID[{inThreadID}]";
                yield return $"識別ID[{identifyID}]";
                if (EndThreadID.HasValue)
                {
                    yield return $"結束執行緒ID[{EndThreadID.Value}]";
                    yield return $"總耗時[{Stopwatch.Elapsed}]";
                }
                else
                {
                    // Reached when Dispose has not run by the timeout; a later disposal stops the
                    // stopwatch but triggers no further log.
                    yield return $"超時未離開! Timeout[{Stopwatch.Elapsed}]";
                }
            }
        }

        private CancellationTokenSource CancellationTokenSource;

        /// <summary>
        /// Null until Dispose, then the thread that ended the block, which can differ from the
        /// entry thread after an await.
        /// </summary>
        private int? EndThreadID;

        private Stopwatch Stopwatch;

        #region IDisposable Support
        private bool disposedValue = false; // 偵測多餘的呼叫

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Stopwatch.Stop();
                    EndThreadID = Thread.CurrentThread.ManagedThreadId;
                }

                disposedValue = true;
            }
        }

        // 新增此程式碼的目的在正確實作可處置的模式。
        public void Dispose()
        {
            // 請勿變更此程式碼。請將清除程式碼放入上方 Dispose(bool disposing) 中。
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
