/*
 * Carries an attempt's status, a short code and a user-facing message.
 */
namespace RiftInput.Core;

public sealed record DeliveryResult(
    DeliveryStatus Status,
    string Code,
    string Message);
