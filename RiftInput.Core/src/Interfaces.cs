/*
 * Contracts for outside services: filling text into a foreground chat target, activating and
 * refreshing a license, and recognizing speech from raw PCM16 audio buffers.
 */
namespace RiftInput.Core;
public interface IAutoFillTarget
{
    bool IsForeground(ChatTarget target);
    Task<bool> WaitForKeysReleasedAsync(CancellationToken cancellationToken);
    Task<bool> OpenChatAsync(ChatTarget target,CancellationToken cancellationToken);
    Task<DeliveryResult> FillOnlyAsync(ChatTarget target,string text,CancellationToken cancellationToken);
}
public sealed record LicenseState;
public interface ILicenseClient
{
    LicenseState State{get;}
    Task<LicenseState> ActivateAsync(string code,CancellationToken cancellationToken=default);
    Task<LicenseState> RefreshAsync(bool force=false,CancellationToken cancellationToken=default);
    Task UnbindAsync(CancellationToken cancellationToken=default);
}
public sealed record SpeechResult;
public interface ISpeechRecognizer:IAsyncDisposable
{
    Task WarmupAsync(CancellationToken cancellationToken=default);
    /// <summary>
    /// Audio is passed as a raw PCM16 byte array, and AudioRules.Valid defines the lengths the core
    /// code accepts.
    /// </summary>
    Task<SpeechResult> RecognizeAsync(byte[] pcm16,CancellationToken cancellationToken=default);
}
