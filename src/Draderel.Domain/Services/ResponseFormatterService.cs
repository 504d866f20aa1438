/*
 * Rewrites markdown-style model output for display. Bold markers are stripped from every line, and
 * each heading line loses its hash marks and gains an emoji chosen from keywords in its title. The
 * lines are then rejoined with the platform newline.
 */
using System;
using System.Text.RegularExpressions;
using Draderel.Domain.Interfaces;

namespace Draderel.Domain.Services;

public class ResponseFormatterService : IResponseFormatterService
{
    public string Format(string text)
    {
        // Null, empty or whitespace-only input is returned unchanged.
        if (string.IsNullOrWhiteSpace(text)) return text;

        // Başlıkları Düzelt: simge eşleştirmesi
        var headerPattern = @"^(#{1,6})\s+(.+)$";
        // All three line-ending styles split lines, so mixed input comes back with
        // Environment.NewLine throughout.
        var lines = text.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        
        for (int i = 0; i < lines.Length; i++)
        {
            // ** (bold) etiketlerini temizle
            lines[i] = lines[i].Replace("**", "");

            // The pattern needs one to six hashes, then whitespace, then text. So "## Key
            // Findings" becomes "🧬 Key Findings", while "#Title" and "####### x" stay as they are.
            var match = Regex.Match(lines[i], headerPattern);
            if (match.Success)
            {
                var title = match.Groups[2].Value.Trim();
                
                // Simge belirle
                var icon = GetIconForTitle(title);
                
                // Markdown başlık işaretlerini kaldır, ikonu en başa kat
                lines[i] = $"{icon}{title}";
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

private string GetIconForTitle(string title)
{
    // Checks run in order and the first match wins, so "Summary of Findings" gets the findings
    // icon.
    // Culture-free, so under a Turkish culture "Insight" still lowers to "insight".
    var lower = title.ToLowerInvariant();
    if (lower.Contains("finding") || lower.Contains("bulgu") || lower.Contains("discovery")) return "🧬 ";
    if (lower.Contains("summary") || lower.Contains("özet") || lower.Contains("landscape")) return "📊 ";
    if (lower.Contains("trend") || lower.Contains("eğilim") || lower.Contains("future")) return "📈 ";
    if (lower.Contains("conclusion") || lower.Contains("sonuç") || lower.Contains("final")) return "🏁 ";
    if (lower.Contains("takeaway") || lower.Contains("highlight") || lower.Contains("insight")) return "💡 ";
    if (lower.Contains("sustainability") || lower.Contains("sürdürülebilir")) return "🌍 ";
    if (lower.Contains("method") || lower.Contains("yöntem") || lower.Contains("approach")) return "🛠️ ";
    if (lower.Contains("objective") || lower.Contains("hedef") || lower.Contains("goal")) return "🎯 ";
    // "Gap Analysis" lands here, and so does any title containing "analiz", unless an earlier
    // check already matched.
    if (lower.Contains("risk") || lower.Contains("analiz") || lower.Contains("challenge") || lower.Contains("gap")) return "⚠️ ";
    // These are plain substring tests, so a title like "Metadata Notes" matches "data".
    if (lower.Contains("metric") || lower.Contains("performance") || lower.Contains("data")) return "📐 ";
    
    // Titles with none of the listed keywords get the generic page icon.
    return "📄 ";
}
}
