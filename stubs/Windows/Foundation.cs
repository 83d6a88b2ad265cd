// Stands in for the Windows API (Windows.Foundation) on net10.0, doing only what the USB phone code and
// DeviceService need: an awaitable IAsyncOperation with AsTask, and TypedEventHandler for DeviceWatcher and
// HidDevice events.
using System.Runtime.CompilerServices;

namespace Windows.Foundation;

/// <summary>
/// An asynchronous operation of the Windows API; awaited directly or through AsTask.
/// </summary>
public interface IAsyncOperation<TResult>
{
    Task<TResult> AsTask();

    /// <summary>
    /// Stops waiting (OperationCanceledException) when the token is cancelled.
    /// </summary>
    Task<TResult> AsTask(CancellationToken cancellationToken);

    TaskAwaiter<TResult> GetAwaiter();
}

/// <summary>
/// An IAsyncOperation over a Task.
/// </summary>
internal sealed class AsyncOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
{
    public Task<TResult> AsTask() => task;

    public Task<TResult> AsTask(CancellationToken cancellationToken) => task.WaitAsync(cancellationToken);

    public TaskAwaiter<TResult> GetAwaiter() => task.GetAwaiter();
}

public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
