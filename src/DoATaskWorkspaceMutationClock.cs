/*
 * Enforces a deadline on the first workspace mutation. The first BeforeMutation call checks UTC
 * time against performBy, passes a timestamp to onBegin, checks again, then records the start.
 * Later calls return at once.
 */
namespace MelsaTra;

internal sealed class DoATaskWorkspaceMutationClock
{
    private readonly DateTimeOffset performBy;
    private readonly Action<string>? onBegin;

    internal bool Began { get; private set; }
    internal string? StartedAt { get; private set; }

    internal DoATaskWorkspaceMutationClock(DateTimeOffset performBy, Action<string>? onBegin)
    {
        this.performBy = performBy;
        this.onBegin = onBegin;
    }

    internal void BeforeMutation()
    {
        if (Began) return;
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (now >= performBy) throw new DoATaskWorkspaceApplyBrokerException("approval_expired");
        string timestamp = DoATaskWorkspaceApplyProtocol.Timestamp(now);
        onBegin?.Invoke(timestamp);
        // Checked again after the callback, so time spent inside it still counts against the
        // deadline.
        if (DateTimeOffset.UtcNow >= performBy) throw new DoATaskWorkspaceApplyBrokerException("approval_expired");
        StartedAt = timestamp;
        Began = true;
    }
}
