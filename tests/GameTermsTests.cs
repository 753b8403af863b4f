using RiftInput.Core;

namespace RiftInput.Tests;

public class GameTermsTests
{
    [Fact]
    public void CorrectsRecognizedGameChat()
    {
        CorrectedText result = GameTerms.Correct("<|zh|><|NEUTRAL|><|Speech|><|withitn|>对面卢酰安没闪，控笼");
        Assert.Equal(("对面卢酰安没闪，控笼", "对面卢锡安没闪，控龙"), (result.Original, result.Corrected));
        Assert.Equal([new TermRule("卢酰安", "卢锡安"), new TermRule("控笼", "控龙")], result.Applied);
        Assert.Equal((9, 23), (GameTerms.ChampionCount, GameTerms.VocabularyCount));
    }

    [Theory]
    [InlineData("盖轮没闪", "盖伦王没闪")] // a custom rule wins over Defaults
    [InlineData("越南没闪", "月男没闪")]
    [InlineData("小心虾子有大招", "小心瞎子有大招")]
    [InlineData("我喜欢越南菜", "我喜欢越南菜")]
    [InlineData("虾子在上路", "虾子在上路")]
    [InlineData("我先买针眼再走", "我先买真眼再走")]
    [InlineData("我长了针眼", "我长了针眼")]
    [InlineData("对面亚索美闪了", "对面亚索没闪了")]
    [InlineData("今天梅闪", "今天梅闪")]
    [InlineData("路锡安在下路", "卢锡安在下路")] // homophones of a three-character term
    [InlineData("拉刻丝没有大招", "拉克丝没有大招")]
    public void CorrectsOnlyInGameContext(string heard, string corrected)
        => Assert.Equal(corrected, GameTerms.Correct(heard, [new TermRule("盖轮", "盖伦王")]).Corrected);
}
