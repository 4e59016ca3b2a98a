/*
 * Turns raw numbers, times, deltas and paths into display strings, using the current culture for
 * number and date formatting. Relative and DisplayName fetch localized text through L, and Delta
 * reuses Bytes so growth figures match size labels.
 */
using System;
using System.Globalization;
using Windows.UI;
using FolderOrbit.Core;

namespace FolderOrbit.App;

public static class Format
{
    private static readonly string[] Units = ["KB", "MB", "GB", "TB", "PB"];

    public static string Bytes(long value)
    {
        // Values under 1 KB keep their exact integer, e.g. "512 B".
        if (Math.Abs(value) < 1_024) return $"{value} B";
        double v = value;
        int u = -1;
        // Dividing stops at PB. For example, 1,500,000 becomes 1464.8 at KB, then 1.43 at MB,
        // which shows as "1.4 MB".
        while (Math.Abs(v) >= 1_024 && u < Units.Length - 1) { v /= 1_024; u++; }
        // KB shows no decimals, MB one, and GB and up two.
        int decimals = u switch { 0 => 0, 1 => 1, _ => 2 };
        return v.ToString("N" + decimals, CultureInfo.CurrentCulture) + " " + Units[u];
    }

    public static string Count(long value) =>
        value.ToString("N0", CultureInfo.CurrentCulture);

    public static string Percent(long part, long whole)
    {
        // A zero or negative whole would divide by zero or give a meaningless ratio.
        if (whole <= 0) return "0%";
        double p = (double)part / whole;
        // Tiny nonzero shares would otherwise round to "0.0%".
        if (p > 0 && p < 0.001) return "<0.1%";
        // Shares below 10% keep one decimal. Removing spaces drops the gap some cultures put
        // before the percent sign.
        return p.ToString(p < 0.1 ? "P1" : "P0", CultureInfo.CurrentCulture).Replace(" ", "");
    }

    /// <summary>Scan recency styled as "1/7/2026 11:48 am (5 hours ago)".</summary>
    public static string ScanDate(DateTimeOffset date)
    {
        var local = date.ToLocalTime();
        return local.ToString("g", CultureInfo.CurrentCulture) + " (" + Relative(local) + ")";
    }

    public static string Relative(DateTimeOffset date)
    {
        var span = DateTimeOffset.Now - date;
        if (span.TotalMinutes < 1) return L.S("JustNow");
        if (span.TotalHours < 1) return L.F("MinutesAgo", (int)span.TotalMinutes);
        if (span.TotalDays < 1) return L.Plural("HoursAgo", (long)span.TotalHours);
        if (span.TotalDays < 2) return L.S("Yesterday");
        return L.F("DaysAgo", (int)span.TotalDays);
    }

    /// <summary>Growth delta for decision-relevant amounts; null below 1 MB.</summary>
    public static string? Delta(long? delta)
    {
        // The cutoff is a decimal million, not 1,048,576.
        if (delta is not { } d || Math.Abs(d) < 1_000_000) return null;
        // The minus is U+2212, not a hyphen.
        return (d > 0 ? "+" : "−") + Bytes(Math.Abs(d));
    }

    /// <summary>Middle-truncation for paths: keeps the start and end, ellipsis in the middle.</summary>
    public static string MiddleTruncated(string text, int limit)
    {
        if (text.Length <= limit) return text;
        // For a limit of 10 this keeps 4 leading and 5 trailing characters around the ellipsis,
        // giving exactly 10.
        int head = (limit - 1) / 2;
        int tail = limit - 1 - head;
        return text[..head] + "…" + text[^tail..];
    }

    public static string DisplayName(FileNode node) =>
        node.IsSynthetic ? L.S("HiddenSpace") : node.Name;
}
