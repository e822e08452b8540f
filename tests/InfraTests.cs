/*
 * Exercises the shared infrastructure library against real files, timers and threads: local logs,
 * the module registry, logging fan-out, schedules, client switching, work queues, request/reply
 * waiting, lockers and small helpers. Much of the library works on background threads, so many
 * tests poll with Wait.Until before asserting. Module registrations, the static logging sink,
 * Client's dictionaries and EasyLocalLog are static and outlive a single test. Tests therefore use
 * distinct keys and names so their results do not mix.
 */
using System.Collections.Concurrent;
using BusinessLogicLayer;
using BusinessLogicLayer.LogModule;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NX_LiteShareLibrary;
using NX_LiteShareLibrary.Schedule;
using NX_LiteShareLibrary.Switch;
using NX_ShareInterface;
using NX_SystemCheck;

namespace SolviMex.Tests;

static class Wait
{
    /// <summary>
    /// Polls done every 20 ms until it holds or ms elapses, then asserts once more, so a condition
    /// that turns true right at the deadline still passes; the default 5000 ms allows roughly 250
    /// polls.
    /// </summary>
    public static async Task Until(Func<bool> done, int ms = 5000)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (!done() && DateTime.Now < end)
            await Task.Delay(20);
        Assert.True(done(), "timed out");
    }
}

public class LocalLogTests
{
    [Fact]
    public async Task LocalLog_writes_keeps_and_clears_files()
    {
        // A fresh temporary folder per test keeps files from other runs out of the cleanup checks.
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Files are named prefix_MM_dd.txt; with 3 passed to the constructor, the test expects the
        // 10-day-old file to be removed and the 1-day-old one kept.
        var old = Path.Combine(dir, $"trade_{DateTime.Today.AddDays(-10):MM_dd}.txt");
        var kept = Path.Combine(dir, $"trade_{DateTime.Today.AddDays(-1):MM_dd}.txt");
        // This name also starts with "trade_" but belongs to another log, so cleanup must not
        // match on the prefix alone.
        var other = Path.Combine(dir, $"trade_x_{DateTime.Today:MM_dd}.txt");
        File.WriteAllText(old, "old");
        File.WriteAllText(kept, "kept");
        File.WriteAllText(other, "another log's file");

        using (var log = new NX_LiteShareLibrary.LocalLog.LocalLog("trade", 3, dir))
        {
            log.Write("第一行");
            log.Write("second", System.Text.Encoding.UTF8);
            var file = Path.Combine(dir, log.FileName);
            // Writes complete in the background, so the test waits for the second line rather than
            // reading at once.
            await Wait.Until(() => ReadShared(file).Contains("second"));
            Assert.Equal($"trade_{DateTime.Today:MM_dd}.txt", log.FileName);
        }
        // The cleanup results are checked only after the log has been disposed.
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(kept));
        Assert.True(File.Exists(other));
    }

    [Fact]
    public async Task A_disposed_LocalLog_no_longer_changes_file_at_its_reset_time()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The reset time lies 3 s ahead; the log is disposed before it comes, and the test then
        // waits until 4 s past it, about 7 s in all.
        var reset = DateTime.Now.AddSeconds(3);
        new NX_LiteShareLibrary.LocalLog.LocalLog("reset", 3, dir, reset.TimeOfDay).Dispose();
        // reset is normally today, so this also requires that creating and disposing a log without
        // writing leaves no file of that date.
        var afterReset = Path.Combine(dir, $"reset_{reset:MM_dd}.txt");
        await Task.Delay(reset.AddSeconds(4) - DateTime.Now);
        Assert.False(File.Exists(afterReset));
    }

    [Fact]
    public async Task EasyLocalLog_writes_under_a_real_Log_folder()
    {
        // A random 8-character suffix keeps files from earlier runs from matching the search
        // below.
        var name = "easy" + Guid.NewGuid().ToString("N")[..8];
        NX_LiteShareLibrary.LocalLog.EasyLocalLog.Log(name, "hello easy log");
        var dir = Path.Combine(AppContext.BaseDirectory, "Log");
        await Wait.Until(() => Directory.Exists(dir) && Directory.GetFiles(dir, name + "_*.txt").Any(f => ReadShared(f).Contains("hello easy log")));

        // Dispose writes what is still queued (EasyLocalLog stays disposed for the rest of the run)
        var lines = Enumerable.Range(0, 200).Select(i => $"queued line {i}").ToList();
        lines.ForEach(l => NX_LiteShareLibrary.LocalLog.EasyLocalLog.Log("q" + name, l));
        // Nothing is awaited between Dispose and the read, so any line still queued when Dispose
        // returns makes the assertion fail.
        NX_LiteShareLibrary.LocalLog.EasyLocalLog.Dispose();
        var text = string.Concat(Directory.GetFiles(dir, "q" + name + "_*.txt").Select(ReadShared));
        Assert.All(lines, l => Assert.Contains(l + Environment.NewLine, text));
    }

    /// <summary>
    /// Opens with FileShare.ReadWrite so a file the logger still holds open for writing can be
    /// read; a default read that shares only for reading would be refused.
    /// </summary>
    internal static string ReadShared(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(fs).ReadToEnd();
    }
}

public class ModuleRegistryTests
{
    public interface ICounterModule : IModule { IConfiguration Config { get; } int Id { get; } }
    class Counter : ICounterModule
    {
        static int next;
        /// <summary>
        /// A static counter gives every instance a distinct Id (1, 2, 3, …) for the whole run,
        /// which lets the test tell replacements apart.
        /// </summary>
        public int Id { get; } = Interlocked.Increment(ref next);
        public IConfiguration Config { get; private set; }
        public int IniCount;
        public void Ini(IConfiguration configuration) { Config = configuration; IniCount++; }
    }

    [Fact]
    public void RegisterModule_honours_both_modes_and_hands_on_the_configuration()
    {
        var cfg = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["a"] = "1" }).Build();
        // NullRegister under "k" creates the module and calls Ini with cfg once, as the next two
        // asserts check.
        LogicHandle.RegisterModule<ICounterModule>("k", () => new Counter(), RegisterMode.NullRegister, cfg);
        var first = ModuleHandle<ICounterModule>.TryGetInstance("k");
        Assert.Equal("1", first.Config["a"]);
        Assert.Equal(1, ((Counter)first).IniCount);

        // A second NullRegister under the same key is expected to keep the existing instance and
        // not call the factory's result into use.
        LogicHandle.RegisterModule<ICounterModule>("k", () => new Counter(), RegisterMode.NullRegister);
        Assert.Same(first, ModuleHandle<ICounterModule>.TryGetInstance("k"));

        // AlwaysRegister without a key replaces the default instance on every call, so the two Ids
        // must differ.
        LogicHandle.RegisterModule<ICounterModule>(() => new Counter(), RegisterMode.AlwaysRegister, cfg);
        var a = ModuleHandle<ICounterModule>.Instance;
        LogicHandle.RegisterModule<ICounterModule>(() => new Counter(), RegisterMode.AlwaysRegister, cfg);
        Assert.NotEqual(a.Id, ModuleHandle<ICounterModule>.Instance.Id);
        // The keyless registration is expected to be reachable under the empty key as well.
        Assert.Same(ModuleHandle<ICounterModule>.Instance, ModuleHandle<ICounterModule>.TryGetInstance(""));
        LogicHandle.RegisterModule<ICounterModule>("k", () => new Counter(), RegisterMode.AlwaysRegister, cfg);
        Assert.NotSame(first, ModuleHandle<ICounterModule>.TryGetInstance("k"));

        LogicHandle.RemoveModule<ICounterModule>("k");
        // ModuleHandle's registrations are static, so removing "k" also keeps later runs from
        // seeing this test's instance.
        Assert.False(ModuleHandle<ICounterModule>.TryGetInstance("k", out _));
    }
}

public class LoggingTests
{
    /// <summary>
    /// Records every log call as "level|function|message" so tests can match calls by exact text.
    /// </summary>
    class Sink : ILogModule, IObberaLogger, IEventLog
    {
        public readonly ConcurrentQueue<string> Lines = new();
        public void Ini(IConfiguration configuration) { }
        public bool IsEnable(LogLevel logLevel) => true;
        public void Log(LogLevel level, string functionName, string message, DateTime dateTime, object[] objects) => Lines.Enqueue($"{level}|{functionName}|{message}");
        /// <summary>
        /// Only 網路區域ip and 委託單號 are added to the record; the other arguments are ignored.
        /// </summary>
        public void Log(DateTime dateTime, string 系統name, string 系統ip, LogLevel level, string message, string 網路區域, string 網路區域ip, string 客戶編號, string 作業方式, string 使用者ip, string 委託單號, string 委託書號, double 帳號, string functionName, string 市場別, string 新舊刪改別, string 網路單號, string 後台用戶, string 策略結果, string pubKey, string company, string bucketId)
            => Lines.Enqueue($"{level}|{functionName}|{message}|{網路區域ip}|{委託單號}");
        public void LogError(string message) => Lines.Enqueue("EVENT " + message);
    }

    /// <summary>
    /// Static because the sink is registered with static logging state that outlives the test
    /// instance.
    /// </summary>
    static readonly Sink sink = new();

    [Fact]
    public async Task Exceptions_and_messages_reach_the_registered_log_modules()
    {
        JalsaZo.Extension.Extension.IniLoggerExtension(sink, sink);
        LogicHandle.RegisterModule<ILogModule>(() => sink, RegisterMode.AlwaysRegister);

        new InvalidOperationException("壞掉了").LogException("說明");
        Logger.Log(LogLevel.Warning, "plain message", "Caller1");
        JalsaZo.Extension.Extension.Log(LogLevel.Error, "structured message", "Caller2");
        LogLevel.Information.SysLogGroup("群組", "job message", "Caller3");

        await Wait.Until(() => sink.Lines.Count(l => l.Contains("壞掉了") || l.Contains("plain message") || l.Contains("structured message") || l.Contains("job message")) >= 5);
        // LogException records the calling test method as the function name and a message
        // beginning with "Infomation : [說明]", spelled as in the code.
        Assert.Contains(sink.Lines, l => l.StartsWith("Error|Exceptions_and_messages_reach_the_registered_log_modules|Infomation : [說明]") && l.Contains("壞掉了"));
        Assert.Contains("Warning|Caller1|plain message", sink.Lines);
        // The two trailing empty fields are 網路區域ip and 委託單號, which this call leaves empty.
        Assert.Contains("Error|Caller2|structured message||", sink.Lines);
        Assert.Contains(sink.Lines, l => l.StartsWith("EVENT [") && l.EndsWith("Caller2 : structured message"));
        // SysLogGroup puts "SYS-JOB" into the 網路區域ip slot and the group name into the 委託單號 slot of
        // the sink's record.
        Assert.Contains("Information|Caller3|job message|SYS-JOB|群組", sink.Lines);

        for (int i = 0; i < 10; i++)
        {
            string guid = "";
            // No trace is ever ended, so the test expects exactly one timeout error per trace, ten
            // in all.
            JalsaZo.Extension.InOutTrace.StartTrace("trace" + i, ref guid, 300);
        }
        await Wait.Until(() => sink.Lines.Count(l => l.StartsWith("Error|InOutTrace|trace") && l.Contains("超時未離開!")) == 10);
    }
}

public class ScheduleTests
{
    [Fact]
    public async Task PerTimeSpan_runs_repeatedly_and_stops_on_cancel()
    {
        int count = 0;
        var cts = Schedule.CreatePerTimeSpanSchedule("t", TimeSpan.FromMilliseconds(50), () => Interlocked.Increment(ref count));
        await Wait.Until(() => count >= 3);
        // After cancelling, 150 ms lets any run already under way finish; the count must then stay
        // fixed for 200 ms, four periods.
        cts.Cancel();
        await Task.Delay(150);
        var stopped = count;
        await Task.Delay(200);
        Assert.Equal(stopped, count);
    }

    [Fact]
    public async Task AtTimePerDay_runs_at_the_given_time()
    {
        int count = 0;
        var at = DateTime.Now.AddMilliseconds(1500).TimeOfDay;
        var cts = Schedule.CreateAtTimePerDaySchedule("d", at, () => Interlocked.Increment(ref count));
        // No run is expected at creation, only when the given time of day is reached.
        await Task.Delay(100);
        Assert.Equal(0, count);
        await Wait.Until(() => count == 1, 8000);
        cts.Cancel();
    }

    [Fact]
    public async Task EndActionPerTimeSpan_never_overlaps_a_running_action()
    {
        int running = 0, most = 0, runs = 0;
        // The period is 20 ms but each run takes 60 ms; running counts concurrent runs and most
        // records the peak, which must stay 1.
        var cts = Schedule.CreateEndActionPerTimeSpanSchedule("e", TimeSpan.FromMilliseconds(20), () =>
        {
            most = Math.Max(most, Interlocked.Increment(ref running));
            Thread.Sleep(60);
            Interlocked.Decrement(ref running);
            Interlocked.Increment(ref runs);
        });
        await Wait.Until(() => runs >= 4);
        cts.Cancel();
        Assert.Equal(1, most);
    }

    [Fact]
    public async Task PerTimeSpan_with_a_past_benchmark_runs_from_the_next_slot_not_every_missed_one()
    {
        int count = 0, withExclude = 0;
        // With a 1 s period the benchmark lies about 30 slots back, and the extra .5 s puts the
        // next slot about half a second away; 1–9 runs show that missed slots are not all
        // replayed.
        var benchmark = DateTime.Now.AddSeconds(-30.5);
        var cts = Schedule.CreatePerTimeSpanSchedule("p", TimeSpan.FromSeconds(1), () => Interlocked.Increment(ref count), executeFirst: false, benchmark: benchmark);
        // The overload with an empty exclusion list must behave the same as the plain one.
        var cts2 = Schedule.CreatePerTimeSpanSchedule("q", TimeSpan.FromSeconds(1), Array.Empty<KeyValuePair<TimeSpan, TimeSpan>>(), () => Interlocked.Increment(ref withExclude), executeFirst: false, benchmark: benchmark);
        await Wait.Until(() => count >= 1 && withExclude >= 1, 10000);
        await Task.Delay(500);
        cts.Cancel();
        cts2.Cancel();
        Assert.InRange(count, 1, 9);
        Assert.InRange(withExclude, 1, 9);
    }

    [Fact]
    public void PerTimeSpan_past_midnight_skips_an_early_morning_exclusion()
    {
        // The private method returns the run times as a sequence, so the exclusion rule can be
        // checked without waiting on a clock.
        var perTimeSpan = typeof(Schedule).GetMethod("PerTimeSpanSchedule", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        // Two days ahead keeps every computed time in the future, whenever the test runs.
        var day = DateTime.Today.AddDays(2);
        var exclude = new[] { new KeyValuePair<TimeSpan, TimeSpan>(TimeSpan.Zero, TimeSpan.FromHours(6)) };
        var times = (IEnumerable<DateTime>)perTimeSpan.Invoke(null, new object[] { TimeSpan.FromHours(1), exclude, day.AddHours(23.5), false });
        // From 23:30 plus 1 h gives 00:30, which lies in the 00:00–06:00 exclusion; the sequence
        // resumes at 06:00 and then steps to 07:00, not 06:30.
        Assert.Equal(new[] { day.AddDays(1).AddHours(6), day.AddDays(1).AddHours(7) }, times.Take(2));
    }
}

public class SwitchTests
{
    public class Client : ICheck, IDisposable
    {
        public string Name;
        /// <summary>
        /// Static per-name settings let each test set a client's health, check delay and number of
        /// throws; names are unique per test because the dictionaries are shared.
        /// </summary>
        public static readonly ConcurrentDictionary<string, bool> Healthy = new();
        public static readonly ConcurrentDictionary<string, int> DelayMs = new(), Throws = new();
        public double Rate => 0.1;
        public async Task<bool> CheckAsync()
        {
            // With no delay set for a name, GetValueOrDefault gives 0 ms.
            await Task.Delay(DelayMs.GetValueOrDefault(Name));
            // Throws n times for a name, decrementing the count each time, then falls back to the
            // health value.
            if (Throws.TryGetValue(Name, out var n) && n > 0)
            {
                Throws[Name] = n - 1;
                throw new IOException("check failed");
            }
            // The indexer throws KeyNotFoundException if no health was set for the name.
            return Healthy[Name];
        }
        public void Dispose() { }
    }

    class ClientSwitch : Switch<Client, string>
    {
        public ClientSwitch(params string[] names) : base(names) { }
        /// <summary>
        /// "s-null" makes CreateClient return null to test a client that could not be created.
        /// </summary>
        protected override Client CreateClient(string config) => config == "s-null" ? null : new Client { Name = config };
    }

    [Fact]
    public async Task Switch_moves_to_the_next_client_when_the_check_fails()
    {
        Client.Healthy["s-a"] = true;
        Client.Healthy["s-b"] = true;
        using var sw = new ClientSwitch("s-a", "s-b");
        var changed = new ConcurrentQueue<string>();
        sw.OnCurrentChanged += c => changed.Enqueue(c?.Name);
        Assert.True(await sw.StartForFirst().WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal("s-a", sw.Current.Name);

        Client.Healthy["s-a"] = false;
        // changed must hold two entries: s-a from start-up, then s-b after the failed check.
        await Wait.Until(() => sw.Current?.Name == "s-b" && changed.Count == 2);
        Assert.Equal(new[] { "s-a", "s-b" }, changed.ToArray());
    }

    [Fact]
    public async Task Start_answers_once_a_client_is_usable_or_none_is()
    {
        Client.Healthy["s-slow"] = true;
        Client.DelayMs["s-slow"] = 1000;
        using (var sw = new ClientSwitch("s-slow"))
        {
            // The only check takes 1 s; Start is expected to wait for it and answer true rather
            // than give up early.
            Assert.True(await sw.Start().WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal("s-slow", sw.Current?.Name);
        }
        Client.Healthy["s-down"] = false;
        using (var sw = new ClientSwitch("s-down"))
            Assert.False(await sw.Start().WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task StartForFirst_answers_when_no_client_is_made_and_a_throwing_check_is_retried()
    {
        using (var sw = new ClientSwitch("s-null"))
            Assert.False(await sw.StartForFirst().WaitAsync(TimeSpan.FromSeconds(10)));

        Client.Healthy["s-throw"] = true;
        Client.Throws["s-throw"] = 1;
        using var retried = new ClientSwitch("s-throw");
        // The first check throws, so StartForFirst answers false; the switch is still expected to
        // retry and make the client current within 10 s.
        Assert.False(await retried.StartForFirst().WaitAsync(TimeSpan.FromSeconds(10)));
        await Wait.Until(() => retried.Current?.Name == "s-throw", 10000);
    }
}

public class QueueTests
{
    [Fact]
    public async Task ActionBlock_processes_in_order_and_disposes()
    {
        var seen = new ConcurrentQueue<int>();
        var block = new EasyActionBlock<int>(x => seen.Enqueue(x));
        for (int i = 0; i < 5; i++) block.Post(i);
        await Wait.Until(() => seen.Count == 5);
        // Items are expected to be handled in posting order; Post after Dispose returns false.
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, seen.ToArray());
        block.Dispose();
        Assert.False(block.Post(9));
    }

    [Fact]
    public async Task BlockingCollections_process_and_answer()
    {
        var seen = new ConcurrentQueue<string>();
        using var plain = new JalsaZo.Extension.EasyBlockingCollection<string>(x => seen.Enqueue(x));
        plain.Add("x");
        using var waiting = new JalsaZo.Extension.EasyBlockingCollectionWithWaitTask<int>(x => seen.Enqueue("w" + x));
        await waiting.AddAndWait(1);
        Assert.Contains("w1", seen);
        using var answering = new JalsaZo.Extension.EasyBlockingCollectionWithWaitTask<int, int>(x => x * 2, parallelNum: 2);
        // WhenAll keeps argument order, so the results read 2, 4, 6 even though two workers may
        // finish out of order.
        Assert.Equal(new[] { 2, 4, 6 }, await Task.WhenAll(answering.AddAndWait(1), answering.AddAndWait(2), answering.AddAndWait(3)));
        await Wait.Until(() => seen.Contains("x"));
    }

    [Fact]
    public async Task BlockingCollections_answer_items_still_queued_at_Dispose()
    {
        // The gate holds every worker busy, so both items are still queued or running when Dispose
        // is called.
        var gate = new ManualResetEventSlim();
        var waiting = new JalsaZo.Extension.EasyBlockingCollectionWithWaitTask<int>(x => gate.Wait());
        var answering = new JalsaZo.Extension.EasyBlockingCollectionWithWaitTask<int, int>(x => { gate.Wait(); return x; });
        var done = Task.WhenAll(waiting.AddAndWait(1), waiting.AddAndWait(2));
        var answers = Task.WhenAll(answering.AddAndWait(1), answering.AddAndWait(2));
        waiting.Dispose();
        answering.Dispose();
        gate.Set();
        await done.WaitAsync(TimeSpan.FromSeconds(5));
        // After the gate opens, each pending AddAndWait must still complete, and answers must
        // carry their values, so Dispose does not drop queued items.
        Assert.Equal(new[] { 1, 2 }, await answers.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task QuickSelect_keeps_the_source_order()
    {
        // Item x sleeps (6 − x) × 10 ms, so 1 finishes last; x × 10 + i encodes the index (2 × 10
        // + 1 = 21), and the result must still be in source order.
        var r = Enumerable.Range(1, 6).QuickSelect((x, i, c) => { Thread.Sleep((6 - x) * 10); return x * 10 + i; }, parallelCount: 3).ToArray();
        Assert.Equal(new[] { 10, 21, 32, 43, 54, 65 }, r);

        // Both the default (null) and 2 workers must pass the thrown exception out; WaitAsync
        // stops a hang from blocking the run.
        foreach (var parallel in new int?[] { null, 2 })
            await Assert.ThrowsAsync<InvalidOperationException>(() => Task.Run(() => Enumerable.Range(1, 3)
                .QuickSelect<int, int>((x, i, c) => x == 2 ? throw new InvalidOperationException("壞") : x, parallelCount: parallel).ToArray()).WaitAsync(TimeSpan.FromSeconds(5)));
    }

    [Fact]
    public async Task EasyWait_pairs_a_request_with_its_reply_by_key_and_times_out()
    {
        var wait = new EasyWait<int, string, string>(TimeSpan.FromMilliseconds(300));
        var pending = wait.WaitForReceive(7, "request");
        wait.Receive(7, "reply");
        // Replies pair with requests by key, and key 7 can be waited on again once answered.
        Assert.Equal(("request", "reply"), await pending);
        pending = wait.WaitForReceive(7, "again");
        wait.Receive(7, "reply2");
        Assert.Equal(("again", "reply2"), await pending);

        // No reply for key 8 arrives within 300 ms, so the wait throws; passing false instead
        // gives a null reply.
        await Assert.ThrowsAsync<OperationCanceledException>(() => wait.WaitForReceive(8, "lost"));
        Assert.Equal(("quiet", null), await wait.WaitForReceive(9, "quiet", false));

        var slow = new EasyWait<int, string, string>(TimeSpan.FromMilliseconds(1000));
        slow.Receive(1, "first");
        // A reply received before the wait is kept and answers it at once.
        await slow.WaitForReceive(1, "first");
        await Task.Delay(500);
        pending = slow.WaitForReceive(1, "second");
        await Task.Delay(700);
        slow.Receive(1, "second reply");
        // The reply comes 1200 ms after the first receive but 700 ms after this wait began, so the
        // 1000 ms timeout runs from each WaitForReceive.
        Assert.Equal(("second", "second reply"), await pending);
    }

    [Fact]
    public void Lockers_serialise_access()
    {
        var locker = EasyLocker.CreateLocker(new List<int>());
        var key = new object();
        // 200 parallel List.Add calls would lose items without serialisation; 200 distinct values
        // prove each add ran alone.
        Parallel.For(0, 200, i =>
        {
            locker.Execute(l => l.Add(i));
            key.SingletonExecute(() => { });
        });
        Assert.Equal(200, locker.Execute(l => l.Distinct().Count()));
        // Update replaces the object the locker guards, so later Execute calls see the new list.
        locker.Update(new List<int> { 1 });
        Assert.Equal(1, locker.Execute(l => l.Count));
        // SingletonExecute returns the function's result.
        Assert.Equal(5, key.SingletonExecute(() => 5));
    }
}

public class HelperTests
{
    [Fact]
    public async Task Fortify_self_tests_all_pass()
    {
        var lines = new List<string>();
        var r = await FortifyTest.RunTest(lines.Add);
        Assert.True(r.Success, r.Message);
        Assert.True(lines.Count >= 10);
        // The test expects FortifyGetType to give null for "System.IO.File".
        Assert.Null(FortifyFix.FortifyType.FortifyGetType("System.IO.File"));
    }

    public class Healthy : ISystemCheck
    {
        public bool IsEnable => true;
        public string 檢查項目名稱 => "健康";
        /// <summary>
        /// Reports Warning, which makes it the highest level the check-all test expects.
        /// </summary>
        public Task<SystemCheckDetail> CheckAsync() => Task.FromResult(new SystemCheckDetail { 檢查結果 = LogLevel.Warning, 訊息 = "慢" });
    }

    public class Disabled : ISystemCheck
    {
        public bool IsEnable => false;
        public string 檢查項目名稱 => "停用";
        /// <summary>
        /// Throws if called; the test expects it reported as None with "不須檢驗", so disabled checks
        /// are not run.
        /// </summary>
        public Task<SystemCheckDetail> CheckAsync() => throw new Exception();
    }

    [Fact]
    public async Task SystemCheck_runs_every_plugin_and_reports_the_highest_level()
    {
        // Neither plugin is registered here, so the expected results rely on SystemCheckAsync
        // finding ISystemCheck implementations itself.
        var r = await ShareLibraryExtension.SystemCheckAsync();
        Assert.Equal(LogLevel.Warning, r.最高警示等級);
        Assert.Contains(r.檢查明細, d => d.Item2 == "停用" && d.Item3.檢查結果 == LogLevel.None && d.Item3.訊息 == "不須檢驗");
    }

    class Holder { private int value = 3; }

    [Fact]
    public void String_byte_and_reflection_helpers()
    {
        var bytes = new byte[] { 0x01, 0xAB, 0xFF, 0x10 };
        // ToHex gives uppercase digits with a 0x prefix, while HexToByte reads them without it.
        Assert.Equal("0x01ABFF10", bytes.ToHex());
        Assert.Equal(bytes, "01ABFF10".HexToByte());
        // The checksum is the XOR of all bytes: 0x01 ^ 0xAB = 0xAA, ^ 0xFF = 0x55, ^ 0x10 = 0x45.
        Assert.Equal((byte)(0x01 ^ 0xAB ^ 0xFF ^ 0x10), bytes.GetCheckSum());
        Assert.Equal(bytes, ShareLibraryExtension.GetBytesFromBase32(ShareLibraryExtension.GetBase32FromBytes(bytes)));
        Assert.Equal("交易 ok", "交易 ok".Encode32().Decode32());
        Assert.True("  ".IsNullOrWhiteSpace());
        Assert.Equal("a,b", new[] { "a", "b" }.StringJoin(","));

        var field = typeof(Holder).GetField("value", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        var h = new Holder();
        // The generated setter writes the private field and the getter reads 42 back.
        field.CreateSetter<Holder, int>()(h, 42);
        Assert.Equal(42, field.CreateGetter<Holder, int>()(h));
    }
}
