using RiftInput.Core;

namespace RiftInput.Tests;

public class DeliveryTests
{
    private static readonly ChatTarget Game = new(42, 1000, 5, ChatScene.Match);
    private static DeliveryRequest Request(string text = "对面没闪", bool confirmed = true)
        => new(text, confirmed, true, DeliveryMethod.Unicode);

    [Fact]
    public async Task DeliverySubmitsThroughTheAdapter()
    {
        var adapter = new ChatAdapter();
        DeliveryResult result = await new DeliverySession(Game).DeliverAsync(Request(), adapter);
        Assert.Equal(new DeliveryResult(DeliveryStatus.SubmittedUnverified, "sent", "对面没闪"), result);
        Assert.Equal(1, adapter.Submitted);
    }

    [Theory]
    [InlineData("chat_unconfirmed")]
    [InlineData("empty")]
    [InlineData("invalid_text")]
    [InlineData("target_or_keys")]
    [InlineData("focus")]
    [InlineData("target_changed")]
    [InlineData("cancelled")]
    public async Task DeliveryStopsAtEachUnsafeStep(string code)
    {
        var adapter = new ChatAdapter { Keys = code != "target_or_keys", Focus = code != "focus" };
        if (code == "target_changed") adapter.Current = new([true, false]);
        using var cancel = new CancellationTokenSource();
        if (code == "cancelled") cancel.Cancel();
        string text = code switch { "empty" => " ", "invalid_text" => "对面\n没闪", _ => "对面没闪" };
        DeliveryResult result = await new DeliverySession(Game)
            .DeliverAsync(Request(text, code != "chat_unconfirmed"), adapter, cancel.Token);
        Assert.Equal((DeliveryStatus.Rejected, code), (result.Status, result.Code));
        Assert.Equal(0, adapter.Submitted);
    }

    [Fact]
    public async Task DeliveryIsOneAttemptWithinAMinute()
    {
        var clock = new ManualClock();
        var session = new DeliverySession(Game, clock);
        clock.Ticks = TimeSpan.FromSeconds(60).Ticks;
        Assert.Equal("expired", (await session.DeliverAsync(Request(), new ChatAdapter())).Code);

        session = new DeliverySession(Game);
        await session.DeliverAsync(Request(), new ChatAdapter());
        Assert.False(session.CanAttempt);
        Assert.Equal("already_attempted", (await session.DeliverAsync(Request(), new ChatAdapter())).Code);

        DeliveryResult failed = await new DeliverySession(Game).DeliverAsync(Request(), new ChatAdapter { Throws = true });
        Assert.Equal((DeliveryStatus.FailedUncertain, "unexpected"), (failed.Status, failed.Code));
    }

    private static (GameChatState, AutoFillSession) Attached()
    {
        var chat = new GameChatState();
        chat.Attach(Game);
        return (chat, new AutoFillSession(Game, chat.Revision));
    }

    [Fact]
    public async Task AutoFillOpensAClosedChatThenFills()
    {
        var (chat, session) = Attached();
        var adapter = new FillAdapter();
        DeliveryResult result = await session.FillAsync("对面没闪", chat, adapter);
        Assert.Equal((DeliveryStatus.SubmittedUnverified, "filled"), (result.Status, result.Code));
        Assert.Equal((1, "对面没闪", ChatInputState.Open), (adapter.Opened, adapter.Filled, chat.State));

        chat.PhysicalKey(13);
        chat.PhysicalKey(13);
        adapter = new FillAdapter();
        await new AutoFillSession(Game, chat.Revision).FillAsync("打龙", chat, adapter);
        Assert.Equal((0, "打龙"), (adapter.Opened, adapter.Filled));
    }

    [Theory]
    [InlineData("invalid_text")]
    [InlineData("window")]
    [InlineData("revision")]
    [InlineData("menu")]
    [InlineData("foreground")]
    [InlineData("invalidated")]
    [InlineData("chat_open_failed")]
    [InlineData("cancelled")]
    public async Task AutoFillKeepsTheResultWhenTheContextMoves(string change)
    {
        var (chat, session) = Attached();
        var adapter = new FillAdapter { Foreground = change != "foreground", Opens = change != "chat_open_failed" };
        if (change == "window") chat.Attach(Game with { Window = 43 });
        if (change == "revision") chat.PhysicalKey(13);
        if (change == "menu") { chat.PhysicalKey(27); session = new AutoFillSession(Game, chat.Revision); }
        if (change == "invalidated") session.Invalidate();
        using var cancel = new CancellationTokenSource();
        if (change == "cancelled") cancel.Cancel();
        DeliveryResult result = await session.FillAsync(change == "invalid_text" ? "" : "对面没闪", chat, adapter, cancel.Token);
        string code = change is "invalid_text" or "chat_open_failed" or "cancelled" ? change : "context_changed";
        Assert.Equal((DeliveryStatus.Rejected, code), (result.Status, result.Code));
        Assert.Null(adapter.Filled);
    }

    [Fact]
    public async Task AutoFillIsOneAttemptAndReportsAdapterFailures()
    {
        var (chat, session) = Attached();
        await session.FillAsync("对面没闪", chat, new FillAdapter());
        Assert.Equal("already_attempted", (await session.FillAsync("对面没闪", chat, new FillAdapter())).Code);

        (chat, session) = Attached();
        DeliveryResult failed = await session.FillAsync("对面没闪", chat, new FillAdapter { Throws = true });
        Assert.Equal((DeliveryStatus.FailedUncertain, "input_error"), (failed.Status, failed.Code));
    }
}
