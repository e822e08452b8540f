/*
 * Wraps a Dataflow ActionBlock that runs a sync or async handler on each posted item. Handler
 * exceptions are logged and swallowed, so one bad item does not fault the block. Dispose completes
 * the block, and for the async constructor it also cancels the block's token.
 */
using JalsaZo.Extension;
using System.Threading.Tasks.Dataflow;

public class EasyActionBlock<T> : IDisposable
{
    private ActionBlock<T> ActionBlock;
    /// <summary>
    /// Items accepted but not yet taken by the handler.
    /// </summary>
    public int QueueCount => ActionBlock.InputCount;

    public EasyActionBlock(Action<T> action, int maxDegreeOfParallelism = 1)
    {
        ActionBlock = new ActionBlock<T>((x) =>
        {
            try
            {
                action?.Invoke(x);
            }
            catch (Exception ex)
            {
                ex.LogException();
            }
        }, new ExecutionDataflowBlockOptions()
        {
            MaxDegreeOfParallelism = maxDegreeOfParallelism,
        });
    }

    public bool Post(T item)
    {
        // Returns false when the block declines the item, as it does after Dispose has called
        // Complete.
        return ActionBlock.Post(item);
    }

    public Task<bool> SendAsync(T item)
    {
        return DataflowBlock.SendAsync(ActionBlock, item);
    }

    public EasyActionBlock(Func<T, Task> action, int maxDegreeOfParallelism = 1)
    {
        // Only the async constructor creates this source, so it stays null for the sync one.
        CancellationTokenSource = new CancellationTokenSource();
        ActionBlock = new ActionBlock<T>(async (x) =>
        {
            try
            {
                await action?.Invoke(x);
            }
            catch (Exception ex)
            {
                ex.LogException();
            }
        }, new ExecutionDataflowBlockOptions()
        {
            MaxDegreeOfParallelism = maxDegreeOfParallelism,
            CancellationToken = CancellationTokenSource.Token
        });
    }

    private bool disposedValue;
    private readonly CancellationTokenSource CancellationTokenSource;

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                // Complete lets queued items finish and refuses new ones; cancelling the token
                // afterwards stops the async block's remaining work.
                ActionBlock.Complete();
                CancellationTokenSource?.SafeDispose(CancellationTokenSource.Cancel);
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
