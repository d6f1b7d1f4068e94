/*
 * A cooperative pause switch: Pause installs a pending task, Resume clears and completes it, and
 * Wait holds callers until no pause is set.
 */
namespace Nova.Core;

public sealed class PauseGate
{
    TaskCompletionSource? waiting;

    public bool IsPaused => Volatile.Read(ref waiting) is not null;

    public void Pause()
    {
        Interlocked.CompareExchange(
            ref waiting,
            new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously),
            null
        );
    }

    public void Resume() => Interlocked.Exchange(ref waiting, null)?.TrySetResult();

    public async ValueTask Wait(CancellationToken ct)
    {
        // Loops because a new pause may be set right after a resume.
        while (Volatile.Read(ref waiting) is { } current)
            await current.Task.WaitAsync(ct);
        ct.ThrowIfCancellationRequested();
    }
}
