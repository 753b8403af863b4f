/*
 * Tracks the game's chat input state from observed Enter and Escape keys, bumping a Revision
 * counter that sessions compare to detect any change. The file also holds ContextualGameTerms,
 * which proposes at most one term replacement at a given text offset. It does so only when the
 * clause before the offset and the text after it fit fixed patterns. Match tries hero aliases with
 * a subject prefix and state predicate first, then "AT" to "AD", then "针眼" in a ward phrase, then
 * "美闪"/"梅闪" after a hero subject. It returns the first hit or null.
 */
using System.Text.RegularExpressions;

namespace RiftInput.Core;

public sealed class GameChatState
{
    public ChatTarget? Target { get; private set; }
    public ChatInputState State { get; private set; } = ChatInputState.Closed;
    /// <summary>
    /// This increments on each target change and each handled key, even when State itself stays the
    /// same.
    /// </summary>
    public long Revision { get; private set; }

    public void Attach(ChatTarget? target)
    {
        // For the same window it returns early, keeping State and Revision, so a repeated Attach
        // does not invalidate sessions.
        if (GamePresenceState.SameWindow(Target, target)) return;
        Target = target; State = ChatInputState.Closed; Revision++;
    }

    public void PhysicalKey(int key)
    {
        // Keys are ignored until a target is attached.
        if (Target is null) return;
        // 13 is the Enter virtual key: Closed becomes Open and Open becomes Closed, while Menu
        // stays Menu but still bumps Revision.
        if (key == 13)
        {
            // 真正 Enter 会经过设置菜单按钮。这是焦点关系，不是漏键。
            if (State != ChatInputState.Menu) State = State == ChatInputState.Open ? ChatInputState.Closed : ChatInputState.Open;
            Revision++;
        }
        else if (key == 27)
        {
            // 27 is Escape: Closed becomes Menu, and Open or Menu becomes Closed.
            State = State == ChatInputState.Closed ? ChatInputState.Menu : ChatInputState.Closed;
            Revision++;
        }
    }

    /// <summary>
    /// Both bump Revision, so a caller that remembered the old value must reread it.
    /// </summary>
    public void MarkOpened() { State = ChatInputState.Open; Revision++; }
    public void ConfirmClosed() { State = ChatInputState.Closed; Revision++; }
}

/// <summary>
/// 游戏内可选助手句：只做上下文内确定的别名/术语替换；
/// 不改变动词、人物角色，也不碰 OCR。
/// </summary>
internal static class ContextualGameTerms
{
    /// <summary>
    /// 兼容已知敌方别名。
    /// 保护：己方表达不会把己方写成敌 AD；普通生活语不会触发；物理 OCR 正文不参与。
    /// </summary>
    private static readonly Dictionary<string, string> HeroErrors = new(StringComparer.Ordinal)
    {
        ["卢酰安"] = "卢锡安",
        ["厄斐流失"] = "厄斐琉斯",
        ["泽力"] = "泽丽",
        ["泽利"] = "泽丽",
        ["派刻"] = "派克",
        ["越南"] = "月男",
        ["虾子"] = "瞎子",
    };

    /// <summary>
    /// The clause before a word must equal one of these exactly. The empty entry lets a word at the
    /// start of a clause qualify.
    /// </summary>
    private static readonly string[] SubjectPrefixes =
    [
        "对面的ADC", "对面的AD", "对面ADC", "对面AD", "敌方ADC",
        "对面那个", "对面的", "我方的", "敌方的", "对方的", "他们的", "我们的", "对面", "敌方", "我方", "对方", "我们", "小心", "注意", "盯住", "先杀", "别追", "等", ""
    ];

    /// <summary>
    /// The ignore-case set lets "adc" or "Ad" count as a role.
    /// </summary>
    private static readonly HashSet<string> Nicknames = new(StringComparer.OrdinalIgnoreCase)
    {
        // Riot 游戏术语/角色别称：直接说英雄名也应触发。
        "月男", "瞎子", "盲僧", "女枪", "男枪", "石头人", "狗头", "鳄鱼", "皇子", "发条", "大嘴", "挖掘机",
        "剑姬", "剑魔", "剑圣", "大树", "冰鸟", "妖姬", "小法", "小鱼人", "小炮", "机器人", "卡牌", "寡妇",
        "豹女", "蜘蛛", "人马", "猪妹", "酒桶", "泰坦", "日女", "锤石", "牛头", "龙龟", "乌鸦", "船长",
        "AD", "ADC", "AP", "辅助", "打野", "上单", "中单"
    };

    private static bool Starts(string text, int offset, string word)
        => text.AsSpan(offset).StartsWith(word, StringComparison.Ordinal);

    /// <summary>
    /// This scans back to the nearest ASCII or full-width sentence mark or newline. For "好的，对面卢酰安"
    /// with the offset at "卢", it returns "对面".
    /// </summary>
    private static string ClauseBefore(string text, int offset)
    {
        int start = offset;
        while (start > 0 && "，。！？；,.!?;\r\n".IndexOf(text[start - 1]) < 0) start--;
        return text[start..offset].Trim();
    }

    private static bool SubjectBoundary(string text, int offset)
        => SubjectPrefixes.Contains(ClauseBefore(text, offset), StringComparer.Ordinal);

    // 每个英雄只能命中可辩护的状态谓词；虾子只接受自己的可见状态。
    private static readonly Regex CombatPredicate = new(
        "\\A(?:没(?:有)?(?:闪(?:现)?|治疗|净化|大(?:招)?|位移|惩戒)|[美梅]闪|有(?:大招|闪现)|在(?:上路|中路|下路|上半区|下半区|野区|龙坑|河道)|到[一二三四五六七八九十0-9]+级|回城|出装)",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(30));
    /// <summary>
    /// This is narrower than CombatPredicate and has no lane, level or item phrases.
    /// </summary>
    private static readonly Regex ShrimpPredicate = new(
        "\\A(?:没(?:有)?(?:闪(?:现)?|大(?:招)?|惩戒)|[美梅]闪|有大招|在(?:上半区|下半区))",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(30));

    // 明确插眼先修 OCR；“针眼”不会制造第二个通用术语字典。
    private static readonly Regex WardPrefix = new(
        "\\A(?:(?:我|你|我们|辅助|打野|帮我)(?:先)?)?(?:回家|回城)?(?:先|再)?(?:买|补|带|插|放)(?:一个|一根|两根|两个|个|根|枚)?\\z",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(30));

    internal static TermRule? Match(string text, int offset)
    {
        foreach (var (heard, corrected) in HeroErrors)
        {
            if (!Starts(text, offset, heard) || !SubjectBoundary(text, offset)) continue;
            // The rest after the alias is trimmed at its start. For "对面卢酰安没闪", the clause "对面" and
            // the rest "没闪" give ("卢酰安", "卢锡安").
            string rest = text[(offset + heard.Length)..].TrimStart();
            bool ok = heard == "虾子" ? ShrimpPredicate.IsMatch(rest) : CombatPredicate.IsMatch(rest);
            if (ok) return new(heard, corrected);
        }
        // "AT" matches in any case, and Heard keeps the original casing of the two chars.
        if (offset + 2 <= text.Length && text.AsSpan(offset, 2).Equals("AT", StringComparison.OrdinalIgnoreCase) &&
            SubjectBoundary(text, offset) && CombatPredicate.IsMatch(text[(offset + 2)..].TrimStart())) return new(text.Substring(offset, 2), "AD");

        if (Starts(text, offset, "针眼") && WardPrefix.IsMatch(ClauseBefore(text, offset)) && WardEnd(text, offset + 2))
            return new("针眼", "真眼");

        foreach (string heard in new[] { "美闪", "梅闪" })
        {
            // For "对面盲僧美闪了", the clause "对面盲僧" is a hero subject and "了" passes FlashEnd, so the
            // result is ("美闪", "没闪").
            if (Starts(text, offset, heard) && FlashEnd(text, offset + heard.Length) && IsHeroSubject(ClauseBefore(text, offset)))
                return new(heard, "没闪");
        }

        return null;
    }

    /// <summary>
    /// The flash word must end the text or be followed by punctuation, whitespace or one of these
    /// listed words.
    /// </summary>
    private static bool FlashEnd(string text, int end)
        => end == text.Length || char.IsPunctuation(text[end]) || char.IsWhiteSpace(text[end]) ||
           // 游戏术语本身是确定的没闪现；保持动作地位，不添加“有”等不存在语义。
           new[] { "了", "可以", "赶紧", "先", "别", "快", "我们", "注意", "小心", "抓", "来", "直接" }.Any(
               s => text.AsSpan(end).StartsWith(s, StringComparison.Ordinal));

    private static bool WardEnd(string text, int end)
        => end == text.Length || char.IsPunctuation(text[end]) || char.IsWhiteSpace(text[end]) ||
           new[] { "再", "然后", "吧", "啊", "了", "给", "去龙坑", "去河道", "在龙坑", "在河道", "在草丛", "在三角草" }.Any(
               s => text.AsSpan(end).StartsWith(s, StringComparison.Ordinal));

    /// <summary>
    /// For each prefix the clause starts with, the trimmed remainder must name a hero, nickname or
    /// alias. It may also be a GameVocabulary match that covers the whole remainder and maps to a
    /// hero.
    /// </summary>
    private static bool IsHeroSubject(string prefix)
    {
        foreach (string subject in SubjectPrefixes)
        {
            if (!prefix.StartsWith(subject, StringComparison.Ordinal)) continue;
            string role = prefix[subject.Length..].Trim();
            if (GameVocabulary.IsHero(role) || Nicknames.Contains(role) || HeroErrors.ContainsKey(role)) return true;
            TermRule? exact = GameVocabulary.Match(role, 0);
            if (exact is not null && exact.Heard.Length == role.Length && GameVocabulary.IsHero(exact.Replacement)) return true;
        }
        return false;
    }
}
