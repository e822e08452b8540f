/*
 * Turns exceptions and messages into log entries and sends them, filtered by level, through a
 * per-type buffer to whichever logging module is registered for that type. ModuleHandle<T> is the
 * per-interface registry that Logger, LogicHandle and LoggerHandle all use: factories are wrapped
 * in Lazy<T> and only built and initialised on first use. EasyWait pairs a sender and a receiver
 * that meet under the same key, with a timeout that completes whichever side is still missing.
 * LoggerHandle is a concrete module that registers itself on construction, works out the local IP
 * address once per process and forwards each entry to an event log, an IObberaLogger and the
 * EasyLog event.
 */
#nullable disable
#pragma warning disable CS8618
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BusinessLogicLayer;
using BusinessLogicLayer.LogModule;
using FortifyFix;
using Microsoft.Extensions.Configuration;
using NX_ShareInterface;
using JalsaZo.Extension;

/// <summary>
/// Exception extension methods that flatten an exception and its inner chain into one multi-line
/// Error entry sent through Logger.
/// </summary>
public static class LogEx
{
    static LogEx()
    {
    }

    /// <summary>
    /// Lazily yields an optional "Infomation" line, then three lines (type, message, stack trace)
    /// per exception, numbered from 1 down the InnerException chain. Example: a non-blank message
    /// and an exception with one inner exception give 1 + 3 + 3 = 7 lines. e must not be null,
    /// because the loop reads tempE.GetType() before any check; that failure only shows once the
    /// sequence is enumerated, for instance inside string.Join.
    /// </summary>
    public static IEnumerable<string> FullExceptionMsg(string? message, Exception e)
    {
        // Records every exception already written, so an InnerException chain that loops back on
        // itself ends instead of repeating forever.
        HashSet<Exception> hash = new();

        Exception? tempE = e;
        int step = 1;
        // A null, empty or whitespace message adds no line, so the output starts directly with
        // step [1].
        if (!string.IsNullOrWhiteSpace(message))
        {
            yield return $"Infomation : [{message}]";
        }
        do
        {
            yield return $"[{step}]ExceptionType : [{tempE.GetType().FullName}]";
            yield return $"[{step}]Message : [{tempE.Message}]";
            yield return $"[{step}]StackTrace : [{tempE.StackTrace}]";
            hash.Add(tempE);
            // Moves to the inner exception; the while test stops on null or on an exception
            // already recorded in hash.
            tempE = tempE.InnerException;
            step++;
        } while (tempE != null && !hash.Contains(tempE));
    }


    /// <summary>
    /// Goes to the default ILogModule. The compiler fills functionName with the calling member's
    /// name unless the caller passes one.
    /// </summary>
    public static void LogException(this Exception e, string message = "", [System.Runtime.CompilerServices.CallerMemberName] string functionName = "")
    {
        e.LogException<ILogModule>(message, functionName);
    }

    /// <summary>
    /// Same as above, but objects travels with the entry as the module's payload.
    /// </summary>
    public static void LogException(this Exception e, object[] objects, string message = "", [System.Runtime.CompilerServices.CallerMemberName] string functionName = "")
    {
        e.LogException<ILogModule>(objects, message, functionName);
    }

    [Obsolete("LogExceptionMoreMsg -> LogException")]
    public static void LogExceptionMoreMsg(this Exception e, string message = "", [System.Runtime.CompilerServices.CallerMemberName] string functionName = "")
    {
        e.LogException<ILogModule>(message, functionName);
    }

    /// <summary>
    /// Joins the FullExceptionMsg lines with the platform newline and logs them as one Error entry
    /// to module T with no payload.
    /// </summary>
    public static void LogException<T>(this Exception e, string message = "", [System.Runtime.CompilerServices.CallerMemberName] string functionName = "") where T : ILogModule
    {
        Microsoft.Extensions.Logging.Logger.Log<T, object[]>(Microsoft.Extensions.Logging.LogLevel.Error, string.Join(Environment.NewLine, FullExceptionMsg(message, e)), functionName);
    }

    public static void LogException<T>(this Exception e, object[] objects, string message = "", [System.Runtime.CompilerServices.CallerMemberName] string functionName = "") where T : ILogModule
    {
        Microsoft.Extensions.Logging.Logger.Log<T, object[]>(Microsoft.Extensions.Logging.LogLevel.Error, string.Join(Environment.NewLine, FullExceptionMsg(message, e)), objects, functionName);
    }
}


namespace Microsoft.Extensions.Logging
{
    /// <summary>
    /// Entry point for writing log entries. Each overload ends in the five-argument Log&lt;T,
    /// P&gt;, which only queues the entry; the registered module writes it out from the buffer.
    /// </summary>
    public static class Logger
    {
        static Logger()
        {
        }

        /// <summary>
        /// Shorthand for the default ILogModule with an object[] payload, so callers can write
        /// LogLevel.Warning.Log("text").
        /// </summary>
        public static void Log(this Microsoft.Extensions.Logging.LogLevel level, string message, [System.Runtime.CompilerServices.CallerMemberName] string functionName = "")
        {
            Log<ILogModule, object[]>(level, message, functionName);
        }

        public static void Log(this Microsoft.Extensions.Logging.LogLevel level, string message, object[] objects, [System.Runtime.CompilerServices.CallerMemberName] string functionName = "")
        {
            Log<ILogModule, object[]>(level, message, objects, functionName);
        }

        /// <summary>
        /// With no payload given, default(P) is passed, which is null for reference types such as
        /// object[].
        /// </summary>
        public static void Log<T, P>(this Microsoft.Extensions.Logging.LogLevel level, string message, [System.Runtime.CompilerServices.CallerMemberName] string functionName = "") where T : ILogModule<P>
        {
            // The timestamp is taken here, at call time, so the time at which the buffer is
            // drained does not change it.
            Log<T, P>(level, message, DateTime.Now, default(P)!, functionName);
        }

        public static void Log<T, P>(this Microsoft.Extensions.Logging.LogLevel level, string message, P objects, [System.Runtime.CompilerServices.CallerMemberName] string functionName = "") where T : ILogModule<P>
        {
            Log<T, P>(level, message, DateTime.Now, objects, functionName);
        }

        public static void Log<T, P>(this Microsoft.Extensions.Logging.LogLevel level, string message, DateTime dateTime, [System.Runtime.CompilerServices.CallerMemberName] string functionName = "") where T : ILogModule<P>
        {
            Log<T, P>(level, message, dateTime, default(P)!, functionName);
        }

        /// <summary>
        /// Never throws: any failure, including an unregistered module, is swallowed, so logging
        /// cannot break the caller.
        /// </summary>
        public static void Log<T, P>(this Microsoft.Extensions.Logging.LogLevel level, string message, DateTime dateTime, P objects, [System.Runtime.CompilerServices.CallerMemberName] string functionName = "") where T : ILogModule<P>
        {
            try
            {
                // ModuleHandle<T>.Instance throws when no default module is registered for T, and
                // the empty catch below absorbs it. The first access also builds and initialises
                // the module.
                T? logger = ModuleHandle<T>.Instance;

                // A disabled level, or a null instance, means the entry is dropped without being
                // queued.
                if (logger?.IsEnable(level) ?? false)
                {
                    // The tuple order (level, functionName, message, time, payload) must match the
                    // order in which the LogBuffer lambda passes Item1..Item5 to
                    // ILogModule<P>.Log.
                    LoggerGeneric<T, P>.LogBuffer.Add((level, functionName, message, dateTime, objects));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A static generic class, so each (T, P) pair gets its own buffer, created the first time
        /// that pair is used.
        /// </summary>
        private static class LoggerGeneric<T, P> where T : ILogModule<P>
        {
            /// <summary>
            /// The lambda given to the collection forwards one buffered tuple to the module's Log
            /// method.
            /// </summary>
            public static EasyBlockingCollection<(Microsoft.Extensions.Logging.LogLevel, string, string, DateTime, P)> LogBuffer = new((item) =>
            {
                // The module is looked up again for each item, so a module registered again in the
                // meantime receives later items.
                var module = ModuleHandle<T>.Instance;

                module.Log(item.Item1, item.Item2, item.Item3, item.Item4, item.Item5);
            });
        }
    }
}
namespace NX_SystemCheck
{
    /// <summary>
    /// 檢查細節
    /// </summary>
    public sealed class SystemCheckDetail
    {
        /// <summary>
        /// 訊息
        /// </summary>
        public string? 訊息 { get; set; } = null;

        /// <summary>
        /// 結果
        /// </summary>
        public Microsoft.Extensions.Logging.LogLevel 檢查結果 { get; set; } = Microsoft.Extensions.Logging.LogLevel.Error;


    }
}




namespace BusinessLogicLayer
{
    /// <summary>
    /// Entry point for registering modules and for the shared configuration that modules fall back
    /// on in Ini.
    /// </summary>
    public sealed class LogicHandle
    {
        public static readonly LogicHandle Instance = new();

        /// <summary>
        /// Fallback configuration handed to modules registered without their own; it is read when a
        /// module is first built, not when it is registered.
        /// </summary>
        internal IConfiguration? Configuration;

        /// <summary>
        /// NullRegister only adds the factory when no default (empty-key) module of type T exists
        /// yet; an earlier registration wins.
        /// </summary>
        public static void RegisterModule<T>(Func<T> creater, IConfiguration? configuration = null) where T : IModule
        {
            ModuleHandle<T>.RegisterModule(creater, RegisterMode.NullRegister, configuration);
        }

        public static void RegisterModule<T>(Func<T> creater, RegisterMode registerMode) where T : IModule
        {
            ModuleHandle<T>.RegisterModule(creater, registerMode, null);
        }

        public static void RegisterModule<T>(Func<T> creater, RegisterMode registerMode, IConfiguration? configuration = null) where T : IModule
        {
            ModuleHandle<T>.RegisterModule(creater, registerMode, configuration);
        }

        /// <summary>
        /// Registers under a named key, retrieved later with
        /// ModuleHandle&lt;T&gt;.TryGetInstance(key). A blank key also sets the default instance.
        /// </summary>
        public static void RegisterModule<T>(string key, Func<T> creater, RegisterMode registerMode = RegisterMode.NullRegister, IConfiguration? configuration = null) where T : IModule
        {
            ModuleHandle<T>.RegisterModule(key, creater, registerMode, configuration);
        }

        /// <summary>
        /// Removes a keyed module and disposes it if it implements IDisposable; removing the empty
        /// key also clears the default.
        /// </summary>
        public static void RemoveModule<T>(string key) where T : IModule
        {
            ModuleHandle<T>.RemoveModule(key);
        }

        /// <summary>
        /// Call this before the first log entry or module use, so that lazily built modules receive
        /// this configuration in their Ini.
        /// </summary>
        public void Ini(IConfiguration configuration)
        {
            Configuration = configuration;
            // Installs the no-op DefaultLog only when nothing is registered for ILogModule. Any
            // LoggerHandle constructed after this call finds the slot taken, because its
            // registration uses NullRegister.
            if (ModuleHandle<ILogModule>._Instance == null)
            {
                RegisterModule<ILogModule>(() => new DefaultLog());
            }
        }

        /// <summary>
        /// Fallback logger: reports every level as enabled but drops every entry.
        /// </summary>
        class DefaultLog : ILogModule, ILogModule<object[]>, IModule
        {
            public void Ini(IConfiguration configuration)
            {
            }

            public bool IsEnable(Microsoft.Extensions.Logging.LogLevel logLevel)
            {
                // Every LogLevel value from Trace (0) to None (6) is >= 0, so this returns true
                // for all levels.
                return logLevel >= 0;
            }

            public void Log(Microsoft.Extensions.Logging.LogLevel level, string functionName, string message, DateTime dateTime, object[] objects)
            {
            }
        }
    }

    /// <summary>
    /// Static registry per interface type T: one default instance plus a dictionary of keyed
    /// instances, all created lazily.
    /// </summary>
    public sealed class ModuleHandle<T> where T : IModule
    {
        /// <summary>
        /// Default module, set when a module is registered with a blank key; null until then and
        /// after RemoveModule("").
        /// </summary>
        internal static Lazy<T>? _Instance = null;
        /// <summary>
        /// Keyed registrations. The default instance is also stored here under its own key, which
        /// is how NullRegister detects an existing default.
        /// </summary>
        static System.Collections.Concurrent.ConcurrentDictionary<string, Lazy<T>> Multiple = new();

        /// <summary>
        /// Registers the default (empty-key) module. The mode defaults to AlwaysRegister here,
        /// while LogicHandle's wrappers pass NullRegister.
        /// </summary>
        internal static bool RegisterModule(Func<T> creater, RegisterMode registerMode = RegisterMode.AlwaysRegister,
                                           IConfiguration? configuration = null)
        {
            return RegisterModule("", creater, registerMode, configuration);
        }

        /// <summary>
        /// Throws when nothing is registered; the first read runs the factory and the module's Ini.
        /// </summary>
        public static T Instance
        {
            get
            {
                if (_Instance == null)
                {
                    throw new Exception(typeof(T).Name + " Un Register");
                }
                return _Instance.Value;
            }
        }


        /// <summary>
        /// Same as Instance, but gives default(T) instead of throwing when nothing is registered.
        /// </summary>
        public static T? NullableInstance
        {
            get
            {
                if (_Instance == null)
                {
                    return default(T);
                }
                return _Instance.Value;
            }
        }

        /// <summary>
        /// Throws for an unknown key; otherwise builds the module on first access.
        /// </summary>
        public static T TryGetInstance(string key)
        {
            if (!Multiple.TryGetValue(key, out var value))
            {
                throw new Exception($"Key [{key}] {typeof(T).Name} Un Register");
            }

            return value.Value;
        }

        /// <summary>
        /// Non-throwing lookup: false and default(T) for an unknown key.
        /// </summary>
        public static bool TryGetInstance(string key, out T value)
        {
            if (Multiple.TryGetValue(key, out var temp))
            {
                value = temp.Value;
                return true;
            }
            value = default(T);
            return false;
        }

        internal static bool RegisterModule(string key, Func<T> creater, RegisterMode registerMode = RegisterMode.AlwaysRegister,
                                   IConfiguration? configuration = null)
        {
            // AlwaysRegister always goes ahead; NullRegister goes ahead only when the key is
            // absent. Example: two NullRegister calls with key "" leave the first factory in place
            // and return false the second time.
            if (registerMode == RegisterMode.AlwaysRegister || !Multiple.TryGetValue(key, out _))
            {
                // ExecutionAndPublication means the factory and Ini run once, even when several
                // threads read Value at the same moment.
                Lazy<T> lazyModule = new(() =>
                {
                    var module = creater();
                    // Without a per-module configuration, the global one from LogicHandle.Ini is
                    // used, read at the moment the module is built.
                    if (configuration == null)
                    {
                        module.Ini(LogicHandle.Instance.Configuration!);
                    }
                    else
                    {
                        module.Ini(configuration);
                    }
                    return module;
                }, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

                // Null, empty or whitespace keys replace the default instance, whatever happens in
                // the dictionary step below.
                if (string.IsNullOrWhiteSpace(key))
                {
                    _Instance = lazyModule;
                }

                if (registerMode == RegisterMode.AlwaysRegister)
                {
                    Multiple[key] = lazyModule;
                    return true;
                }
                // TryAdd returns false when another registration added the same key between the
                // check above and this line.
                return Multiple.TryAdd(key, lazyModule);
            }

            return false;
        }

        /// <summary>
        /// Reading value.Value builds the module if it was never used, so that it can be checked
        /// for IDisposable and disposed.
        /// </summary>
        internal static void RemoveModule(string key)
        {
            if (Multiple.TryRemove(key, out var value))
            {
                if (value != null && (value.Value as IDisposable) is IDisposable dis)
                {
                    dis.SafeDispose(null, true);
                }
                // Only the exact empty (or null) key clears the default instance.
                if (string.IsNullOrEmpty(key))
                {
                    _Instance = null;
                }
            }
        }
    }
}


namespace NX_LiteShareLibrary
{

    /// <summary>
    /// Rendezvous keyed by TKey: WaitForReceive supplies an item and awaits the matching Receive,
    /// and Receive supplies the answer. Whichever side arrives first creates the shared Handle. If
    /// the other side has not arrived within Timeout, the cancellation callback completes the
    /// missing side with an exception or a default value.
    /// </summary>
    public class EasyWait<TKey, TItem, TReceive> where TKey : notnull
    {
        public readonly TimeSpan Timeout;

        /// <summary>
        /// Every access to the key→Handle map goes through Dic.Execute, so the lookups, additions
        /// and removals below all go through that wrapper rather than touching the map directly.
        /// </summary>
        private EasyLocker<Dictionary<TKey, Handle>> Dic = EasyLocker.CreateLocker<Dictionary<TKey, Handle>>(new Dictionary<TKey, Handle>());

        public EasyWait(TimeSpan timeout)
        {

            Timeout = timeout;
        }

        /// <summary>
        /// exceptionMode defaults to true, so a timeout surfaces as an OperationCanceledException.
        /// </summary>
        public Task<(TItem, TReceive)> WaitForReceive(TKey key, TItem item)
        {
            return WaitForReceive(key, item, true);
        }

        public Task<(TItem, TReceive)> WaitForReceive(TKey key, TItem item, bool exceptionMode)
        {
            return WaitForReceive(key, item, default, exceptionMode);
        }

        /// <summary>
        /// Returns the item passed in together with the value from Receive for the same key. In
        /// non-exception mode a timeout gives default(TReceive) instead of an error.
        /// </summary>
        public async Task<(TItem, TReceive)> WaitForReceive(TKey key, TItem item, CancellationToken cancellationToken, bool exceptionMode)
        {
            // Reuses a pending Handle for the key. A Handle whose two sides are both complete is
            // treated as finished and replaced with a fresh one.
            var pair = Dic.Execute(x =>
            {
                if (!x.TryGetValue(key, out var pair) || (pair.Item.Task.IsCompleted && pair.Receive.Task.IsCompleted))
                {
                    pair = new();
                    x[key] = pair;
                }
                return pair;
            });

            // Links the caller's token with a Timeout timer, so either one triggers the callback
            // below.
            CancellationTokenSource? cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            cts.CancelAfter(Timeout);
            if (exceptionMode)
            {
                // Throws at once, before anything is registered, when the caller's token is
                // already cancelled.
                cts.Token.ThrowIfCancellationRequested();
            }
            // Registering on a token that is already cancelled runs this callback immediately. In
            // non-exception mode the result is then (item, default).
            cts.Token.Register(() =>
            {
                if (!pair.Receive.Task.IsCompleted)
                {
                    if (exceptionMode)
                    {
                        pair.Receive.TrySetException(new OperationCanceledException($"等待Receive超時 [{Timeout}]"));
                    }
                    else
                    {
                        pair.Receive.TrySetResult(default);
                    }
                }

                // Once both sides are complete, the Handle is removed, but only if the map still
                // holds this same Handle; a newer one under the key is left alone.
                if (pair.Item.Task.IsCompleted && pair.Receive.Task.IsCompleted)
                {
                    Dic.Execute(x => x.TryGetValue(key, out var c) && c == pair && x.Remove(key));
                }

            });
            // The first WaitForReceive for a key supplies the item. A later call for the same
            // pending key keeps the earlier item, which its await below returns.
            if (!pair.Item.Task.IsCompleted)
            {
                pair.Item.TrySetResult(item);
            }
            else if (pair.Item.Task.Exception != null)
            {
                throw pair.Item.Task.Exception;
            }

            // Awaits the item first, then the Receive side. Both completion sources run
            // continuations asynchronously, so completing them does not run this code inline on
            // the completing thread.
            var sentItem = await pair.Item.Task;
            var received = await pair.Receive.Task;
            return (sentItem, received!);
        }

        public void Receive(TKey key, TReceive receive)
        {
            Receive(key, receive, true);
        }

        public void Receive(TKey key, TReceive receive, bool exceptionMode)
        {
            Receive(key, receive, default, exceptionMode);
        }

        /// <summary>
        /// Mirror of WaitForReceive: completes the Receive side and, on timeout, completes the Item
        /// side. Errors are logged rather than thrown, even in exceptionMode.
        /// </summary>
        public void Receive(TKey key, TReceive receive, CancellationToken cancellationToken, bool exceptionMode)
        {
            try
            {
                // Same get-or-replace step as in WaitForReceive, so Receive can arrive before or
                // after the waiter.
                var pair = Dic.Execute(x =>
                {
                    if (!x.TryGetValue(key, out var pair) || (pair.Item.Task.IsCompleted && pair.Receive.Task.IsCompleted))
                    {
                        pair = new();
                        x[key] = pair;
                    }
                    return pair;
                });
                CancellationTokenSource? cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

                cts.CancelAfter(Timeout);

                if (exceptionMode)
                {
                    cts.Token.ThrowIfCancellationRequested();
                }

                cts.Token.Register(() =>
                {
                    if (!pair.Item.Task.IsCompleted)
                    {
                        if (exceptionMode)
                        {
                            pair.Item.TrySetException(new OperationCanceledException($"等待Item超時 [{Timeout}]"));
                        }
                        else
                        {
                            pair.Item.TrySetResult(default);
                        }
                    }

                    if (pair.Item.Task.IsCompleted && pair.Receive.Task.IsCompleted)
                    {
                        Dic.Execute(x => x.TryGetValue(key, out var c) && c == pair && x.Remove(key));
                    }

                });
                // Only the first Receive for a pending key counts; later values for the same
                // Handle are ignored.
                if (!pair.Receive.Task.IsCompleted)
                {
                    pair.Receive.TrySetResult(receive);
                }
            }
            catch (Exception e)
            {
                e.LogException();
            }
        }

        /// <summary>
        /// Cancels both sides of every pending Handle, so their awaiters get TaskCanceledException,
        /// then empties the map.
        /// </summary>
        public void Release()
        {
            Dic.Execute(x =>
            {
                foreach (var item in x.Values)
                {
                    try
                    {
                        item.Receive?.TrySetCanceled();
                        item.Item.TrySetCanceled();
                    }
                    catch (Exception e)
                    {
                        e.LogException();
                    }
                }
                x.Clear();
            });
        }

        /// <summary>
        /// One pending exchange. Each side completes at most once through the TrySet calls.
        /// </summary>
        class Handle
        {
            public TaskCompletionSource<TItem> Item = new TaskCompletionSource<TItem>(TaskCreationOptions.RunContinuationsAsynchronously);
            public TaskCompletionSource<TReceive> Receive = new TaskCompletionSource<TReceive>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }


    /// <summary>
    /// Returns the path of the running program's executable.
    /// </summary>
    public static class Platform
    {

        /// <summary>
        /// On Windows and other non-Linux systems: the file of the process's main module. On Linux:
        /// the entry assembly's file name placed under AppContext.BaseDirectory, e.g. base "/app/"
        /// and "Svc.dll" give "/app/Svc.dll".
        /// </summary>
        public static string 取得當前執行程式的所在路徑()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName;
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                var entryAssemblyPath = System.Reflection.Assembly.GetEntryAssembly()!.Location;
                string fileName = Path.GetFileName(entryAssemblyPath);
                var path = Path.Combine(AppContext.BaseDirectory, fileName);
                return path;
            }
            else
            {
                return System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName;
            }
        }
    }
}

namespace NX_LiteShareLibrary.Extension
{

    /// <summary>
    /// Logging module that registers itself as both ILogModule and IObberaLogModule. It accepts
    /// either an object[] payload or a nested tuple of order fields, and sends each entry to the
    /// event log (Error and above), to IObberaLogger and to EasyLog.
    /// </summary>
    internal class LoggerHandle : ILogModule, ILogModule<object[]>, IModule, IObberaLogModule, ILogModule<(
            string 系統name,
            string 系統ip,
            string 網路區域,
            string 網路區域ip,
            string 客戶編號,
            string 作業方式,
            string 使用者ip,
            (
                string 委託單號,
                string 委託書號,
                double 帳號,
                string 市場別,
                string 新舊刪改別,
                string 網路單號,
                string 後台用戶,
                (
                    string 策略結果,
                    string pubKey,
                    string company,
                    string bucketId
                ) NX
            ) param
        )>
    {
        /// <summary>
        /// Raised for every entry with the time, level, function name, resolved IP and message.
        /// </summary>
        public event Action<DateTime, Microsoft.Extensions.Logging.LogLevel, string, string, string>? EasyLog;

        public readonly IObberaLogger? ObberaLogger;
        public readonly IEventLog? SystemLog;

        /// <summary>
        /// Cached address list; stays as the placeholder string until the background retry finds a
        /// real address.
        /// </summary>
        private static string localIPAddress = string.Empty;

        /// <summary>
        /// Completed once, with the first real address found, either immediately or by the retry
        /// loop.
        /// </summary>
        private static TaskCompletionSource<string> _localIPAddressCompletionSource = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Looks up the address only while the cache is blank. The placeholder "Get IP Nothing" is
        /// not blank, so reading this again does not start more retry loops.
        /// </summary>
        public static string LocalIPAddress
        {
            get
            {
                if (string.IsNullOrWhiteSpace(localIPAddress))
                {
                    localIPAddress = GetIPAddress();
                }
                return localIPAddress;
            }
        }

        /// <summary>
        /// Waits for a real address instead of accepting the placeholder.
        /// </summary>
        public static Task<string> LocalIPAddressAsync => _localIPAddressCompletionSource.Task;

        /// <summary>
        /// Resolves the IP when the type is first used, so that any retry starts early.
        /// </summary>
        static LoggerHandle()
        {
            _ = LocalIPAddress;
        }

        static void Main(string[] args)
        {
        }

        /// <summary>
        /// Returns the comma-joined address list. If it is empty, returns "Get IP Nothing" and
        /// starts a background task that retries every 30 seconds until it succeeds.
        /// </summary>
        public static string GetIPAddress()
        {
            var ip = tryGetIP();
            if (string.IsNullOrWhiteSpace(ip))
            {
                Task.Run(async () =>
                {
                    global::JalsaZo.Extension.Extension.Log(Microsoft.Extensions.Logging.LogLevel.Information, "第一次取IP失敗,啟動Task每30秒重複嘗試取IP");
                    while (true)
                    {
                        // Waits 30 000 ms before each attempt, so the first retry comes 30 seconds
                        // after the first failure.
                        await Task.Delay(30 * 1000);
                        try
                        {
                            var ip = tryGetIP();
                            if (!string.IsNullOrWhiteSpace(ip))
                            {
                                // Updates the cache as well, so later LocalIPAddress reads return
                                // the real address instead of the placeholder.
                                localIPAddress = ip;
                                _localIPAddressCompletionSource.TrySetResult(ip);
                                global::JalsaZo.Extension.Extension.Log(Microsoft.Extensions.Logging.LogLevel.Information, $"重取IP成功! [{ip}]");
                                break;
                            }

                        }
                        catch (Exception e)
                        {
                            e.LogException("Get IP Error");
                        }
                    }
                });
                return "Get IP Nothing";
            }
            else
            {
                _localIPAddressCompletionSource.TrySetResult(ip);
            }
            return ip;
        }

        internal static string tryGetIP()
        {
            try
            {
                // 指定 IPv4 过滤条件
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    return getIP().Select(x => x.Item2).StringJoin(",");
                }
                else
                {
                    return string.Join(",", (from ip in FortifyDNS.GetHostEntryFortify(FortifyDNS.GetHostNameFortify()).AddressList where ip.AddressFamily == AddressFamily.InterNetwork && ip.ToString() != "127.0.0.1" select ip));
                }
            }
            catch (Exception e)
            {
                e.LogException();
                return string.Empty;
            }
        }
        /// <summary>
        /// One (MAC, address) pair per unicast address on Ethernet interfaces;
        /// BitConverter.ToString writes the MAC as hyphen-separated hex bytes.
        /// </summary>
        internal static (string, string)[] getIP()
        {
            try
            {
                var getAllNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces().Where(nic => nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet);
                return getAllNetworkInterfaces.SelectMany(x =>
                {
                    var mac = BitConverter.ToString(x.GetPhysicalAddress().GetAddressBytes());
                    return x.GetIPProperties().UnicastAddresses.Select(y => (mac, y.Address.ToString()));
                }).ToArray();
            }
            catch (Exception e)
            {
                // Errors are logged under GetIPAddress's name instead of this method's own.
                e.LogException("", nameof(GetIPAddress));
                return Array.Empty<(string, string)>();
            }
        }

        /// <summary>
        /// The registrations use NullRegister, so they take effect only if no default module of
        /// that type is registered yet, for example before LogicHandle.Ini puts DefaultLog in
        /// place.
        /// </summary>
        public LoggerHandle(IObberaLogger obberaLogger, IEventLog systemLog)
        {
            ObberaLogger = obberaLogger;
            SystemLog = systemLog;
            LogicHandle.RegisterModule<ILogModule>(() => this);
            LogicHandle.RegisterModule<IObberaLogModule>(() => this);
        }

        /// <summary>
        /// With no ObberaLogger every level counts as enabled.
        /// </summary>
        public bool IsEnable(Microsoft.Extensions.Logging.LogLevel logLevel)
        {
            return ObberaLogger?.IsEnable(logLevel) ?? true;
        }

        /// <summary>
        /// The object[] payload is dropped: the entry is sent on with empty strings and an account
        /// of 0.
        /// </summary>
        public void Log(Microsoft.Extensions.Logging.LogLevel level, string functionName, string message, DateTime dateTime, object[] param)
        {
            Log(level, functionName, message, dateTime, ("", "", "", "", "", "", "",
            ("", "", 0, "", "", "", "", ("", "", "", ""))));
        }

        public void Ini(IConfiguration configuration)
        {
        }

        public void Log(Microsoft.Extensions.Logging.LogLevel level, string functionName, string message, DateTime dateTime,
            (
                string 系統name,
                string 系統ip,
                string 網路區域,
                string 網路區域ip,
                string 客戶編號,
                string 作業方式,
                string 使用者ip,
                (
                    string 委託單號,
                    string 委託書號,
                    double 帳號,
                    string 市場別,
                    string 新舊刪改別,
                    string 網路單號,
                    string 後台用戶,
                    (
                        string 策略結果,
                        string pubKey,
                        string company,
                        string bucketId
                    ) NX
                ) param
            ) param)
        {
            // Error, Critical and None are also written to the system event log, with a
            // millisecond timestamp.
            if (level >= Microsoft.Extensions.Logging.LogLevel.Error)
            {
                SystemLog?.LogError($"[{dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff")}] {functionName} : {message}");
            }

            // The caller's IP if one was given, otherwise the local address list; this value is
            // what EasyLog receives.
            var ip = string.IsNullOrWhiteSpace(param.使用者ip) ? LocalIPAddress : param.使用者ip;
            // The tuple's fields are flattened into positional arguments. The user-IP argument
            // here is the caller's raw value, not the resolved ip above.
            ObberaLogger?.Log(dateTime, param.系統name, param.系統ip, level, message, param.網路區域, param.網路區域ip, param.客戶編號, param.作業方式, param.使用者ip, param.param.委託單號, param.param.委託書號, param.param.帳號, functionName, param.param.市場別, param.param.新舊刪改別, param.param.網路單號, param.param.後台用戶, param.param.NX.策略結果, param.param.NX.pubKey, param.param.NX.company, param.param.NX.bucketId);
            EasyLog?.Invoke(dateTime, level, functionName, ip, message);
        }
    }
}
