/*
 * Runs an action in the background at times taken from a lazily generated sequence of DateTime
 * values. The public overloads convert an Action to an AsyncAction through ToAsyncAction. They
 * build a generator for fixed intervals, intervals with daily excluded windows, one time per day,
 * or several times per day, and pass it to CreateSchedule. CreateSchedule starts a task that walks
 * the sequence, waits until each time, runs the action with or without awaiting it, and logs at
 * logLevel when one is given. The returned CancellationTokenSource is linked to the caller's
 * token, so cancelling either one ends the waits and the schedule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using JalsaZo.Extension;
using Microsoft.Extensions.Logging;

namespace NX_LiteShareLibrary.Schedule
{
    public static class Schedule
    {
        /// <summary>
        /// 建立一個週期性的工作排程(與花費時間無關,每次間隔時間一定固定)
        /// </summary>
        /// <param name="scheduleName">工作名稱</param>
        /// <param name="timeSpan">時間間距</param>
        /// <param name="action">要執行的Action</param>
        /// <param name="excludeTime">需要排除的時間也就是不執行工作的時間</param>
        /// <param name="executeFirst">是否要第一次就執行</param>
        /// <param name="token">取消的token Source</param>
        /// <param name="logLevel">設定會Log的層級</param>
        /// <param name="benchmark">除了第一次時會以benchmark為基準</param>
        /// <param name="executeFirstIfInExecuteRange">如果現在時間是在執行時間則會立刻第一次執行,且下次執行時間也跟這次一致</param>
        /// <returns>工作的CancellationTokenSource</returns>
        public static CancellationTokenSource CreateEndActionPerTimeSpanSchedule(string scheduleName, TimeSpan timeSpan, Action action, KeyValuePair<TimeSpan, TimeSpan>[] excludeTime = null, bool executeFirst = true, CancellationToken token = default(CancellationToken), LogLevel? logLevel = default(LogLevel?), DateTime? benchmark = default(DateTime?), bool executeFirstIfInExecuteRange = false)
        {
            // The synchronous Action is wrapped and forwarded to the async version, which always
            // awaits each run before waiting for the next time.
            return Schedule.CreateEndActionPerTimeSpanScheduleAsync(scheduleName, timeSpan, action.ToAsyncAction(), excludeTime, executeFirst, token, logLevel, benchmark, executeFirstIfInExecuteRange);
        }

        public static CancellationTokenSource CreateEndActionPerTimeSpanScheduleAsync(string scheduleName, TimeSpan timeSpan, AsyncAction action, KeyValuePair<TimeSpan, TimeSpan>[] excludeTime, bool executeFirst = true, CancellationToken token = default(CancellationToken), LogLevel? logLevel = default(LogLevel?), DateTime? benchmark = default(DateTime?), bool executeFirstIfInExecuteRange = false)
        {
            // waitExcute is fixed to true here, so a run that outlasts the interval is not
            // overlapped; the next time, already in the past, runs right after it instead.
            return Schedule.CreateSchedule(scheduleName, Schedule.PerTimeSpanSchedule(timeSpan, excludeTime, benchmark, executeFirstIfInExecuteRange), action, executeFirst, token, logLevel, true);
        }

        /// <summary>
        /// 建立一個週期性的工作排程(與花費時間無關,每次間隔時間一定固定)
        /// </summary>
        /// <param name="scheduleName">工作名稱</param>
        /// <param name="timeSpan">時間間距</param>
        /// <param name="action">要執行的Action</param>
        /// <param name="excludeTime">需要排除的時間也就是不執行工作的時間</param>
        /// <param name="executeFirst">是否要第一次就執行</param>
        /// <param name="token">取消的token Source</param>
        /// <param name="logLevel">設定會Log的層級</param>
        /// <param name="benchmark">除了第一次時會以benchmark為基準</param>
        /// <param name="waitExcute">是否要等待action執行完才往下執行</param>
        /// <param name="executeFirstIfInExecuteRange">如果現在時間是在執行時間則會立刻第一次執行,且下次執行時間也跟這次一致</param>
        /// <returns>工作的CancellationTokenSource</returns>
        public static CancellationTokenSource CreatePerTimeSpanSchedule(string scheduleName, TimeSpan timeSpan, KeyValuePair<TimeSpan, TimeSpan>[] excludeTime, AsyncAction action, bool executeFirst = true, CancellationToken token = default(CancellationToken), LogLevel? logLevel = default(LogLevel?), DateTime? benchmark = default(DateTime?), bool waitExcute = false, bool executeFirstIfInExecuteRange = false)
        {
            // This uses the same generator as above, but waitExcute defaults to false, so runs may
            // overlap.
            return Schedule.CreateSchedule(scheduleName, Schedule.PerTimeSpanSchedule(timeSpan, excludeTime, benchmark, executeFirstIfInExecuteRange), action, executeFirst, token, logLevel, waitExcute);
        }

        /// <summary>
        /// 建立一個週期性的工作排程(與花費時間無關,每次間隔時間一定固定)
        /// </summary>
        /// <param name="scheduleName">工作名稱</param>
        /// <param name="timeSpan">時間間距</param>
        /// <param name="action">要執行的Action</param>
        /// <param name="excludeTime">需要排除的時間也就是不執行工作的時間</param>
        /// <param name="executeFirst">是否要第一次就執行</param>
        /// <param name="token">取消的token Source</param>
        /// <param name="logLevel">設定會Log的層級</param>
        /// <param name="benchmark">除了第一次時會以benchmark為基準</param>
        /// <param name="waitExcute">是否要等待action執行完才往下執行</param>
        /// <param name="executeFirstIfInExecuteRange">如果現在時間是在執行時間則會立刻第一次執行,且下次執行時間也跟這次一致</param>
        /// <returns>工作的CancellationTokenSource</returns>
        public static CancellationTokenSource CreatePerTimeSpanSchedule(string scheduleName, TimeSpan timeSpan, KeyValuePair<TimeSpan, TimeSpan>[] excludeTime, Action action, bool executeFirst = true, CancellationToken token = default(CancellationToken), LogLevel? logLevel = default(LogLevel?), DateTime? benchmark = default(DateTime?), bool waitExcute = false, bool executeFirstIfInExecuteRange = false)
        {
            return Schedule.CreatePerTimeSpanSchedule(scheduleName, timeSpan, excludeTime, action.ToAsyncAction(), executeFirst, token, logLevel, benchmark, waitExcute, executeFirstIfInExecuteRange);
        }

        /// <summary>
        /// 建立一個週期性的工作排程(與花費時間無關,每次間隔時間一定固定)
        /// </summary>
        /// <param name="scheduleName">工作名稱</param>
        /// <param name="timeSpan">時間間距</param>
        /// <param name="action">要執行的Action</param>
        /// <param name="executeFirst">是否要第一次就執行</param>
        /// <param name="token">取消的token Source</param>
        /// <param name="logLevel">設定會Log的層級</param>
        /// <param name="benchmark">除了第一次時會以benchmark為基準</param>
        /// <param name="waitExcute">是否要等待action執行完才往下執行</param>
        /// <returns>工作的CancellationTokenSource</returns>
        public static CancellationTokenSource CreatePerTimeSpanSchedule(string scheduleName, TimeSpan timeSpan, Action action, bool executeFirst = true, CancellationToken token = default(CancellationToken), LogLevel? logLevel = default(LogLevel?), DateTime? benchmark = default(DateTime?), bool waitExcute = false)
        {
            // This overload takes no exclude windows and uses the local generator of the
            // AsyncAction overload below.
            return Schedule.CreatePerTimeSpanSchedule(scheduleName, timeSpan, action.ToAsyncAction(), executeFirst, token, logLevel, benchmark, waitExcute);
        }

        /// <summary>
        /// 建立一個週期性的工作排程(與花費時間無關,每次間隔時間一定固定)
        /// </summary>
        /// <param name="scheduleName">工作名稱</param>
        /// <param name="timeSpan">時間間距</param>
        /// <param name="action">要執行的Action</param>
        /// <param name="executeFirst">是否要第一次就執行</param>
        /// <param name="token">取消的token Source</param>
        /// <param name="logLevel">設定會Log的層級</param>
        /// <param name="benchmark">除了第一次時會以benchmark為基準</param>
        /// <param name="waitExcute">是否要等待action執行完才往下執行</param>
        /// <returns>工作的CancellationTokenSource</returns>
        public static CancellationTokenSource CreatePerTimeSpanSchedule(string scheduleName, TimeSpan timeSpan, AsyncAction action, bool executeFirst = true, CancellationToken token = default(CancellationToken), LogLevel? logLevel = default(LogLevel?), DateTime? benchmark = default(DateTime?), bool waitExcute = false)
        {
            IEnumerable<DateTime> perTimeSpan()
            {
                DateTime now = benchmark ?? DateTime.Now;
                // When benchmark is earlier than now, the start moves forward by whole intervals
                // so the times stay on benchmark's grid. For example, with benchmark 10:00,
                // interval 15 min and now 10:40, 40/15 gives 2 whole steps, so the start is 10:30
                // and the first yielded time is 10:45. A null benchmark makes the comparison
                // false, so counting starts from now. A future benchmark yields benchmark plus one
                // interval first. A zero timeSpan here divides by zero when the sequence is first
                // enumerated.
                if (benchmark < DateTime.Now)
                    now = now.AddTicks((DateTime.Now - now).Ticks / timeSpan.Ticks * timeSpan.Ticks);
                while (true)
                {
                    // Each step adds the interval to the previous yielded time, not to the clock,
                    // so the times stay fixed however long the runs take.
                    now = now.Add(timeSpan);
                    yield return now;
                }
            }
            IEnumerable<DateTime> nextExeTime = perTimeSpan();
            return Schedule.CreateSchedule(scheduleName, nextExeTime, action, executeFirst, token, logLevel, waitExcute);
        }

        /// <summary>
        /// 建立單日指定時間的工作排程
        /// </summary>
        /// <param name="scheduleName">工作名稱</param>
        /// <param name="time">指定執行時間</param>
        /// <param name="action">要執行的Action</param>
        /// <param name="executeFirst">是否要第一次就執行</param>
        /// <param name="token">取消的token Source</param>
        /// <param name="logLevel">設定會Log的層級</param>
        /// <param name="waitExcute">是否要等待action執行完才往下執行</param>
        /// <returns>工作的CancellationTokenSource</returns>
        public static CancellationTokenSource CreateAtTimePerDaySchedule(string scheduleName, TimeSpan time, Action action, bool executeFirst = false, CancellationToken token = default(CancellationToken), LogLevel? logLevel = default(LogLevel?), bool waitExcute = false)
        {
            // executeFirst defaults to false here, unlike the per-interval overloads.
            return Schedule.CreateAtTimePerDaySchedule(scheduleName, time, action.ToAsyncAction(), executeFirst, token, logLevel, waitExcute);
        }

        /// <summary>
        /// 建立單日指定時間的工作排程
        /// </summary>
        /// <param name="scheduleName">工作名稱</param>
        /// <param name="time">指定執行時間</param>
        /// <param name="action">要執行的Action</param>
        /// <param name="executeFirst">是否要第一次就執行</param>
        /// <param name="toekn">取消的token Source</param>
        /// <param name="logLevel">設定會Log的層級</param>
        /// <param name="waitExcute">是否要等待action執行完才往下執行</param>
        /// <returns>工作的CancellationTokenSource</returns>
        public static CancellationTokenSource CreateAtTimePerDaySchedule(string scheduleName, TimeSpan time, AsyncAction action, bool executeFirst = false, CancellationToken toekn = default(CancellationToken), LogLevel? logLevel = default(LogLevel?), bool waitExcute = false)
        {
            IEnumerable<DateTime> atTimePerDay()
            {
                // For time 08:00, at 07:00 the first yield is today at 08:00; at 09:00 the first
                // branch is skipped and the first yield is tomorrow at 08:00. A time exactly equal
                // to now is also skipped.
                DateTime nextTime = DateTime.Now.Date.Add(time);
                if (nextTime > DateTime.Now)
                {
                    yield return nextTime;
                }
                while (true)
                {
                    nextTime = nextTime.AddDays(1);
                    yield return nextTime;
                }
            }
            IEnumerable<DateTime> nextExeTime = atTimePerDay();
            return Schedule.CreateSchedule(scheduleName, nextExeTime, action, executeFirst, toekn, logLevel, waitExcute);
        }

        /// <summary>
        /// 建立單日指定多個時間的工作排程
        /// </summary>
        /// <param name="scheduleName">工作名稱</param>
        /// <param name="times">指定執行的多個時間</param>
        /// <param name="action">要執行的Action</param>
        /// <param name="token">取消的token Source</param>
        /// <param name="logLevel">設定會Log的層級</param>
        /// <param name="waitExcute">是否要等待action執行完才往下執行</param>
        /// <returns>工作的CancellationTokenSource</returns>
        public static CancellationTokenSource CreateAtTimePerDaySchedule(string scheduleName, TimeSpan[] times, Action action, CancellationToken token = default(CancellationToken), LogLevel? logLevel = default(LogLevel?), bool waitExcute = false)
        {
            return Schedule.CreateAtTimePerDaySchedule(scheduleName, times, action.ToAsyncAction(), token, logLevel, waitExcute);
        }

        /// <summary>
        /// 建立單日指定多個時間的工作排程
        /// </summary>
        /// <param name="scheduleName">工作名稱</param>
        /// <param name="times">指定執行的多個時間</param>
        /// <param name="action">要執行的Action</param>
        /// <param name="token">取消的token Source</param>
        /// <param name="logLevel">設定會Log的層級</param>
        /// <param name="waitExcute">是否要等待action執行完才往下執行</param>
        /// <returns>工作的CancellationTokenSource</returns>
        public static CancellationTokenSource CreateAtTimePerDaySchedule(string scheduleName, TimeSpan[] times, AsyncAction action, CancellationToken token = default(CancellationToken), LogLevel? logLevel = default(LogLevel?), bool waitExcute = false)
        {
            // The times are sorted ascending so each day's times come out in order whatever the
            // input order.
            List<TimeSpan> sort = times.OrderBy(x => x.Ticks).ToList();
            IEnumerable<DateTime> atTimesPerDay()
            {
                DateTime day=DateTime.Now.Date;
                while (true)
                {
                    foreach (var time in sort)
                    {
                        var runTime= day+time;
                        // Each candidate is compared with the clock when it is pulled, so times
                        // that passed while an earlier run was awaited are skipped rather than run
                        // late. For example, {18:00, 06:00} at 10:00 yields 18:00 today, then
                        // 06:00 and 18:00 tomorrow. With an empty array nothing is yielded and the
                        // day loop keeps advancing.
                        if (runTime>DateTime.Now)
                        {
                            yield return runTime;
                        }
                    }
                    day=day.AddDays(1);
                }
            }
            // executeFirst is always false for this overload.
            return Schedule.CreateSchedule(scheduleName, atTimesPerDay(), action, false, token, logLevel, waitExcute);
        }

        /// <summary>
        /// 建立一個週期性的工作排程(與花費時間無關,每次間隔時間一定固定)
        /// </summary>
        /// <param name="timeSpan">時間間距</param>
        /// <param name="excludeTime">需要排除的時間也就是不執行工作的時間</param>
        /// <param name="benchmark">除了第一次時會以benchmark為基準</param>
        /// <param name="executeFirstIfInExecuteRange">如果現在時間是在執行時間則會立刻第一次執行,且下次執行時間也跟這次一致</param>
        /// <returns>工作預計執行的時間與結束時間</returns>
        private static IEnumerable<DateTime> PerTimeSpanSchedule(TimeSpan timeSpan, KeyValuePair<TimeSpan, TimeSpan>[] excludeTime, DateTime? benchmark, bool executeFirstIfInExecuteRange=false)
        {
            // A window whose end is earlier than its start spans midnight, so the end gets one day
            // added. For example, (22:00, 02:00) becomes (22:00, 1.02:00), which the Days check
            // below recognizes.
            var exclude = (excludeTime ?? Array.Empty<KeyValuePair<TimeSpan, TimeSpan>>())
                          .Select(x =>
                          {
                            if (x.Value < x.Key)
                            {   
                                  return new KeyValuePair<TimeSpan, TimeSpan>(x.Key, x.Value.Add(TimeSpan.FromDays(1)));
                            }
                            return x;
                          })
                          .ToList();
            IEnumerable<DateTime> nextExeTime()
            {
                DateTime now = benchmark ?? DateTime.Now;
                // This is the same grid alignment as perTimeSpan in CreatePerTimeSpanSchedule.
                if (benchmark < DateTime.Now)
                    now = now.AddTicks((DateTime.Now - now).Ticks / timeSpan.Ticks * timeSpan.Ticks);
                while (true)
                {
                    // With executeFirstIfInExecuteRange, the first candidate is the aligned start
                    // itself rather than one interval later. The flag is then cleared, so every
                    // later candidate adds the interval.
                    var next = executeFirstIfInExecuteRange ? now : now.Add(timeSpan);
                    // This is the candidate's time of day. Every window comparison below is
                    // strict, so a candidate exactly at a window's start or end is not moved.
                    var target = next - next.Date;
                    executeFirstIfInExecuteRange=false;
                    var excludes = exclude
                                    .Select(x =>
                                    {
                                        // In an overnight window, a candidate after the start
                                        // (late evening) moves to the end, which lands on the next
                                        // day because Value carries an extra day. A candidate
                                        // before the end (early morning) moves to the end on the
                                        // same day. For (22:00, 1.02:00): 23:00 becomes 02:00 the
                                        // next day, 01:00 becomes 02:00 the same day, and 12:00 is
                                        // not moved.
                                        if (x.Value.Days > 0)
                                        {
                                            if (target > x.Key)
                                            {
                                                return (TimeSpan?)x.Value;
                                            }
                                            var downTarget = x.Value.Add(TimeSpan.FromDays(-1));
                                            if (target < downTarget)
                                            {
                                                return (TimeSpan?)downTarget;
                                            }
                                        }
                                        else if (target > x.Key && target < x.Value)
                                        {
                                            return (TimeSpan?)x.Value;
                                        }
                                        return null;
                                    })
                                    .Where(x => x.HasValue)
                                    .ToList();
                    // More than one match means windows overlap. A warning is logged and only the
                    // first match is used, so the candidate may still fall inside another window.
                    if (excludes.Count > 1)
                    {
                        Logger.Log(LogLevel.Warning, "排除時間重疊! 請重新確認排除時間設定!", "PerTimeSpanSchedule");
                    }

                    // The shifted time becomes the new base, so later intervals count from the
                    // window's end. For example, with a 1 h interval and window (12:00, 13:00),
                    // 11:30 is followed by 12:30, which moves to 13:00, then 14:00.
                    now = next.Date+(excludes.Count > 0 ? excludes[0].Value : target);
                    yield return now;
                }
            }
            return nextExeTime();
        }

        /// <summary>
        /// 建立工作排程
        /// </summary>
        /// <param name="scheduleName">工作名稱</param>
        /// <param name="nextExeTime">每次執行工作的時間</param>
        /// <param name="action">要執行的Action</param>
        /// <param name="executeFirst">是否要第一次就執行</param>
        /// <param name="token">取消的token Source</param>
        /// <param name="logLevel">設定會Log的層級</param>
        /// <param name="waitExcute">是否要等待action執行完才往下執行</param>
        /// <returns>工作的CancellationTokenSource</returns>
        public static CancellationTokenSource CreateSchedule(string scheduleName, IEnumerable<DateTime> nextExeTime, Action action, bool executeFirst = true, CancellationToken token = default(CancellationToken), LogLevel? logLevel = default(LogLevel?), bool waitExcute = false)
        {
            return Schedule.CreateSchedule(scheduleName, nextExeTime, action.ToAsyncAction(), executeFirst, token, logLevel, waitExcute);
        }

        /// <summary>
        /// 建立工作排程
        /// </summary>
        /// <param name="scheduleName">工作名稱</param>
        /// <param name="nextExeTime">每次執行工作的時間</param>
        /// <param name="action">要執行的Action</param>
        /// <param name="executeFirst">是否要第一次就執行</param>
        /// <param name="token">取消的token Source</param>
        /// <param name="logLevel">設定會Log的層級</param>
        /// <param name="waitExcute">是否要等待action執行完才往下執行</param>
        /// <returns>工作的CancellationTokenSource</returns>
        public static CancellationTokenSource CreateSchedule(string scheduleName, IEnumerable<DateTime> nextExeTime, AsyncAction action, bool executeFirst = true, CancellationToken token = default(CancellationToken), LogLevel? logLevel = default(LogLevel?), bool waitExcute = false)
        {
            // The source is linked, so both the caller's token and the returned source cancel the
            // schedule; cancelling the returned source does not cancel the caller's token.
            var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
            // This counts runs. Interlocked is used because runs that are not awaited may finish
            // at the same time.
            ulong exeTimes = 0;
            // doWork is async void, so no exception can reach a caller; every exception is caught
            // inside.
            async void doWork()
            {
                try
                {
                    logLevel?.SysLog($"Start Schedule, Name : [{scheduleName}]", "CreateSchedule");
                    if (executeFirst)
                    {
                        // The first run starts before any wait and is not awaited, even when
                        // waitExcute is true.
                        doAction();
                    }
                    bool isFirst = true;
                    // The sequence is pulled one element at a time as each run comes due, so
                    // generators that read DateTime.Now see the clock at that moment.
                    foreach (DateTime time in nextExeTime)
                    {
                        // This check runs only between times; cancellation during a wait surfaces
                        // as a TaskCanceledException from Task.Delay.
                        if (cancellationTokenSource.IsCancellationRequested)
                        {
                            break;
                        }
                        isFirst = true;
                        while (true)
                        {
                            // The loop repeats the delay until the time has actually passed, in
                            // case the delay returns early. A time already in the past skips the
                            // wait and runs at once, for example after an awaited run that
                            // outlasted the interval.
                            TimeSpan t = time - DateTime.Now;
                            if (t.Ticks <= 0)
                            {
                                break;
                            }
                            if (isFirst)
                            {
                                // The next-execute line is logged once per time, not on every
                                // repeated delay.
                                logLevel?.SysLog($"Schedule Name : [{scheduleName}] Next Execute Time {time:yyyy/MM/dd HH:mm:ss.fff} Wait [{t.ToString("hh\\:mm\\:ss\\.fffffff")}]", scheduleName);
                            }
                            await Task.Delay(t, cancellationTokenSource.Token);
                            isFirst = false;
                        }
                        logLevel?.SysLog($"Schedule Name : [{scheduleName}] Execute! [{time:yyyy-MM-dd HH:mm:ss.fff}]", scheduleName);
                        // When awaited, the next wait starts only after the action finishes;
                        // otherwise the loop moves on at once and runs may overlap.
                        if (waitExcute)
                        {
                            await doAction();
                        }
                        else
                        {
                            doAction();
                        }
                        
                    }
                }
                catch (TaskCanceledException te)
                {
                    try
                    {
                        if (!cancellationTokenSource.IsCancellationRequested)
                        {
                            cancellationTokenSource.Cancel();
                        }
                    }
                    catch (Exception) { }
                    Logger.Log(LogLevel.Warning, "Infomation : [ScheduleName : " + scheduleName + "] ExceptionMessage : [" + te.Message + "] StackTrace : [" + te.StackTrace + "]", scheduleName);
                }
                
                catch (Exception e)
                {
                    try
                    {
                        if (!cancellationTokenSource.IsCancellationRequested)
                        {
                            cancellationTokenSource.Cancel();
                        }
                    }
                    catch (Exception) { }
                    LogEx.LogException(e, "ScheduleName : " + scheduleName, scheduleName);
                }
                finally
                {
                    logLevel?.SysLog($"End Schedule, Name : [{scheduleName}]", scheduleName);
                }
            }

            // Exceptions from the action are logged and swallowed so one failed run does not stop
            // the schedule. A null action makes the await throw, and that is caught here as well.
            async Task doAction()
            {
                try
                {
                    await action?.Invoke();
                }
                catch (Exception e)
                {
                    LogEx.LogException(e, " ScheduleName : " + scheduleName, scheduleName);
                }
                finally
                {
                    // Every finished run is counted, including failed ones.
                    logLevel?.SysLog($"[{scheduleName}] ExecuteTimes : [{Interlocked.Increment(ref exeTimes)}]", scheduleName);
                }
            }
            // Because doWork is async void, this task completes at doWork's first await, so the
            // schedule is controlled through the returned source rather than through this task.
            Task task = new Task(doWork, cancellationTokenSource.Token);
            task.Start();
            return cancellationTokenSource;
        }
    }
}
