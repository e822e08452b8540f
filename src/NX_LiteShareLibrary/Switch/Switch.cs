/*
 * Keeps a list of handles built from configs; each handle creates a client, checks it, then
 * rechecks it on a repeating schedule, and the switch tracks which handle is current. Handles
 * report back through events: a success makes that handle current only when there is no usable
 * current handle, and a failed check on the current handle moves current to the first usable
 * handle in list order. Each change is raised through OnCurrentChanged and posted to CurrentAsync,
 * and the First task completes once startup gives an answer. Start or StartForFirst must be called
 * to begin, and Dispose tears every handle down.
 */
using Microsoft.Extensions.Logging;
using JalsaZo.Extension;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;

namespace NX_LiteShareLibrary.Switch
{
    public abstract class Switch<TClient, TConfig> : IDisposable
        where TClient : class, ICheck, IDisposable
    {
        /// <summary>
        /// Built once in the constructor, one per config and in config order; that order decides
        /// which usable handle OnCheckFail picks first.
        /// </summary>
        private List<Handle> Handles;
        /// <summary>
        /// Passed to each handle's Start and on to its recurring check schedule.
        /// </summary>
        public LogLevel? ScheduleLogLevel;

        /// <summary>
        /// Null until some handle has become current.
        /// </summary>
        public TClient Current => CurrentHandle?.Execute(x => x?.Client);
        public event Action<TClient> OnCurrentChanged;
        public virtual string Name => typeof(TClient).Name;
        /// <summary>
        /// Every change of current is posted here, including null when OnCheckFail finds no usable
        /// handle.
        /// </summary>
        public BroadcastBlock<TClient> CurrentAsync = new BroadcastBlock<TClient>(x => x);
        EasyLocker<Handle> CurrentHandle = new EasyLocker<Handle>(null);
        /// <summary>
        /// Completes once with whether a usable current client was found; later TrySetResult calls
        /// are ignored, so the first outcome wins. Continuations run asynchronously, so awaiting
        /// code does not run inline on the thread that sets the result.
        /// </summary>
        internal TaskCompletionSource<bool> First = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        #region Constructor & override
        public Switch(params TConfig[] configs)
        {
            // A config implementing IHandleID supplies its own handle ID; otherwise Handle
            // generates a GUID string.
            Handles = configs.Select(x =>
            {
                var handle = (x as IHandleID) switch
                {
                    IHandleID id => new Handle(id.HandleID),
                    _ => new Handle()
                };
                // The handle invokes this each time it starts or retries, so every attempt gets a
                // fresh client from the same config.
                handle.GetClient += () => CreateClient(x);
                handle.OnCreateClientSuccess += OnCreateClientSuccess;
                handle.OnCheckFail += OnCheckFail;
                return handle;
            }).ToList();
        }

        protected abstract TClient CreateClient(TConfig config);
        #endregion

        /// <summary>
        /// Reads each handle's client at enumeration time; a handle that has not started or has
        /// been disposed gives null.
        /// </summary>
        public IEnumerable<TClient> GetHandles => Handles.Select(x => x.Client).AsEnumerable();
        public TClient Next()
        {
            // First handle in list order that is usable and whose client is not the current one;
            // null when there is none.
            return Handles.Where(x => x.Client != Current && x.CanUse).Select(x => x.Client).FirstOrDefault();
        }

        /// <summary>
        /// Starts every handle in parallel on the thread pool and returns First at once. If a
        /// handle becomes current, OnCreateClientSuccess has already completed First with true;
        /// otherwise, after all starts finish, Current != null settles it. Exceptions are logged,
        /// not rethrown.
        /// </summary>
        public Task<bool> Start()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.WhenAll(Handles.Select(x => x.Start(ScheduleLogLevel)));
                    First.TrySetResult(Current != null);
                }
                catch (Exception e)
                {
                    LogEx.LogException(e);
                }
            });
            return First.Task;
        }
        /// <summary>
        /// Starts the first handle alone and waits for its outcome before starting the rest in
        /// parallel. Each start gets its own completion source, which the handle sets to true on
        /// failure and false on success. Example: the first handle fails and two more fail, so rest
        /// is [true, true] and First becomes false.
        /// </summary>
        public Task<bool> StartForFirst()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    var first = Handles.FirstOrDefault();

                    var task = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    first.Start(ScheduleLogLevel, false, task);
                    // False means the first handle's check passed; First normally already holds
                    // true from OnCreateClientSuccess, so this call only confirms it.
                    if (!await task.Task)
                    {
                        First.TrySetResult(true);
                    }
                    var rest = await Task.WhenAll(Handles.Skip(1).Select(x =>
                    {
                        var task = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        x.Start(ScheduleLogLevel, false, task);
                        return task.Task;
                    }));
                    // First becomes false only when every remaining handle failed; All over an
                    // empty array is true, so a single failed handle also ends with false.
                    if (rest.All(x => x))
                    {
                        First.TrySetResult(false);
                    }
                }
                catch (Exception e)
                {
                    LogEx.LogException(e);
                }
            });
            return First.Task;
        }

        /// <summary>
        /// Reads and replaces the current handle within one CurrentHandle.Execute call. The handle
        /// takes over only when there is no current handle or the current one is unusable, so a
        /// healthy current handle is not displaced by a later success. The event is raised after
        /// Execute returns.
        /// </summary>
        void OnCreateClientSuccess(Handle handle)
        {
            var change = CurrentHandle.Execute(x =>
            {
                if (x is null || x?.CanUse != true)
                {
                    global::JalsaZo.Extension.Extension.Log(LogLevel.Information, $"[{Name}] Switch Current To Index [{Handles.IndexOf(handle)}]");
                    CurrentHandle.Update(handle);
                    CurrentAsync.Post(handle?.Client);
                    First.TrySetResult(true);
                    return (true, handle?.Client);
                }
                return (false, default(TClient));
            });
            if (change.Item1)
            {
                OnCurrentChanged?.Invoke(change.Item2);
            }
        }
        /// <summary>
        /// Acts only when the failing handle is the current one. Its CanUse is already false, so
        /// the first usable handle in list order replaces it, or null if none; that null is posted
        /// too, leaving Current null until a handle succeeds again.
        /// </summary>
        void OnCheckFail(Handle handle)
        {
            var change = CurrentHandle.Execute(x =>
            {
                if (x == handle)
                {
                    var next = Handles.FirstOrDefault(h => h.CanUse);
                    global::JalsaZo.Extension.Extension.Log(LogLevel.Information, $"[{Name}] Switch Current To Index [{Handles.IndexOf(next)}]");
                    CurrentHandle.Update(next);
                    CurrentAsync.Post(next?.Client);
                    return (true, next?.Client);
                }
                return (false, default(TClient));
            });
            if (change.Item1)
            {
                OnCurrentChanged?.Invoke(change.Item2);
            }
        }

        #region IDisposable
        private bool disposedValue;

        /// <summary>
        /// Disposes each handle, which cancels its schedule and client, and completes First with
        /// false if startup had not settled, so awaiting callers are released.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    CurrentHandle = null;
                    foreach (var item in Handles)
                    {
                        item.SafeDispose();
                    }
                    Handles.Clear();
                    First.TrySetResult(false);
                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Handle
        /// <summary>
        /// Owns one client at a time: Start creates and checks it, then rechecks every Client.Rate
        /// seconds; a failed check or exception goes through CheckFail, which cancels the schedule
        /// and starts again after a delay.
        /// </summary>
        private class Handle : IDisposable
        {
            public bool _CanUse = false;
            /// <summary>
            /// Logs only on an actual change.
            /// </summary>
            public bool CanUse
            {
                get => _CanUse;
                set
                {
                    if (_CanUse != value)
                    {
                        if (value)
                        {
                            global::JalsaZo.Extension.Extension.Log(LogLevel.Information, "Instance[" + HandleID + "] 可以開始使用");
                        }
                        else
                        {
                            global::JalsaZo.Extension.Extension.Log(LogLevel.Information, "Instance[" + HandleID + "] 不可使用");
                        }
                    }
                    _CanUse = value;
                }
            }
            public TClient Client;
            public event Func<TClient> GetClient;
            public event Action<Handle> OnCreateClientSuccess;
            public event Action<Handle> OnCheckFail;
            private readonly string HandleID;
            private bool disposedValue;

            /// <summary>
            /// A non-null token means a recheck loop is running; Start uses this to avoid starting
            /// a second loop.
            /// </summary>
            EasyLocker<CancellationTokenSource> CancellationTokenSource = new EasyLocker<CancellationTokenSource>(null);
            public Handle(string handleID)
            {
                HandleID = handleID;
            }
            public Handle()
                : this(Guid.NewGuid().ToString())
            {
            }

            /// <summary>
            /// wait=false yields once and starts immediately; wait=true is the retry path and first
            /// waits the old client's Rate. failRecord receives true on failure and false on
            /// success, as StartForFirst reads it.
            /// </summary>
            public async Task Start(LogLevel? logLevel, bool wait = false, TaskCompletionSource<bool>? failRecord = null)
            {
                try
                {
                    if (disposedValue)
                        return;
                    if (!wait)
                    {
                        await Task.Yield();
                    }
                    else
                    {
                        // Client is still the client that failed; it is disposed only below,
                        // before the new one is created.
                        await Task.Delay(TimeSpan.FromSeconds(Client.Rate));
                    }
                    if (disposedValue)
                        return;
                    // A loop is already active for this handle, so leave it running.
                    if (CancellationTokenSource.Execute(x => x != null))
                        return;

                    Client.SafeDispose();
                    Client = GetClient?.Invoke();
                    if (Client == null)
                    {
                        failRecord?.TrySetResult(true);
                        return;
                    }
                    // The initial check; on success the handle is marked usable and notifies the
                    // switch before the recheck schedule exists.
                    if (await Client?.CheckAsync())
                    {
                        CanUse = true;
                        OnCreateClientSuccess?.Invoke(this);
                        failRecord?.TrySetResult(false);

                        var timeSpan = TimeSpan.FromSeconds(Client.Rate);
                        var token = NX_LiteShareLibrary.Schedule.Schedule.CreateSchedule("CheckSchedule", CreateSchedule(), async () =>
                        {
                            try
                            {
                                if (!await Client.CheckAsync())
                                {
                                    CheckFail(logLevel);
                                }
                                else
                                {
                                    CanUse = true;
                                }
                            }
                            catch (Exception e)
                            {
                                LogEx.LogException(e, "[" + HandleID + "]");
                                CheckFail(logLevel);
                            }
                        }, false, default(CancellationToken), logLevel, true);
                        // Endless sequence of run times, each Rate seconds after the moment it is
                        // requested; with Rate 30 every next run lands 30 seconds after the
                        // previous time was taken.
                        IEnumerable<DateTime> CreateSchedule()
                        {
                            while (true)
                            {
                                yield return DateTime.Now.Add(timeSpan);
                            }
                        }
                        // If a token was stored meanwhile, this new schedule is cancelled so one
                        // loop per handle survives; otherwise it is stored.
                        CancellationTokenSource.Execute(x =>
                        {
                            if (x != null)
                            {
                                token.Cancel();
                            }
                            else
                            {
                                CancellationTokenSource.Update(token);
                            }
                        });
                    }
                    else
                    {
                        failRecord?.TrySetResult(true);
                        CheckFail(logLevel);
                    }
                }
                catch (Exception e)
                {
                    failRecord?.TrySetResult(true);
                    LogEx.LogException(e, "[" + HandleID + "]");
                    // Retries only when a client exists; otherwise the handle stays idle after the
                    // logged error.
                    if (Client != null)
                        CheckFail(logLevel);
                }
            }
            /// <summary>
            /// Marking the handle unusable before OnCheckFail lets the switch skip it when picking
            /// the next handle. The schedule is then cancelled and cleared, so the retry in finally
            /// is not stopped by Start's active-loop check. The retry is not awaited.
            /// </summary>
            void CheckFail(LogLevel? logLevel)
            {
                try
                {
                    CanUse = false;
                    OnCheckFail?.Invoke(this);

                    CancellationTokenSource.Execute(x =>
                    {
                        x?.SafeDispose(() => x?.Cancel());
                        CancellationTokenSource.Update(null);
                    });
                }
                catch (Exception e)
                {
                    LogEx.LogException(e, "[" + HandleID + "]");
                }
                finally
                {
                    _ = Start(logLevel, true);
                }
            }

            #region IDisposable
            /// <summary>
            /// Detaching the events first keeps a still-running check from reporting back to the
            /// switch; then the schedule is cancelled and the client disposed.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    if (disposing)
                    {
                        GetClient = null;
                        OnCreateClientSuccess = null;
                        OnCheckFail = null;
                        CancellationTokenSource.Execute(x =>
                        {
                            x?.SafeDispose(() => x?.Cancel());
                            CancellationTokenSource.Update(null);
                        });
                        CanUse = false;
                        Client.SafeDispose();
                        Client = null;
                    }
                    disposedValue = true;
                }
            }

            void IDisposable.Dispose()
            {
                Dispose(disposing: true);
                GC.SuppressFinalize(this);
            }
            #endregion
        }
        #endregion
    }
}
