/*
 * Runs one attempt to type text into a game's chat box without submitting it. FillAsync can run
 * only once per instance, and it rejects bad text before touching the game. Before and after each
 * wait or action it calls Current, which needs the session to be under 60 seconds old and not
 * invalidated. Current also needs the same window, the expected GameChatState revision, a state
 * other than Menu, and the target in the foreground. If chat is closed, the adapter opens it, the
 * shared GameChatState is marked open and its new revision becomes the expected one. Cancellation
 * before the write gives Rejected, and unknown exceptions give FailedUncertain.
 */
namespace RiftInput.Core;

/// <summary>自动填入的最终确认。只填日志文本，绝不提交。</summary>
public sealed class AutoFillSession
{
    private readonly ChatTarget _target;
    private readonly long _createdRevision;
    /// <summary>
    /// Current compares this start tick against 60,000 ms, so the session stops passing its checks
    /// one minute after construction.
    /// </summary>
    private readonly long _started = Environment.TickCount64;
    /// <summary>
    /// Both flags are ints so Interlocked and Volatile can set and read them while FillAsync is
    /// awaiting on another thread.
    /// </summary>
    private int _used;
    private int _invalidated;

    public AutoFillSession(ChatTarget target, long revision)
    {
        _target = target;
        _createdRevision = revision;
    }

    public void Invalidate() => Interlocked.Exchange(ref _invalidated, 1);

    public async Task<DeliveryResult> FillAsync(
        string text, GameChatState chat, IAutoFillTarget adapter,
        CancellationToken cancellationToken = default)
    {
        // This claim comes before the text check, so a call rejected for invalid text still uses
        // up the session.
        if (Interlocked.CompareExchange(ref _used, 1, 0) != 0)
            return Reject("already_attempted", "本次已处理，不会重复填入。");
        // The limit is 200 UTF-16 chars, and char.IsControl rejects newlines and tabs.
        if (string.IsNullOrWhiteSpace(text) || text.Length > 200 || text.Any(char.IsControl))
            return Reject("invalid_text", "文字为空、过长或含控制字符，已保留结果。");

        try
        {
            if (!Current(_createdRevision, chat, adapter)) return Reject("context_changed", "游戏窗口或聊天状态已改变，未填入；结果已保留。");
            // Current is checked again after the key wait because the window or chat state may
            // change while keys are held.
            if (!await adapter.WaitForKeysReleasedAsync(cancellationToken) ||
                !Current(_createdRevision, chat, adapter))
                return Reject("context_changed", "游戏窗口或聊天状态已改变，未填入；结果已保留。");

            // This starts at the creation revision and is replaced only after this session itself
            // opens chat.
            long revision = _createdRevision;
            if (chat.State == ChatInputState.Closed)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!await adapter.OpenChatAsync(_target, cancellationToken))
                    return Reject("chat_open_failed", "未能打开聊天框，结果已保留。");
                // The old revision is still expected here, because MarkOpened has not yet bumped
                // it.
                if (!Current(revision, chat, adapter)) return Reject("context_changed", "聊天状态已改变，未填入。");
                chat.MarkOpened();
                // MarkOpened increments Revision once, so the new value is reread and any later
                // bump by a key or Attach fails Current.
                revision = chat.Revision;
                await Task.Delay(180, cancellationToken); // 等文本框稳定，避免游戏按键误触发
            }

            if (!Current(revision, chat, adapter) ||
                !await adapter.WaitForKeysReleasedAsync(cancellationToken) ||
                !Current(revision, chat, adapter))
                return Reject("context_changed", "聊天状态已改变，未填入；结果已保留。");

            // This is the last point where cancellation is honoured, because FillOnlyAsync writes
            // to the game.
            cancellationToken.ThrowIfCancellationRequested();
            // 此处开始才离开本应用向目标写入；取消只阻止更早阶段。
            return await adapter.FillOnlyAsync(_target, text, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return Reject("cancelled", "已取消，未继续填入。");
        }
        catch
        {
            // An unknown exception may come after text reached the game, so the result is
            // FailedUncertain rather than Rejected.
            return new(DeliveryStatus.FailedUncertain, "input_error", "填入失败，结果已保留，请检查聊天框。");
        }
    }

    private static DeliveryResult Reject(string code, string message)
        => new(DeliveryStatus.Rejected, code, message);
    /// <summary>
    /// Every condition must hold, and the Menu state fails even when the revision matches.
    /// </summary>
    private bool Current(long expectedRevision, GameChatState chat, IAutoFillTarget adapter)
        => Environment.TickCount64 - _started < 60_000 &&
           Volatile.Read(ref _invalidated) == 0 &&
           GamePresenceState.SameWindow(chat.Target, _target) &&
           chat.Revision == expectedRevision &&
           // 一次自动先开框后已是 Open；Enter 菜单按钮不会丢失身份。
           chat.State != ChatInputState.Menu &&
           adapter.IsForeground(_target);
}
