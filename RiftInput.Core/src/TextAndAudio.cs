/*
 * Corrects recognized text with game-term rules, bounds PCM16 audio size, and turns voice-key
 * polls and events into single activations. Correction scans tag-stripped text left to right,
 * trying explicit rules first, then the contextual and vocabulary matchers.
 */
using System.Text.RegularExpressions;
namespace RiftInput.Core;
public sealed record TermRule(string Heard, string Replacement);
public sealed record CorrectedText(string Original,string Corrected,IReadOnlyList<TermRule> Applied);
public static partial class GameTerms
{
    public static readonly TermRule[] Defaults = new[] { new TermRule("AD没闪","AD 没闪"), new TermRule("ad没闪","AD 没闪"), new TermRule("控笼","控龙"), new TermRule("忙僧","盲僧"), new TermRule("盖轮","盖伦"), new TermRule("啦克丝","拉克丝"), new TermRule("布龙","布隆"), new TermRule("亚锁","亚索"), new TermRule("中亚沙漏","中娅沙漏"), new TermRule("复活家","复活甲"), new TermRule("水银式带","水银饰带"), new TermRule("峡谷先峰","峡谷先锋"), new TermRule("大笼集合","大龙集合"), new TermRule("小笼集合","小龙集合"), new TermRule("下路双招全交","下路双召全交"), new TermRule("上单没山","上单没闪"), new TermRule("中单没山","中单没闪"), new TermRule("辅助没山","辅助没闪") };
    public static int ChampionCount => GameVocabulary.ChampionCount;
    public static int VocabularyCount => GameVocabulary.TermCount;
    public static CorrectedText Correct(string text,IEnumerable<TermRule>? custom=null)
    {
        var clean=Tags().Replace(text,"").Trim();
        // Custom rules come before defaults, so DistinctBy keeps the custom rule for each Heard,
        // and sorting longest first makes the first hit the longest match.
        var rules=(custom ?? Array.Empty<TermRule>()).Concat(Defaults).Where(r=>!string.IsNullOrWhiteSpace(r.Heard)&&!string.IsNullOrWhiteSpace(r.Replacement)).DistinctBy(r=>r.Heard).OrderByDescending(r=>r.Heard.Length).ToArray();
        var output=new System.Text.StringBuilder();var applied=new List<TermRule>();
        for(int i=0;i<clean.Length;)
        {
            var match=rules.FirstOrDefault(r=>clean.AsSpan(i).StartsWith(r.Heard,StringComparison.Ordinal))
                ?? ContextualGameTerms.Match(clean,i)
                ?? GameVocabulary.Match(clean,i);
            // Unmatched characters pass through one at a time, and identity matches still consume
            // text but are not reported as applied.
            if(match is null){output.Append(clean[i]);i++;continue;}
            output.Append(match.Replacement);i+=match.Heard.Length;if(match.Heard!=match.Replacement)applied.Add(match);
        }
        return new CorrectedText(clean,output.ToString(),applied);
    }
    [GeneratedRegex("<\\|[^|]*\\|>")] private static partial Regex Tags();
}
public static class AudioRules
{
    public const int SampleRate=16_000;
    public const int MaximumBytes=480_000; // 15 seconds, 16 kHz, PCM16 mono
    /// <summary>
    /// 320 bytes is 160 samples, or 10 ms at 16 kHz, and an even length keeps whole 16-bit samples.
    /// </summary>
    public static bool Valid(byte[] pcm)=>pcm.Length is>=320 and<=MaximumBytes && pcm.Length%2==0;
}
public sealed class VoiceKeyTrigger
{
    private bool _down;
    private bool _eventHeld;
    private bool _waitForPollRelease;
    public bool IsDown=>_down;
    /// <summary>
    /// Fires only on a rising edge, and the edge is consumed even when not allowed, so holding the
    /// key never fires later.
    /// </summary>
    public bool Sample(bool down,bool allowed)
    {
        if(_eventHeld)return false;
        if(_waitForPollRelease){if(!down)_waitForPollRelease=false;return false;}
        var activated=down&&!_down;
        _down=down;
        return activated&&allowed;
    }


    /// <summary>
    /// An event press suppresses polling until the key is released, then polling stays ignored
    /// until it also reads up, so a lagging poll cannot retrigger.
    /// </summary>
    public bool ObserveEvent(bool down,bool allowed)
    {
        var activated=down&&!_down;
        _eventHeld=_down=down;
        if(!down)_waitForPollRelease=true;
        return activated&&allowed;
    }
}
