/*
 * Static extension helpers shared across the program: Windows thread pinning, process and
 * connection inspection, runtime method and gRPC descriptor patching through reflection and
 * emitted IL, sync-over-async waiting, logging shortcuts, a 32-symbol text codec for configuration
 * connection strings, and byte/hex utilities. The static constructor registers the code-page
 * encoding provider, fills the decode table from encodeTable and caches CoreCount, so the codec
 * and SetCPU depend on it running first. SystemCheckAsync finds every loaded ISystemCheck type
 * through GetTypesWithInterface, runs the enabled ones in parallel and folds their results into
 * the nested SystemCheckResult, whose ToString renders a grouped report.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NX_LiteShareLibrary;
using NX_SystemCheck;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Grpc.Core;
using JalsaZo.Extension;

public static class ShareLibraryExtension
{
    /// <summary>
    /// Win32 call that sets which cores the given thread may run on and returns the previous mask;
    /// SetCPU passes a single-bit mask.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = false)]
    private static extern UIntPtr SetThreadAffinityMask(IntPtr hThread, UIntPtr dwThreadAffinityMask);

    /// <summary>
    /// Returns a pseudo-handle that always refers to the calling thread, so the affinity change
    /// applies to whichever thread calls SetCPU.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = false)]
    private static extern IntPtr GetCurrentThread();

    /// <summary>
    /// Reports the core the calling thread is running on at the moment of the call.
    /// </summary>
    [DllImport("Kernel32.dll")]
    [SuppressUnmanagedCodeSecurity]
    public static extern int GetCurrentProcessorNumber();


    /// <summary>
    /// Turns a core index into a one-bit affinity mask; an index below 0 or at or above CoreCount
    /// falls back to core 0. Example: id 3 gives 1UL &lt;&lt; 3 = 8 (binary 1000), id -1 gives 1.
    /// </summary>
    private static ulong ToCpuID(int id)
    {
        long result = 0;
        if (id < 0 || id >= CoreCount)
        {
            id = 0;
        }

        return (ulong)result | 1UL << id;
    }


    /// <summary>
    /// Lists this process's network connections by piping netstat output through findstr in a
    /// hidden cmd.exe, matching lines that end with the current process ID; any failure is logged
    /// and its message is returned in place of the list.
    /// </summary>
    public static string ShowConnection()
    {
        try
        {
            var result = string.Empty;
            using (var p = new Process())
            {
                p.StartInfo.FileName = "cmd.exe";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.RedirectStandardInput = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.StartInfo.CreateNoWindow = true;


                var pid = Process.GetCurrentProcess().Id.ToString();
                var commamd = $" netstat -ano | findstr /E \"{pid}\" ";
                p.Start();
                // The trailing "exit" ends the shell, so reading standard output to its end
                // returns instead of waiting on an open prompt.
                p.StandardInput.WriteLine(commamd);
                p.StandardInput.WriteLine("exit");
                var str = System.IO.SystemIOEx.FortifyReadToEnd(p.StandardOutput);

                // cmd echoes the typed command into its output, so lines containing the command
                // text are dropped, and only non-empty lines containing the PID are kept.
                result = string.Join(Environment.NewLine, str.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Where(x => !x.Contains(commamd) && x.Contains(pid)));
            }
            return result;
        }
        catch (Exception e)
        {
            e.LogException();
            return e.Message;
        }
    }

    /// <summary>
    /// Forces both methods to be compiled with PrepareMethod, then copies the pointer-sized value
    /// one slot past the start of the replacement's runtime method handle data over the same slot
    /// of the original; this depends on the runtime's internal method descriptor layout, and the
    /// slot is 8 or 4 bytes according to process bitness.
    /// </summary>
    public static unsafe void Replace(this MethodInfo original, MethodInfo replacement)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(original.MethodHandle);
        System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(replacement.MethodHandle);

        if (IntPtr.Size == 8)
        {
            var pReplacement = (ulong*)replacement.MethodHandle.Value.ToPointer() + 1;
            var pOriginal = (ulong*)original.MethodHandle.Value.ToPointer() + 1;
            *pOriginal = *pReplacement;
        }
        else
        {
            var pReplacement = (uint*)replacement.MethodHandle.Value.ToPointer() + 1;
            var pOriginal = (uint*)original.MethodHandle.Value.ToPointer() + 1;
            *pOriginal = *pReplacement;
        }
    }

    /// <summary>
    /// Loads every .dll beside the running executable into the current AppDomain so later
    /// reflection scans such as GetTypesWithInterface can see their types; one file failing to load
    /// is swallowed and the rest still load, while a failure listing the folder is logged.
    /// </summary>
    public static void LoadAllAssembly()
    {
        try
        {
            foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Platform.取得當前執行程式的所在路徑())).Where(x => Path.GetExtension(x) == ".dll"))
            {
                try
                {
                    Assembly.LoadFrom(file);
                }
                catch (Exception loadException)
                {
                    System.Ex.FortifyEmpty(loadException);
                }
            }
        }
        catch (Exception e)
        {
            e.LogException();
        }
    }

    /// <summary>
    /// Builds one instance of every loaded type implementing ISystemCheck, runs the enabled ones
    /// concurrently, and returns their details along with the most severe level found; with no
    /// types the result keeps its default level None and an empty list.
    /// </summary>
    public static async Task<SystemCheckResult> SystemCheckAsync()
    {
        var result = new SystemCheckResult();
        try
        {
            // Only assemblies already loaded are scanned, so DLLs not yet loaded (for example by
            // LoadAllAssembly) contribute no checks.
            var types = typeof(ISystemCheck).GetTypesWithInterface().ToList();

            var tasks = types.QuickSelect(async (x, i, c) =>
            {
                try
                {
                    // Needs a public parameterless constructor; abstract types or types without
                    // one throw here and are recorded by the catch below as an Error entry named
                    // by the type's full name.
                    var interfaceObj = (ISystemCheck)Activator.CreateInstance(x);
                    if (!interfaceObj.IsEnable)
                    {
                        // Disabled checks still appear in the details, marked LogLevel.None so
                        // they never raise the overall level.
                        return (x, interfaceObj.檢查項目名稱, new SystemCheckDetail() { 訊息 = "不須檢驗", 檢查結果 = LogLevel.None });
                    }
                    else
                    {
                        return (x, interfaceObj.檢查項目名稱, await interfaceObj.CheckAsync());
                    }
                }
                catch (Exception e)
                {
                    e.LogException();
                    return (x, x.FullName, new SystemCheckDetail() { 檢查結果 = LogLevel.Error, 訊息 = "檢查發生Exceptionf請查看Log" });
                }
            }).ToArray();
            var taskResults = await Task.WhenAll(tasks);

            if (taskResults.Length == 0)
            {
                return result;
            }

            //找出其中最嚴重的問題
            var level = taskResults.Select(x => x.Item3.檢查結果 != LogLevel.None ? (int)x.Item3.檢查結果 : -1).Max();

            if (level != -1)
            {
                result.最高警示等級 = (LogLevel)level;
            }
            result.檢查明細.AddRange(taskResults);
            return result;
        }
        catch (Exception e)
        {
            // A failure outside the per-type handlers (for example during the type scan) is kept
            // on the result and forces the level to Error.
            result.Exception = e;

            result.最高警示等級 = LogLevel.Error;
            e.LogException("", "SystemCheck");

        }
        return result;
    }
    /// <summary>
    /// 收集定義的介面所屬型別
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    public static IEnumerable<Type> GetTypesWithInterface(this Type type)
    {
        // Lazy query over every loaded assembly that matches types whose implemented interfaces
        // include exactly the given type; it is re-run on each enumeration. An assembly whose
        // GetTypes throws is skipped whole, and a type whose interfaces cannot be read is skipped
        // alone.
        return AppDomain.CurrentDomain.GetAssemblies().
            SelectMany(x =>
            {
                try
                {
                    return x.GetTypes().Where(t =>
                    {
                        try
                        {
                            return t.GetInterfaces().Any(i => i == type);
                        }
                        catch
                        {
                            return false;
                        }
                    });
                }
                catch
                {
                    return Enumerable.Empty<Type>();
                }
            });
    }

    /// <summary>
    /// Rewrites the service name baked into a generated gRPC binding so the service is exposed
    /// under newServiceName; returns false when the outermost base class of T below object has no
    /// BindServiceMethodAttribute.
    /// </summary>
    public static bool ReplaceGrpcServiceName<T>(string newServiceName)
    {
        var t = typeof(T);
        // Walks up to the topmost base class below object, which is where the attribute is looked
        // for.
        while (t.BaseType != default && t.BaseType != typeof(object))
        {
            t = t.BaseType;
        }
        var attr = t.GetCustomAttribute<BindServiceMethodAttribute>();
        if (attr == null)
        {
            return false;
        }
        var bindType = attr.BindType;

        // Collects the static non-public fields whose names start with "__Method_" on the bind
        // type; each is expected to hold a method descriptor with private name, fullName and
        // serviceName fields.
        var methods = bindType.GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(x => x.Name.StartsWith("__Method_")).ToList();

        var stringBuilder = new List<string>();

        foreach (var item in methods)
        {
            var value = bindType.CreateGetter<object>(item).Invoke();

            var nameGetter = value.GetType().GetField("name", BindingFlags.NonPublic | BindingFlags.Instance).CreateGetter<object, string>();
            var fullNameGetter = value.GetType().GetField("fullName", BindingFlags.NonPublic | BindingFlags.Instance).CreateGetter<object, string>();

            var serviceNameSetter = value.GetType().GetField("serviceName", BindingFlags.NonPublic | BindingFlags.Instance).CreateSetter<object, string>();
            var nameSetter = value.GetType().GetField("name", BindingFlags.NonPublic | BindingFlags.Instance).CreateSetter<object, string>();
            var fullNameSetter = value.GetType().GetField("fullName", BindingFlags.NonPublic | BindingFlags.Instance).CreateSetter<object, string>();


            // The old full name is read before the setters run so the log can show the
            // before-and-after pair.
            var oldValue = fullNameGetter(value);
            serviceNameSetter(value, newServiceName);

            // The full name is rebuilt as "/service/method". Example: newServiceName "Orders" and
            // method name "Get" give "/Orders/Get".
            fullNameSetter(value, $"/{newServiceName}/{nameGetter(value)}");

            stringBuilder.Add($"[{oldValue}] -> [{fullNameGetter(value)}]");
        }
        Extension.Log(LogLevel.Information, $"自訂ServiceName{Environment.NewLine}[{typeof(T).FullName}]{Environment.NewLine}{stringBuilder.StringJoin()}", nameof(ReplaceGrpcServiceName));
        return true;
    }

    /// <summary>
    /// Emits a dynamic method (skipVisibility true, so non-public fields are reachable) that stores
    /// its second argument into the field; for a static field the first argument is ignored. The
    /// method name is only a label built from the reflected type and field name.
    /// </summary>
    public static Action<T> CreateSetter<T>(this Type type, FieldInfo field)
    {
        try
        {
            var methodName = field.ReflectedType.FullName + ".set_" + field.Name;
            var setterMethod = new DynamicMethod(methodName, null, new Type[2] { type, typeof(T) }, true);
            var gen = setterMethod.GetILGenerator();
            if (field.IsStatic)
            {
                gen.Emit(OpCodes.Ldarg_1);
                gen.Emit(OpCodes.Stsfld, field);
            }
            else
            {
                gen.Emit(OpCodes.Ldarg_0);
                gen.Emit(OpCodes.Ldarg_1);
                gen.Emit(OpCodes.Stfld, field);
            }
            gen.Emit(OpCodes.Ret);
            return (Action<T>)setterMethod.CreateDelegate(typeof(Action<T>));
        }
        catch (Exception e)
        {
            throw;
        }
    }

    /// <summary>
    /// Emits a dynamic method that loads the field's value and returns it as T; for a static field
    /// only the static load is emitted, otherwise argument 0 is used as the instance.
    /// </summary>
    public static Func<T> CreateGetter<T>(this Type type, FieldInfo field)
    {
        string methodName = field.ReflectedType.FullName + ".get_" + field.Name;
        DynamicMethod getterMethod = new DynamicMethod(methodName, typeof(T), new Type[1] { type }, true);
        ILGenerator gen = getterMethod.GetILGenerator();
        if (field.IsStatic)
        {
            gen.Emit(OpCodes.Ldsfld, field);
        }
        else
        {
            gen.Emit(OpCodes.Ldarg_0);
            gen.Emit(OpCodes.Ldfld, field);
        }
        gen.Emit(OpCodes.Ret);
        return (Func<T>)getterMethod.CreateDelegate(typeof(Func<T>));
    }
    /// <summary>
    /// Same as the Type-based getter, but the declared parameter type is S, so callers pass the
    /// instance as S and get the field value typed as T.
    /// </summary>
    public static Func<S, T> CreateGetter<S, T>(this FieldInfo field)
    {
        var type = typeof(S);
        string methodName = field.ReflectedType.FullName + ".get_" + field.Name;
        DynamicMethod getterMethod = new DynamicMethod(methodName, typeof(T), new Type[1] { type }, true);
        ILGenerator gen = getterMethod.GetILGenerator();

        if (field.IsStatic)
        {
            gen.Emit(OpCodes.Ldsfld, field);
        }
        else
        {
            gen.Emit(OpCodes.Ldarg_0);
            gen.Emit(OpCodes.Ldfld, field);
        }

        gen.Emit(OpCodes.Ret);

        return (Func<S, T>)getterMethod.CreateDelegate(typeof(Func<S, T>));
    }
    /// <summary>
    /// Emits a two-argument setter: the first argument is the instance (ignored for static fields)
    /// and the second is the value stored into the field.
    /// </summary>
    public static Action<S, T> CreateSetter<S, T>(this FieldInfo field)
    {
        try
        {
            var methodName = field.ReflectedType.FullName + ".set_" + field.Name;
            var setterMethod = new DynamicMethod(methodName, null, new Type[2] { typeof(S), typeof(T) }, true);
            var gen = setterMethod.GetILGenerator();
            if (field.IsStatic)
            {
                gen.Emit(OpCodes.Ldarg_1);
                gen.Emit(OpCodes.Stsfld, field);
            }
            else
            {
                gen.Emit(OpCodes.Ldarg_0);
                gen.Emit(OpCodes.Ldarg_1);
                gen.Emit(OpCodes.Stfld, field);
            }
            gen.Emit(OpCodes.Ret);
            return (Action<S, T>)setterMethod.CreateDelegate(typeof(Action<S, T>));
        }
        catch (Exception e)
        {
            throw e;
        }
    }
    /// <summary>
    /// Wraps a protobuf message in a well-known Any, which carries the message's type URL with its
    /// serialized bytes.
    /// </summary>
    public static Google.Protobuf.WellKnownTypes.Any Pack(this Google.Protobuf.IMessage message)
    {
        return Google.Protobuf.WellKnownTypes.Any.Pack(message);
    }

    /// <summary>
    /// Blocks until the task completes and returns its result; the await runs inside Task.Run on a
    /// thread pool thread, so its continuation does not need the blocked caller's synchronization
    /// context.
    /// </summary>
    public static T SafeResult<T>(this Task<T> task, int rateMs = 100)
    {
        return Task.Run(async () =>
        {
            return await task;
        }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Blocks by polling a completion flag every rateMs milliseconds, then rethrows any exception
    /// the task produced. Example: with rateMs 100, completion is noticed up to about 100 ms after
    /// the task finishes.
    /// </summary>
    public static void SafeResult(this Task task, int rateMs = 100)
    {
        bool hasResult = false;
        Exception e = null;
        Task.Run(async () =>
        {
            try
            {
                await task;
            }
            catch (Exception v)
            {
                e = v;
            }
            finally
            {
                // Set in finally so the wait loop ends whether the task succeeded or failed; e is
                // assigned before the flag, so it is visible once the loop exits.
                hasResult = true;
            }
        });
        while (!hasResult)
        {
            Thread.Sleep(rateMs);
        }
        if (e != null)
        {
            throw e;
        }
    }

    public static Task<TResult> FromResult<TResult>(this TResult result)
    {
        return Task.FromResult(result);
    }

    /// <summary>
    /// Logs to the "SYS-JOB" channel with the calling member's name supplied by the compiler as the
    /// function.
    /// </summary>
    public static void SysLog(this LogLevel level, string message, [CallerMemberName]string caller = "")
    {
        Extension.LogAllWithNow(logLevel: level
            , message: message
            , function: caller, channel: "SYS-JOB");
    }

    /// <summary>
    /// Same as SysLog but also tags the entry with group as its identity.
    /// </summary>
    public static void SysLogGroup(this LogLevel level, string group, string message, [CallerMemberName]string caller = "")
    {
        Extension.LogAllWithNow(logLevel: level
            , message: message
            , identity: group
            , function: caller, channel: "SYS-JOB");
    }

    /// <summary>
    /// Alphabet of 32 distinct symbols for the 5-bit codec; a symbol's position is its 5-bit value,
    /// and decodeTable is built from it in the static constructor.
    /// </summary>
    private static readonly string encodeTable = "ABCDEFGHIJKLMNOPQRSTUVWXYZ124578";
    /// <summary>
    /// Fills the unused tail of a final 8-character block; it is not in encodeTable, so the decoder
    /// can find where real data ends.
    /// </summary>
    private const char padding = '0';
    /// <summary>
    /// Maps a character code (0-127) back to its 5-bit value; characters not in encodeTable map to
    /// 0.
    /// </summary>
    private static byte[] decodeTable;
    /// <summary>
    /// Filled from Environment.ProcessorCount in the static constructor and used by ToCpuID as the
    /// upper bound for core indices.
    /// </summary>
    public static readonly int CoreCount = 0;
    //安全使用
    public static void SetCPU(int core)
    {
        try
        {
            // Only the calling thread is affected; the previous mask returned by the call is
            // discarded.
            SetThreadAffinityMask(GetCurrentThread(), new UIntPtr(ToCpuID(core)));
        }
        catch (Exception e)
        {
            e.LogException($"{core}");
        }
    }

    /// <summary>指出指定的字串是否為 null、空字串 ("")，或僅包含空白字元。</summary>
    /// <returns>如果 value 參數為 null、是空字串 ("")，或只包含空白字元，則為 true。否則為 false。</returns>
    public static bool IsNullOrWhiteSpace(this string s)
    {
        return string.IsNullOrWhiteSpace(s);
    }
    /// <summary>
    /// string Array 合併成一行string 每行char.NewLine
    /// </summary>
    /// <param name="strings"></param>
    /// <returns></returns>
    public static string StringJoin(this IEnumerable<string> strings)
    {
        // Joins with Environment.NewLine, so each string ends up on its own line.
        return StringJoin(strings, Environment.NewLine);
    }

    /// <summary>
    /// string Array 合併成一行string 每行有特定分隔符號
    /// </summary>
    /// <param name="strings"></param>
    /// <param name="separator"></param>
    /// <returns></returns>
    public static string StringJoin(this IEnumerable<string> strings, string separator)
    {
        return string.Join(separator, strings);
    }

    /// <summary>
    /// 取得設定中Connect
    /// </summary>
    /// <param name="configuration"></param>
    /// <returns></returns>
    public static string ReadConnectString(this IConfiguration configuration, string name)
    {
        // Reads the named setting and, unless it already looks like a plain connection string,
        // decodes it from the 32-symbol encoding; a missing setting gives null and the IndexOf
        // call in StringToConnectString throws.
        return configuration.GetValue<string>(name).StringToConnectString();
    }

    /// <summary>
    /// Encodes text with src, converts the bytes to dst, then decodes with dst; characters dst
    /// cannot represent are replaced by dst's fallback. Legacy code pages are available because the
    /// static constructor registers the code-page provider.
    /// </summary>
    public static string EncodingConvert(this Encoding src, Encoding dst, string text)
    {
        return dst.GetString(Encoding.Convert(src, dst, src.GetBytes(text)));
    }

    /// <summary>
    /// Inverse of Encode32: decodes the 5-bit symbols to bytes and reads them as UTF-8.
    /// </summary>
    public static string Decode32(this string input)
    {
        return Encoding.UTF8.GetString(GetBytesFromBase32(input));
    }

    /// <summary>
    /// Pins both arrays and copies srclength bytes from srcStartIndex to dstStartIndex; the
    /// destination size passed to MemoryCopy is srclength, so only the arrays' own lengths bound
    /// the range.
    /// </summary>
    public static unsafe void Copy(this byte[] srcArray, long srcStartIndex, long srclength, byte[] dstArray, long dstStartIndex)
    {
        fixed (byte* pSrc = srcArray, pDst = dstArray)
        {
            Buffer.MemoryCopy(pSrc + srcStartIndex, pDst + dstStartIndex, srclength, srclength);
        }
    }
    /// <summary>
    /// Null or empty input becomes string.Empty; the runtime intern pool then returns one shared
    /// instance for equal strings.
    /// </summary>
    public static string InternString(this string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            value = string.Empty;
        }
        return string.Intern(value);
    }


    /// <summary>
    /// A value containing "Data Source" (any case) is returned as is; anything else is taken as
    /// Encode32 output and decoded, which yields an empty string if decoding fails.
    /// </summary>
    public static string StringToConnectString(this string connectString)
    {
        if (connectString.IndexOf("Data Source", StringComparison.OrdinalIgnoreCase) < 0)
        {
            return connectString.Decode32();
        }
        return connectString;
    }


    /// <summary>
    /// 取得設定中Connect
    /// </summary>
    /// <param name="configuration"></param>
    /// <returns></returns>
    public static IEnumerable<string> ReadConnectStrings(this IConfiguration configuration, string name)
    {
        // Same rule as ReadConnectString, applied to each child value of the named section.
        return configuration.GetSection(name).GetChildren().Select(x => x.Value.StringToConnectString());
    }

    /// <summary>
    /// Wraps a synchronous action as an AsyncAction that runs it and returns an already completed
    /// task; a null action becomes a no-op.
    /// </summary>
    public static AsyncAction ToAsyncAction(this Action action)
    {
        return new AsyncAction(() =>
        {
            action?.Invoke();

            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// encodeTable's field initializer runs before this body, so the table is ready when the decode
    /// table is filled. Example: the symbol at position 5 of encodeTable gets decodeTable value 5.
    /// </summary>
    static ShareLibraryExtension()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        decodeTable = new byte[128];
        byte b = 0;
        while (b < encodeTable.Length)
        {
            decodeTable[encodeTable[(byte)b]] = b;
            b++;
        }
        CoreCount = Environment.ProcessorCount;
    }

    /// <summary>
    /// Encodes the string's UTF-8 bytes with the 32-symbol codec.
    /// </summary>
    public static string Encode32(this string input)
    {
        return GetBase32FromBytes(Encoding.UTF8.GetBytes(input));
    }

    /// <summary>
    /// Packs each 5 input bytes (40 bits) into 8 symbols of 5 bits, high bits first; a trailing 1,
    /// 2, 3 or 4 bytes become 2, 4, 5 or 7 symbols plus 6, 4, 3 or 1 padding characters, so the
    /// output length is always a multiple of 8. Empty input gives an empty string.
    /// </summary>
    public static string GetBase32FromBytes(byte[] input)
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        int num = input.Length % 5;
        int num2 = input.Length - num;
        for (int i = 0; i < num2; i += 5)
        {
            int num3 = (int)input[i];
            int num4 = (int)input[i + 1];
            int num5 = (int)input[i + 2];
            int num6 = (int)input[i + 3];
            int num7 = (int)input[i + 4];
            // Each symbol takes the next 5 bits across byte boundaries; & 31 keeps the low 5 bits
            // of the shifted value.
            stringBuilder.Append(encodeTable[num3 >> 3 & 31]);
            stringBuilder.Append(encodeTable[(num3 << 2 | num4 >> 6) & 31]);
            stringBuilder.Append(encodeTable[num4 >> 1 & 31]);
            stringBuilder.Append(encodeTable[(num4 << 4 | num5 >> 4) & 31]);
            stringBuilder.Append(encodeTable[(num5 << 1 | num6 >> 7) & 31]);
            stringBuilder.Append(encodeTable[num6 >> 2 & 31]);
            stringBuilder.Append(encodeTable[(num6 << 3 | num7 >> 5) & 31]);
            stringBuilder.Append(encodeTable[num7 & 31]);
        }
        switch (num)
        {
            case 1:
                {
                    int num8 = (int)input[num2];
                    stringBuilder.Append(encodeTable[num8 >> 3 & 31]);
                    // Example: a single byte 255 gives indices 255 >> 3 = 31 and (255 << 2) & 31 =
                    // 28, followed by six padding characters.
                    stringBuilder.Append(encodeTable[num8 << 2 & 31]);
                    stringBuilder.Append(padding).Append(padding).Append(padding).Append(padding).Append(padding).Append(padding);
                    break;
                }
            case 2:
                {
                    int num9 = (int)input[num2];
                    int num10 = (int)input[num2 + 1];
                    stringBuilder.Append(encodeTable[num9 >> 3 & 31]);
                    stringBuilder.Append(encodeTable[(num9 << 2 | num10 >> 6) & 31]);
                    stringBuilder.Append(encodeTable[num10 >> 1 & 31]);
                    stringBuilder.Append(encodeTable[num10 << 4 & 31]);
                    stringBuilder.Append(padding).Append(padding).Append(padding).Append(padding);
                    break;
                }
            case 3:
                {
                    int num11 = (int)input[num2];
                    int num12 = (int)input[num2 + 1];
                    int num13 = (int)input[num2 + 2];
                    stringBuilder.Append(encodeTable[num11 >> 3 & 31]);
                    stringBuilder.Append(encodeTable[(num11 << 2 | num12 >> 6) & 31]);
                    stringBuilder.Append(encodeTable[num12 >> 1 & 31]);
                    stringBuilder.Append(encodeTable[(num12 << 4 | num13 >> 4) & 31]);
                    stringBuilder.Append(encodeTable[num13 << 1 & 31]);
                    stringBuilder.Append(padding).Append(padding).Append(padding);
                    break;
                }
            case 4:
                {
                    int num14 = (int)input[num2];
                    int num15 = (int)input[num2 + 1];
                    int num16 = (int)input[num2 + 2];
                    int num17 = (int)input[num2 + 3];
                    stringBuilder.Append(encodeTable[num14 >> 3 & 31]);
                    stringBuilder.Append(encodeTable[(num14 << 2 | num15 >> 6) & 31]);
                    stringBuilder.Append(encodeTable[num15 >> 1 & 31]);
                    stringBuilder.Append(encodeTable[(num15 << 4 | num16 >> 4) & 31]);
                    stringBuilder.Append(encodeTable[(num16 << 1 | num17 >> 7) & 31]);
                    stringBuilder.Append(encodeTable[num17 >> 2 & 31]);
                    stringBuilder.Append(encodeTable[num17 << 3 & 31]);
                    stringBuilder.Append(padding);
                    break;
                }
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Decodes every 8-character block but the last in the loop, then reads the number of bytes in
    /// the last block from where padding starts (third, fifth, sixth or eighth character gives 1,
    /// 2, 3 or 4 bytes; none gives 5). Input shorter than 8 characters or containing a character
    /// code of 128 or more throws inside the try, is logged, and yields an empty array.
    /// </summary>
    public static byte[] GetBytesFromBase32(string input)
    {
        try
        {
            System.Collections.Generic.List<byte> list = new System.Collections.Generic.List<byte>();
            int num = input.Length;
            int i = 0;
            int num2 = num - 8;
            for (; i < num2; i += 8)
            {
                byte b = decodeTable[input[i]];
                byte b2 = decodeTable[input[i + 1]];
                byte b3 = decodeTable[input[i + 2]];
                byte b4 = decodeTable[input[i + 3]];
                byte b5 = decodeTable[input[i + 4]];
                byte b6 = decodeTable[input[i + 5]];
                byte b7 = decodeTable[input[i + 6]];
                byte b8 = decodeTable[input[i + 7]];
                // Casting to byte drops bits shifted above the low 8, so each output byte keeps
                // only its own bits.
                list.Add((byte)((int)b << 3 | b2 >> 2));
                list.Add((byte)((int)b2 << 6 | (int)b3 << 1 | b4 >> 4));
                list.Add((byte)((int)b4 << 4 | b5 >> 1));
                list.Add((byte)((int)b5 << 7 | (int)b6 << 2 | b7 >> 3));
                list.Add((byte)((int)b7 << 5 | (int)b8));
            }
            char c = input[num - 8];
            char c2 = input[num - 7];
            char c3 = input[num - 6];
            char c4 = input[num - 5];
            char c5 = input[num - 4];
            char c6 = input[num - 3];
            char c7 = input[num - 2];
            char c8 = input[num - 1];
            // Example: indices 31 and 28 followed by padding give (31 << 3) | (28 >> 2) = 248 | 7
            // = 255, reversing the single-byte encode example.
            if (c3 == padding)
            {
                byte b9 = decodeTable[c];
                byte b10 = decodeTable[c2];
                list.Add((byte)((int)b9 << 3 | b10 >> 2));
            }
            else if (c5 == padding)
            {
                byte b11 = decodeTable[c];
                byte b12 = decodeTable[c2];
                byte b13 = decodeTable[c3];
                byte b14 = decodeTable[c4];
                list.Add((byte)((int)b11 << 3 | b12 >> 2));
                list.Add((byte)((int)b12 << 6 | (int)b13 << 1 | b14 >> 4));
            }
            else if (c6 == padding)
            {
                byte b15 = decodeTable[c];
                byte b16 = decodeTable[c2];
                byte b17 = decodeTable[c3];
                byte b18 = decodeTable[c4];
                byte b19 = decodeTable[c5];
                list.Add((byte)((int)b15 << 3 | b16 >> 2));
                list.Add((byte)((int)b16 << 6 | (int)b17 << 1 | b18 >> 4));
                list.Add((byte)((int)b18 << 4 | b19 >> 1));
            }
            else if (c8 == padding)
            {
                byte b20 = decodeTable[c];
                byte b21 = decodeTable[c2];
                byte b22 = decodeTable[c3];
                byte b23 = decodeTable[c4];
                byte b24 = decodeTable[c5];
                byte b25 = decodeTable[c6];
                byte b26 = decodeTable[c7];
                list.Add((byte)((int)b20 << 3 | b21 >> 2));
                list.Add((byte)((int)b21 << 6 | (int)b22 << 1 | b23 >> 4));
                list.Add((byte)((int)b23 << 4 | b24 >> 1));
                list.Add((byte)((int)b24 << 7 | (int)b25 << 2 | b26 >> 3));
            }
            else
            {
                byte b27 = decodeTable[c];
                byte b28 = decodeTable[c2];
                byte b29 = decodeTable[c3];
                byte b30 = decodeTable[c4];
                byte b31 = decodeTable[c5];
                byte b32 = decodeTable[c6];
                byte b33 = decodeTable[c7];
                byte b34 = decodeTable[c8];
                list.Add((byte)((int)b27 << 3 | b28 >> 2));
                list.Add((byte)((int)b28 << 6 | (int)b29 << 1 | b30 >> 4));
                list.Add((byte)((int)b30 << 4 | b31 >> 1));
                list.Add((byte)((int)b31 << 7 | (int)b32 << 2 | b33 >> 3));
                list.Add((byte)((int)b33 << 5 | (int)b34));
            }
            return list.ToArray();
        }
        catch (Exception ex)
        {
            ex.LogException();
        }
        return new byte[0];
    }
    /// <summary>
    /// XORs all bytes together; empty input gives 0, and null input is logged and also gives 0.
    /// Example: {0x0F, 0xF0} gives 0xFF, while {5, 5} gives 0.
    /// </summary>
    public static byte GetCheckSum(this byte[] input)
    {
        byte b = 0;
        try
        {
            if (input != null)
            {
                for (int i = 0; i < input.Length; i++)
                {
                    b ^= input[i];
                }
            }
            else
            {
                throw new Exception("input is null");
            }
        }
        catch (Exception ex)
        {
            ex.LogException();
        }
        return b;
    }

    /// <summary>
    /// 取的唯一的Struct實體 增加比較節省記憶體
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public static object Intern<T>(this T value) where T : struct
    {
        // Returns the object held by the per-type StructCacheObj cache for this value, created by
        // that cache when missing.
        return StructCacheClear.StructCacheObj<T>.GetOrCreateObj(value);
    }

    /// <summary>
    /// 取的唯一的String實體，只負責拉出到外部，不會監控改變
    /// </summary>
    /// <param name="value"></param>
    /// <returns></returns>
    public static object Intern(this string value)
    {
        // Null and empty are normalized to string.Empty before the cache lookup, so they share one
        // entry.
        if (string.IsNullOrEmpty(value))
        {
            value = string.Empty;
        }
        return StructCacheClear.StructCacheObj<string>.GetOrCreateObj(value);
    }

    /// <summary>
    /// Returns the name of the calling member, filled in by the compiler; the receiver is ignored.
    /// </summary>
    public static string FunctionName(this object a, [CallerMemberName] string functionName = "")
    {
        return functionName;
    }
    /// <summary>
    /// Aggregated outcome of SystemCheckAsync: the highest level, the per-check details as (type,
    /// check name, detail), and any exception from the run itself.
    /// </summary>
    public sealed class SystemCheckResult
    {
        public Exception Exception { get; set; }

        public override string ToString()
        {
            return nx().StringJoin();
        }

        private IEnumerable<string> nx()
        {
            // None must be tested first: numerically it is above Information and would otherwise
            // take the abnormal branch.
            if (this.最高警示等級 == LogLevel.None)
            {
                yield return "沒有需要檢查的系統";
            }
            else if (this.最高警示等級 > LogLevel.Information)
            {
                yield return "系統檢查發現異常!";
                if (Exception != null)
                {
                    yield return "檢查過程發生Exception";
                    yield return ny(Exception).StringJoin();
                }
            }
            else
            {
                yield return "系統檢查一切正常";
            }

            // Details are ordered by severity with None ranked lowest, then by check name, and
            // grouped by level; Error and Critical share one heading, Trace, Debug and Information
            // fall to the default heading, and every group except None ends with a separator line.
            foreach (var item in 檢查明細.OrderByDescending(x => x.Item3.檢查結果 != LogLevel.None ? (int)x.Item3.檢查結果 : -1).ThenBy(x => x.Item2).GroupByToDictionary(x => x.Item3.檢查結果, x => x.ToList()))
            {
                switch (item.Key)
                {
                    case LogLevel.Error:
                    case LogLevel.Critical:
                        yield return "異常檢驗項目";
                        break;
                    case LogLevel.Warning:
                        yield return "注意檢驗項目";
                        break;
                    case LogLevel.None:
                        yield return "無須檢驗項目";
                        break;
                    default:
                        yield return "正常檢驗項目";
                        break;
                }
                foreach (var detailInfo in item.Value)
                {
                    yield return $"名稱[{detailInfo.Item2}({detailInfo.Item1.FullName})] 訊息:[{detailInfo.Item3.訊息}]";
                }
                if (item.Key != LogLevel.None)
                {
                    yield return "-------------------------------------";
                }
            }
        }
        /// <summary>
        /// Emits three lines (type, message, stack trace) for the exception and each inner
        /// exception, numbered from 1; the set of visited exceptions stops the walk if the inner
        /// chain loops back. Example: one outer with one inner gives six lines, tagged [1] and [2].
        /// </summary>
        internal static IEnumerable<string> ny(Exception e)
        {
            HashSet<Exception> hash = new HashSet<Exception>();
            var ex = e;
            int step = 1;

            do
            {
                yield return $"[{step}]ExceptionType : [{ex.GetType().FullName}]";
                yield return $"[{step}]Message : [{ex.Message}]";
                yield return $"[{step}]StackTrace : [{ex.StackTrace}]";
                hash.Add(ex);
                ex = ex.InnerException;
                step++;
            } while (ex != null && !hash.Contains(ex));
        }

        /// <summary>
        /// Starts at None, which ToString reports as nothing to check.
        /// </summary>
        private LogLevel _最高警示等級 = LogLevel.None;
        /// <summary>
        /// 檢查結果
        /// </summary>
        public LogLevel 最高警示等級
        {
            get
            {
                return _最高警示等級;
            }
            set
            {
                _最高警示等級 = value;
            }
        }

        /// <summary>
        /// Each entry is (implementing type, check name, detail); SystemCheckAsync appends all
        /// results here in the order Task.WhenAll returns them.
        /// </summary>
        private List<(Type, string, SystemCheckDetail)> _檢查明細 = new List<(Type, string, SystemCheckDetail)>();
        /// <summary>
        /// 檢查結果
        /// </summary>
        public List<(Type, string, SystemCheckDetail)> 檢查明細
        {
            get
            {
                return _檢查明細;
            }
            set
            {
                _檢查明細 = value;
            }
        }
    }

    /// <summary>
    /// Formats bytes as "0x" followed by two hex digits per byte, with midStr between pairs; null
    /// and empty inputs return fixed messages instead. Example: {0x1A, 0x2B} gives "0x1A2B", or
    /// "0x1A 2B" with midStr " ".
    /// </summary>
    public static string ToHex(this byte[] binary,string midStr="") //byte陣列轉換16進位字串
    {

        if (binary == null)
        {
            return "Null Binary";
        }

        if (binary.Length == 0)
        {
            return "Binary length is 0";
        }

        return "0x" + BitConverter.ToString(binary).Replace("-", midStr);

    }

    /// <summary>
    /// Parses two characters at a time as one hex byte, so the input needs no prefix or separators
    /// and an even length; with an odd length the last Substring throws. Example: "1A2B" gives
    /// {0x1A, 0x2B}.
    /// </summary>
    public static byte[] HexToByte(this string BinaryString) //16進位字串轉換成byte陣列
    {
        var arrayBinary = new List<byte>();

        for (var index = 0; index < BinaryString.Length; index += 2)
        {
            arrayBinary.Add(Convert.ToByte(BinaryString.Substring(index, 2), 16));
        }

        return arrayBinary.ToArray();
    }
}
