namespace RiftInput.Core;

/// <summary>一次单向投递请求；OCR 原文不会进入这个模型。</summary>
public sealed record DeliveryRequest(
    string Text,
    bool ChatConfirmed,
    bool SubmitEnter,
    DeliveryMethod Method);
