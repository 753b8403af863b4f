using RiftInput.Core;

namespace RiftInput.Tests;

/// <summary>The caller's part: the assistant hands in these adapters for the game window.</summary>
internal sealed class ChatAdapter : IChatTargetAdapter
{
    public Queue<bool> Current = new([true, true]);
    public bool Keys = true, Focus = true, Throws;
    public int Submitted;

    public bool IsCurrent(ChatTarget target) => Current.Dequeue();
    public Task<bool> FocusAsync(ChatTarget target) => Task.FromResult(Focus);
    public Task<bool> WaitForKeysReleasedAsync(CancellationToken cancellationToken) => Task.FromResult(Keys);
    public Task<DeliveryResult> SubmitAsync(ChatTarget target, DeliveryRequest request)
    {
        if (Throws) throw new IOException("SendInput failed");
        Submitted++;
        return Task.FromResult(new DeliveryResult(DeliveryStatus.SubmittedUnverified, "sent", request.Text));
    }
}

internal sealed class FillAdapter : IAutoFillTarget
{
    public bool Foreground = true, Opens = true, Throws;
    public int Opened;
    public string? Filled;

    public bool IsForeground(ChatTarget target) => Foreground;
    public Task<bool> WaitForKeysReleasedAsync(CancellationToken cancellationToken) => Task.FromResult(true);
    public Task<bool> OpenChatAsync(ChatTarget target, CancellationToken cancellationToken)
    {
        Opened++;
        return Task.FromResult(Opens);
    }
    public Task<DeliveryResult> FillOnlyAsync(ChatTarget target, string text, CancellationToken cancellationToken)
    {
        if (Throws) throw new IOException("clipboard busy");
        Filled = text;
        return Task.FromResult(new DeliveryResult(DeliveryStatus.SubmittedUnverified, "filled", text));
    }
}

internal sealed class ManualClock : TimeProvider
{
    public long Ticks;
    public override long TimestampFrequency => TimeSpan.TicksPerSecond;
    public override long GetTimestamp() => Ticks;
}
