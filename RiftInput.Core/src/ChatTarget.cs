namespace RiftInput.Core;

/// <summary>已由平台层捕获的聊天目标。</summary>
public sealed record ChatTarget(
    nint Window,
    int ProcessId,
    long StartedAt,
    ChatScene Scene);
