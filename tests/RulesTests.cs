using System.Security.Cryptography;
using RiftInput.Core;

namespace RiftInput.Tests;

public class RulesTests
{
    private static readonly ChatTarget Game = new(42, 1000, 5, ChatScene.Match);

    [Fact]
    public void ChatStateFollowsEnterAndEsc()
    {
        var chat = new GameChatState();
        chat.PhysicalKey(13);
        Assert.Equal((ChatInputState.Closed, 0L), (chat.State, chat.Revision));
        chat.Attach(Game);
        chat.Attach(Game with { Scene = ChatScene.Lobby });
        Assert.Equal(1, chat.Revision);

        var seen = new List<ChatInputState>();
        foreach (int key in new[] { 13, 13, 27, 13, 27, 13, 27 })
        {
            chat.PhysicalKey(key);
            seen.Add(chat.State);
        }
        Assert.Equal([ChatInputState.Open, ChatInputState.Closed, ChatInputState.Menu, ChatInputState.Menu,
            ChatInputState.Closed, ChatInputState.Open, ChatInputState.Closed], seen);
        Assert.Equal(8, chat.Revision);
        chat.MarkOpened();
        chat.ConfirmClosed();
        Assert.Equal((ChatInputState.Closed, 10L), (chat.State, chat.Revision));
        chat.Attach(Game with { StartedAt = 6 });
        Assert.Equal(11, chat.Revision);
    }

    [Fact]
    public void PresenceShowsOncePerGameWindow()
    {
        var presence = new GamePresenceState();
        Assert.True(presence.ShouldShow(Game, false, true));
        Assert.False(presence.ShouldShow(Game with { Scene = ChatScene.Lobby }, false, true));
        Assert.False(presence.ShouldShow(Game with { Window = 7 }, true, true));
        Assert.Equal(ChatScene.Lobby, presence.Candidate?.Scene);
        presence.Dismiss(Game);
        Assert.False(presence.ShouldShow(Game, false, true));
        Assert.True(presence.ShouldShow(Game with { ProcessId = 2 }, false, true));
        Assert.False(presence.ShouldShow(Game with { ProcessId = 3 }, false, false));
        presence.Reset();
        Assert.True(presence.ShouldShow(Game, false, true));
        Assert.False(presence.ShouldShow(null, false, true));
        Assert.True(presence.ShouldShow(Game, false, true));
    }

    [Fact]
    public void HotkeysAllowLettersAndF6ToF10()
    {
        Assert.True(new HotkeyBinding(7, 0x41).IsValid);
        Assert.True(new HotkeyBinding(0, 0x79).IsValid);
        Assert.False(new HotkeyBinding(8, 0x41).IsValid);
        Assert.False(new HotkeyBinding(1, 0x5B).IsValid);
        Assert.False(new HotkeyBinding(1, 0x74).IsValid);
        Assert.True(new HotkeyBinding(0, 0x5A).IsBareLetter);
        Assert.False(new HotkeyBinding(2, 0x5A).IsBareLetter);

        var letter = new HotkeyBinding(0, 0x56);
        Assert.True(letter.EnabledInContext(true, true, false, true, true));
        Assert.False(letter.EnabledInContext(true, false, false, false, false));
        Assert.False(letter.EnabledInContext(true, true, true, false, false));
        Assert.False(letter.EnabledInContext(true, true, false, true, false));
        Assert.True(new HotkeyBinding(2, 0x56).EnabledInContext(true, false, true, true, false));
        Assert.False(new HotkeyBinding(2, 0x56).EnabledInContext(false, true, false, false, false));
    }

    [Fact]
    public void VoiceKeyFiresOnceAPress()
    {
        var trigger = new VoiceKeyTrigger();
        Assert.Equal([true, false, false, false], new[] { trigger.Sample(true, true), trigger.Sample(true, true),
            trigger.Sample(false, true), trigger.Sample(true, false) });

        trigger = new VoiceKeyTrigger();
        Assert.True(trigger.ObserveEvent(true, true));
        Assert.False(trigger.Sample(false, true));
        Assert.False(trigger.ObserveEvent(false, true));
        Assert.False(trigger.Sample(true, true));
        Assert.False(trigger.Sample(false, true));
        Assert.True(trigger.Sample(true, true));
    }

    [Theory]
    [InlineData(320, true)]
    [InlineData(480_000, true)]
    [InlineData(318, false)]
    [InlineData(321, false)]
    [InlineData(480_002, false)]
    public void AudioIsPcm16OfAtMostFifteenSeconds(int bytes, bool valid)
        => Assert.Equal(valid, AudioRules.Valid(new byte[bytes]));

    [Fact]
    public async Task FramesRoundTripAndBadSizesAreRefused()
    {
        var stream = new MemoryStream();
        await PipeProtocol.WriteAsync(stream, new SpeechMessage("7", "recognize", Audio: [1, 2, 255]));
        await PipeProtocol.WriteAsync(stream, new SpeechMessage("7", "result", Text: "对面没闪", ElapsedMilliseconds: 12));
        stream.Position = 0;
        SpeechMessage request = await PipeProtocol.ReadAsync(stream);
        Assert.Equal(("7", "recognize"), (request.Id, request.Kind));
        Assert.Equal([1, 2, 255], request.Audio);
        Assert.Equal(new SpeechMessage("7", "result", Text: "对面没闪", ElapsedMilliseconds: 12), await PipeProtocol.ReadAsync(stream));

        foreach (int size in new[] { 0, 1_000_001 })
            await Assert.ThrowsAsync<InvalidDataException>(() => PipeProtocol.ReadAsync(new MemoryStream(BitConverter.GetBytes(size))));
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            PipeProtocol.WriteAsync(new MemoryStream(), new SpeechMessage("8", "recognize", Audio: new byte[800_000])));
    }

    [Fact]
    public void SignedLeaseVerifiesAndChangesAreRefused()
    {
        using RSA key = RSA.Create(2048);
        string publicKey = key.ExportSubjectPublicKeyInfoPem();
        var lease = new LicenseLease("lease", Guid.NewGuid(), Guid.NewGuid(), "device", 1,
            DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch.AddDays(7));
        SignedDocument document = SignedDocuments.Sign(lease, key);
        Assert.Equal(lease, SignedDocuments.Verify<LicenseLease>(document, publicKey));

        SignedDocument changed = document with
        {
            Payload = SignedDocuments.Sign(lease with { OfflineUntil = DateTimeOffset.MaxValue }, key).Payload,
        };
        Assert.Throws<CryptographicException>(() => SignedDocuments.Verify<LicenseLease>(changed, publicKey));
        Assert.Throws<CryptographicException>(() =>
            SignedDocuments.Verify<LicenseLease>(document with { Payload = new string('A', 70_000) }, publicKey));
        Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", SignedDocuments.Hash("abc"));
    }
}
