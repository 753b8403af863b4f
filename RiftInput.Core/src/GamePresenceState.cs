/*
 * Decides when a foreground chat window should trigger a preview. ShouldShow returns true once for
 * each newly seen window, and stays false for the window last dismissed or already shown. Dismiss
 * forgets the shown window and remembers the dismissed one, while Reset clears both.
 */
namespace RiftInput.Core;

public sealed class GamePresenceState
{
    private ChatTarget? _dismissed, _visible;

    public ChatTarget? Candidate { get; private set; }

    public bool ShouldShow(ChatTarget? foreground, bool assistantHasFocus, bool enabled)
    {
        // Candidate follows the foreground even while disabled, but it keeps its last value while
        // the assistant has focus.
        if (!assistantHasFocus) Candidate = foreground;
        if (!enabled)
        {
            _visible = null;
            return false;
        }
        // 助手自己的窗口切到前台时不应取消预览。
        if (assistantHasFocus) return false;
        if (foreground is null)
        {
            _visible = null;
            return false;
        }
        if (SameWindow(foreground, _dismissed) || SameWindow(foreground, _visible)) return false;
        _visible = foreground;
        return true;
    }

    public void Dismiss(ChatTarget? target)
    {
        _dismissed = target;
        _visible = null;
    }

    public void Reset()
    {
        _visible = null;
        _dismissed = null;
    }

    /// <summary>
    /// A window counts as the same only if its handle, process id and start time all match, so a
    /// new process with a reused handle or id is new. A null on either side is never a match.
    /// </summary>
    public static bool SameWindow(ChatTarget? a, ChatTarget? b) =>
        a is not null && b is not null && a.Window == b.Window &&
        a.ProcessId == b.ProcessId && a.StartedAt == b.StartedAt;
}
