using RiftInput.Core;

// 示例：把一句识别文字交给 GameTerms.Correct，打印纠正后的文字和用到的规则。
CorrectedText result = GameTerms.Correct(string.Join(" ", args));
Console.WriteLine(result.Corrected);
foreach (TermRule rule in result.Applied) Console.WriteLine($"{rule.Heard} → {rule.Replacement}");
