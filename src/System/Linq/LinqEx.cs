/*
 * Adds LINQ extensions: Distinct with a two-argument equality function, a Where that drops null
 * elements, grouping straight into a Dictionary, and QuickSelect. QuickSelect runs a function over
 * the items of a sequence concurrently and yields the results in source order. One background loop
 * queues a task per item in order, and another awaits those tasks in the same order and feeds a
 * blocking queue. The calling thread enumerates that queue.
 */
using JalsaZo.Extension;

namespace System.Linq;
public static class LinqEx
{
    /// <summary>
    /// Equality comes from the given function, wrapped by DyEqualityComparer.CreateComparer, and
    /// that comparer decides how items are hashed.
    /// </summary>
    public static IEnumerable<T> Distinct<T>(this IEnumerable<T> source, Func<T, T, bool> comparer) => source.Distinct(DyEqualityComparer.CreateComparer(comparer));

    /// <summary>
    /// Nulls are removed before predicate runs, so predicate never receives null.
    /// </summary>
    public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T> source, Func<T, bool> predicate) => source.Where(x => x != null && predicate(x));

    /// <summary>
    /// Example: {1, 2, 3, 4} with key x % 2 and result g.Count() gives {1: 2, 0: 2}; a null key
    /// makes ToDictionary throw ArgumentNullException.
    /// </summary>
    public static Dictionary<TKey, TResult> GroupByToDictionary<TSource, TKey, TResult>(this IEnumerable<TSource> source
                                                                                    , Func<TSource, TKey> keySelector
                                                                                    , Func<IGrouping<TKey, TSource>, TResult> resultSelector) => source.GroupBy(keySelector)
                                                                                                                                                       .ToDictionary(x => x.Key, resultSelector);

    /// <summary>
    /// This is an iterator, so no work starts until the first MoveNext. parse receives each item,
    /// its zero-based position and the token; parallelCount null means no limit on concurrency.
    /// </summary>
    public static IEnumerable<R> QuickSelect<T, R>(this IEnumerable<T> source, Func<T, int,CancellationToken, R> parse, CancellationToken cancellationToken = default, int? parallelCount = null)
    {
        // queue carries finished results to the caller, while queueTask carries the pending tasks
        // in source order.
        var queue = new global::System.Collections.Concurrent.BlockingCollection<R?>();
        var queueTask = new global::System.Collections.Concurrent.BlockingCollection<Task<R?>>();
        // wait stays null without a parallelCount; otherwise the producer assigns it, and the
        // using block's action disposes it when enumeration ends or stops early.
        EasyBlockingCollectionWithWaitTask<(T, int), R?>? wait = null;

        using (EscapeDispose.Escape(() => wait?.SafeDispose()))
        {

            // The consumer task awaits the queued tasks one by one and moves each result into
            // queue.
            var run = Task.Run(async () =>
            {
                // The producer is started and not awaited; its only link to the consumer is
                // queueTask.
                Task.Run(() =>
                {
                    try
                    {
                        Func<T, int, Task<R?>> func ;
                        
                        if (!parallelCount.HasValue)
                        {
                            // Without a limit each item gets its own Task.Run, so every item can
                            // run at the same time.
                            func = (item, seq) =>
                            {
                                return Task.Run(() =>
                                {
                                    // Tasks that start after cancellation return default instead
                                    // of calling parse.
                                    if (cancellationToken.IsCancellationRequested)
                                    {
                                        return default;
                                    }

                                    return parse(item, seq,cancellationToken);
                                });
                            };
                        }
                        else
                        {
                            // With a limit, items go through wait, which receives parallelCount
                            // and an empty string.
                            wait = new EasyBlockingCollectionWithWaitTask<(T, int), R?>(tuple =>
                            {
                                return parse(tuple.Item1, tuple.Item2, cancellationToken);
                            }, "", parallelCount.Value);

                            func = (item, seq) =>
                            {
                                return wait.AddAndWait((item, seq));
                            };
                        }

                        var seq = 0;

                        foreach (var item in source)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                break;
                            }

                            // Tasks are added in source order: items a, b, c become parse(a, 0),
                            // parse(b, 1), parse(c, 2).
                            queueTask.Add(func(item, seq));
                            seq++;
                        }
                    }
                    catch (Exception e)
                    {
                        e.LogException();
                    }
                    finally
                    {
                        // Completing in finally lets the consumer loop end even when enumerating
                        // source throws.
                        queueTask.CompleteAdding();
                    }
                });

                try
                {
                    // Awaiting in queue order keeps the output order equal to the input order,
                    // even when later items finish first. A faulted task rethrows here and ends
                    // run with that exception.
                    foreach (var task in queueTask.GetConsumingEnumerable(cancellationToken))
                    {
                        queue.Add(await task);
                    }
                }
                finally
                {
                    // Completing queue ends the caller's foreach below, whether the consumer
                    // finished or failed.
                    queue.CompleteAdding();
                }
            });

            // Blocks the caller until each next result arrives; cancellation makes
            // GetConsumingEnumerable throw OperationCanceledException.
            foreach (var item in queue.GetConsumingEnumerable(cancellationToken))
            {
                yield return item;
            }

            // Polls each collection once per second until it is completed and then disposes it,
            // without blocking the caller.
            Task.Run(async () =>
            {
                while (!queue.IsCompleted)
                {
                    await Task.Delay(1000);
                }
                queue?.SafeDispose();

                while (!queueTask.IsCompleted)
                {
                    await Task.Delay(1000);
                }
                queueTask?.SafeDispose();
            });

            // Rethrows any exception from the consumer after every result has been yielded; if the
            // caller stops early, this line is not reached.
            run.GetAwaiter().GetResult();
        }
    }

}
