using System;
using System.Linq;
using System.Text.RegularExpressions;
using Localization;

namespace BrariNia.ViewModels;

internal static class AudioLogSanitizer
{
    private static readonly string[] FatalLeakMarkers =
    {
        StringTable.LazyString541(), StringTable.LazyString542(), StringTable.LazyString543(), StringTable.LazyString544(),
        StringTable.LazyString545(), StringTable.LazyString546(), StringTable.LazyString547(), StringTable.LazyString548(),
        StringTable.LazyString549(), StringTable.LazyString550(), StringTable.LazyString551(), StringTable.LazyString552(),
        StringTable.LazyString553(), StringTable.LazyString554(), StringTable.LazyString555(), StringTable.LazyString556(),
        StringTable.LazyString557(), StringTable.LazyString558(), StringTable.LazyString559(), StringTable.LazyString560(),
        StringTable.LazyString561(), StringTable.LazyString562(), StringTable.LazyString563(), StringTable.LazyString564(),
        StringTable.LazyString565(), StringTable.LazyString566(), StringTable.LazyString567(), StringTable.LazyString568(),
        StringTable.LazyString569(), StringTable.LazyString570(), StringTable.LazyString571(), StringTable.LazyString572(),
        StringTable.LazyString573(), StringTable.LazyString574(), StringTable.LazyString575(), StringTable.LazyString576(),
        StringTable.LazyString577(), StringTable.LazyString578(), StringTable.LazyString579(), StringTable.LazyString580(),
        StringTable.LazyString581(), StringTable.LazyString582(), StringTable.LazyString583(), StringTable.LazyString584(),
        StringTable.LazyString585(), StringTable.LazyString586(), StringTable.LazyString587(), StringTable.LazyString588(),
        StringTable.LazyString589(), StringTable.LazyString590(), StringTable.LazyString591(), StringTable.LazyString592(),
        StringTable.LazyString593(), StringTable.LazyString594(), StringTable.LazyString595(), StringTable.LazyString596(),
        StringTable.LazyString597(), StringTable.LazyString598()
    };

    private static readonly Regex UrlPattern = new(
        StringTable.LazyString599(),
        RegexOptions.Compiled);

    public static string SanitizeLine(string line, string redactedStatusText)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return string.Empty;
        }

        var trimmed = line.Trim();
        var sanitized = UrlPattern.Replace(trimmed, string.Empty);
        var isArabicUi = redactedStatusText.Any(static c => c >= '\u0600' && c <= '\u06FF');
        if (sanitized.Contains(StringTable.LazyString476(), StringComparison.OrdinalIgnoreCase))
        {
            return SanitizeMediaSoupInternal(sanitized);
        }

        if (IsAllowlistedInternalDiagnostic(sanitized))
        {
            return sanitized;
        }

        if (sanitized.Contains(StringTable.LazyString477(), StringComparison.OrdinalIgnoreCase)
            || sanitized.Contains(StringTable.LazyString478(), StringComparison.OrdinalIgnoreCase)
            || sanitized.Contains(StringTable.LazyString479(), StringComparison.OrdinalIgnoreCase))
        {
            return isArabicUi
                ? StringTable.LazyString481()
                : StringTable.LazyString480();
        }

        return SanitizeInternal(sanitized, redactedStatusText, isArabicUi);
    }

    public static string SanitizeForMode(string line, bool isArabicUi)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return string.Empty;
        }

        var trimmed = line.Trim();
        var sanitized = UrlPattern.Replace(trimmed, string.Empty);
        if (sanitized.Contains(StringTable.LazyString477(), StringComparison.OrdinalIgnoreCase)
            || sanitized.Contains(StringTable.LazyString482(), StringComparison.OrdinalIgnoreCase)
            || sanitized.Contains(StringTable.LazyString483(), StringComparison.OrdinalIgnoreCase))
        {
            return isArabicUi
                ? StringTable.LazyString485()
                : StringTable.LazyString484();
        }

        if (sanitized.Contains(StringTable.LazyString486(), StringComparison.OrdinalIgnoreCase)
            || sanitized.Contains(StringTable.LazyString487(), StringComparison.OrdinalIgnoreCase))
        {
            return isArabicUi
                ? StringTable.LazyString489()
                : StringTable.LazyString488();
        }

        if (sanitized.Contains(StringTable.LazyString490(), StringComparison.OrdinalIgnoreCase)
            || sanitized.Contains(StringTable.LazyString491(), StringComparison.OrdinalIgnoreCase))
        {
            return isArabicUi
                ? StringTable.LazyString493()
                : StringTable.LazyString492();
        }

        if (sanitized.Contains(StringTable.LazyString494(), StringComparison.OrdinalIgnoreCase)
            || sanitized.Contains(StringTable.LazyString495(), StringComparison.OrdinalIgnoreCase))
        {
            return isArabicUi
                ? StringTable.LazyString497()
                : StringTable.LazyString496();
        }

        return isArabicUi
            ? StringTable.LazyString499()
            : StringTable.LazyString498();
    }
    private static bool IsAllowlistedInternalDiagnostic(string text)
    {
        return text.StartsWith(StringTable.LazyString500(), StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith(StringTable.LazyString501(), StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith(StringTable.LazyString502(), StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith(StringTable.LazyString503(), StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith(StringTable.LazyString504(), StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith(StringTable.LazyString505(), StringComparison.OrdinalIgnoreCase);
    }

    private static string SanitizeMediaSoupInternal(string sanitized)
    {
        if (IsFatalLeakDiagnostic(sanitized))
        {
            return StringTable.LazyString506();
        }

        return sanitized;
    }

    private static string SanitizeInternal(string sanitized, string redactedStatusText, bool isArabicUi)
    {
        if (sanitized.Contains(StringTable.LazyString507())
            || sanitized.Contains(StringTable.LazyString508())
            || sanitized.Contains(StringTable.LazyString509()))
        {
            return isArabicUi
                ? StringTable.LazyString512() + redactedStatusText + StringTable.LazyString513()
                : StringTable.LazyString510() + redactedStatusText + StringTable.LazyString511();
        }

        if (sanitized.Contains(StringTable.LazyString514())
            || sanitized.Contains(StringTable.LazyString515())
            || sanitized.Contains(StringTable.LazyString516()))
        {
            return isArabicUi
                ? StringTable.LazyString518()
                : StringTable.LazyString517();
        }

        if (sanitized.Contains(StringTable.LazyString519())
            || sanitized.Contains(StringTable.LazyString520())
            || sanitized.Contains(StringTable.LazyString521()))
        {
            return isArabicUi
                ? StringTable.LazyString523()
                : StringTable.LazyString522();
        }

        if (sanitized.Contains(StringTable.LazyString524())
            || sanitized.Contains(StringTable.LazyString525()))
        {
            return isArabicUi
                ? StringTable.LazyString527()
                : StringTable.LazyString526();
        }

        if (sanitized.Contains(StringTable.LazyString528())
            || sanitized.Contains(StringTable.LazyString494()))
        {
            return isArabicUi
                ? StringTable.LazyString531() + redactedStatusText + StringTable.LazyString532()
                : StringTable.LazyString529() + redactedStatusText + StringTable.LazyString530();
        }

        if (sanitized.Contains(StringTable.LazyString533())
            || sanitized.Contains(StringTable.LazyString534()))
        {
            return isArabicUi
                ? StringTable.LazyString537() + redactedStatusText + StringTable.LazyString538()
                : StringTable.LazyString535() + redactedStatusText + StringTable.LazyString536();
        }

        return isArabicUi
            ? StringTable.LazyString540()
            : StringTable.LazyString539();
    }

    private static bool IsFatalLeakDiagnostic(string text)
    {
        return FatalLeakMarkers.Any(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }
}
