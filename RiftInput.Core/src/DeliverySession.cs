/*
 * Holds one captured ChatTarget for a single delivery attempt that may submit text through
 * IChatTargetAdapter. DeliverAsync checks the request fields and expiry before it marks the
 * session consumed, so those rejections leave it usable. After that claim it checks the target,
 * waits for key release and focuses the window. It then rechecks expiry and target before handing
 * off to SubmitAsync. Expiry is measured with the given TimeProvider, 60 seconds from
 * construction, or earlier through Invalidate.
 */
namespace RiftInput.Core;

public sealed class DeliverySession
{
    private readonly TimeProvider _clock;
    private readonly long _createdAt;
    private int _consumed;
    private int _invalidated;

    public DeliverySession(ChatTarget target, TimeProvider? clock = null)
    {
        // A caller may pass its own TimeProvider to control elapsed time; null uses the system
        // clock.
        _clock = clock ?? TimeProvider.System;
        _createdAt = _clock.GetTimestamp();
        Target = target;
    }

    public ChatTarget Target { get; }
    public bool Consumed => Volatile.Read(ref _consumed) != 0;
    /// <summary>为稳定尝试保留的目标会话；已消费或超时后不能再捕获结果。</summary>
    public bool CanAttempt => !Consumed && !Invalid;
    public void Invalidate() => Interlocked.Exchange(ref _invalidated, 1);

    /// <summary>
    /// This is true once Invalidate was called or once 60 seconds have passed, checked again after
    /// each await.
    /// </summary>
    private bool Invalid => Volatile.Read(ref _invalidated) != 0 ||
        _clock.GetElapsedTime(_createdAt) >= TimeSpan.FromSeconds(60);

    /// <summary>即使外部尚未发送，单个会话只能有一次尝试。</summary>
    public async Task<DeliveryResult> DeliverAsync(
        DeliveryRequest request,
        IChatTargetAdapter adapter,
        CancellationToken cancellationToken = default)
    {
        if (!request.ChatConfirmed) return Reject("chat_unconfirmed", "请先确认目标聊天框已打开。");
        if (string.IsNullOrWhiteSpace(request.Text)) return Reject("empty", "请输入文字。");
        if (request.Text.Length > 200 || request.Text.Any(char.IsControl))
            return Reject("invalid_text", "单次最多 200 个 UTF-16 字符，不能包含换行、制表符等控制字符。");
        if (Invalid) return Reject("expired", "目标已失效，请回到聊天框后再次点击助手输入框。");
        // Only one caller gets past this atomic flip from 0 to 1, and every later call is
        // rejected.
        if (Interlocked.CompareExchange(ref _consumed, 1, 0) != 0)
            return Reject("already_attempted", "本次已尝试投递；请检查聊天框，不会自动重试。");

        try
        {
            if (!adapter.IsCurrent(Target) || !await adapter.WaitForKeysReleasedAsync(cancellationToken))
                return Reject("target_or_keys", "目标改变或按键尚未松开，本次已停止。");
            // Expiry is checked again because the key wait may have used up part of the 60
            // seconds.
            if (Invalid || !await adapter.FocusAsync(Target))
                return Reject("focus", "无法恢复目标窗口，本次已停止。");
            if (Invalid || !adapter.IsCurrent(Target))
                return Reject("target_changed", "目标已改变，本次已停止。");
            // 外部发送边界：取消只能阻止尚未发生的操作。
            cancellationToken.ThrowIfCancellationRequested();
            // SubmitAsync gets no token, so once it is reached cancellation cannot stop the send.
            return await adapter.SubmitAsync(Target, request);
        }
        catch (OperationCanceledException)
        {
            return Reject("cancelled", "投递已取消。");
        }
        catch
        {
            // The send may already have happened, so this reports FailedUncertain and never
            // retries.
            return new DeliveryResult(
                DeliveryStatus.FailedUncertain,
                "unexpected",
                "投递异常，结果未确认。请检查聊天框，不会自动重试。");
        }
    }

    private static DeliveryResult Reject(string code, string message)
        => new(DeliveryStatus.Rejected, code, message);
}
