/*
 * Enumerations for chat delivery outcomes, methods, scenes and input state, plus an adapter
 * contract for checking, focusing and submitting to a chat target.
 */
namespace RiftInput.Core;
public enum DeliveryStatus { SubmittedUnverified, Rejected, FailedUncertain }
public enum DeliveryMethod { Unicode, Clipboard }
public enum ChatScene { Match, Lobby, Friend, Diagnostic }
public enum ChatInputState { Closed, Open, Menu }
public interface IChatTargetAdapter
{
    bool IsCurrent(ChatTarget target);
    Task<bool> FocusAsync(ChatTarget target);
    Task<bool> WaitForKeysReleasedAsync(CancellationToken cancellationToken);
    Task<DeliveryResult> SubmitAsync(ChatTarget target, DeliveryRequest request);
}
