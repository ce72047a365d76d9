/*
 * Lets download code pause and resume cooperatively. Pause installs a pending task, and
 * WaitIfPausedAsync awaits it between work steps. Resume swaps the task out under the lock, then
 * completes it to free every waiter at once.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Calretia.Launcher.Services;

/// <summary>
/// Cooperative pause for downloads.
/// </summary>
public sealed class DownloadPauseGate
{
    private readonly object _gate = new();
    private TaskCompletionSource<bool> _pausedTcs;

    public bool IsPaused
    {
        get
        {
            lock (_gate)
            {
                return _pausedTcs != null;
            }
        }
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (_pausedTcs == null)
            {
                // Continuations run asynchronously so waiters do not execute inline inside
                // Resume's TrySetResult.
                _pausedTcs = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }
        }
    }

    public void Resume()
    {
        TaskCompletionSource<bool> tcs;
        lock (_gate)
        {
            tcs = _pausedTcs;
            _pausedTcs = null;
        }

        tcs?.TrySetResult(true);
    }

    public async Task WaitIfPausedAsync(CancellationToken ct)
    {
        Task waitTask;
        lock (_gate)
        {
            waitTask = _pausedTcs?.Task;
        }

        // Cancelling ct ends this wait with an exception but leaves the gate paused.
        if (waitTask != null)
            await waitTask.WaitAsync(ct);
    }
}
