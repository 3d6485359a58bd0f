/*
 * Turns raw audio and processing log lines into short localized status messages for display, so
 * most raw text is replaced rather than shown. SanitizeLine first strips URL matches, then routes
 * the line. Mediasoup lines pass through unless they contain a fatal marker. Allowlisted hint,
 * diagnostic and microphone lines pass unchanged. Failure or error lines collapse to one fixed
 * message, and all other lines are classified by SanitizeInternal. SanitizeForMode is a separate,
 * simpler classifier that never returns the input text, and in both paths Arabic-script UI selects
 * the Ug string variants.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Localization;

namespace BrariNia.ViewModels;

internal static class AudioLogSanitizer
{
    /// <summary>
    /// Substrings that, found anywhere in a mediasoup line (ignoring case), cause the whole line to
    /// be hidden. The array is built once at type initialization from StringTable, so its contents
    /// follow the localization table.
    /// </summary>
    private static readonly string[] FatalLeakMarkers =
    {
        StringTable.LeakMarkerDraderex(), StringTable.LeakMarkerDraderexCore(), StringTable.LeakMarkerDraderexAudioCore(), StringTable.LeakMarkerDllExtension(),
        StringTable.LeakMarkerDllNotFound(), StringTable.LeakMarkerEntryPointNotFound(), StringTable.LeakMarkerBadImageFormat(), StringTable.LeakMarkerSehException(),
        StringTable.LeakMarkerAccessViolation(), StringTable.LeakMarkerStackTrace(), StringTable.LeakMarkerStackFrameAt(), StringTable.LeakMarkerSourceLine(),
        StringTable.LeakMarkerSystemNamespace(), StringTable.LeakMarkerMicrosoftNamespace(), StringTable.LeakMarkerNAudio(), StringTable.LeakMarkerWasapi(),
        StringTable.LeakMarkerWaveIn(), StringTable.LeakMarkerMmDevice(), StringTable.LeakMarkerAudClnt(), StringTable.LeakMarkerHresult(),
        StringTable.LeakMarkerComException(), StringTable.LeakMarkerWin32HresultPrefix(), StringTable.LeakMarkerLease(), StringTable.LeakMarkerPayload(),
        StringTable.LeakMarkerSignature(), StringTable.LeakMarkerToken(), StringTable.LeakMarkerBearer(), StringTable.LeakMarkerSecret(),
        StringTable.LeakMarkerSha256(), StringTable.LeakMarkerClientKey(), StringTable.LeakMarkerDeviceId(), StringTable.LeakMarkerApiPath(),
        StringTable.LeakMarkerRnnoise(), StringTable.LeakMarkerSpectralWiener(), StringTable.LeakMarkerAudioShield(), StringTable.LeakMarkerPython(),
        StringTable.LeakMarkerUsernameFragment(), StringTable.LeakMarkerPassword(), StringTable.LeakMarkerFingerprint(), StringTable.LeakMarkerIceParameters(),
        StringTable.LeakMarkerDtlsParameters(), StringTable.LeakMarkerIceCandidates(), StringTable.LeakMarkerCandidate(), StringTable.LeakMarkerSsrc(),
        StringTable.FfmpegDisplayName(), StringTable.LeakMarkerRtpParameters(), StringTable.LeakMarkerTransportId(), StringTable.LeakMarkerProducerId(),
        StringTable.LeakMarkerConsumerId(), StringTable.LeakMarkerRouterId(), StringTable.LeakMarkerVbAudio(), StringTable.LeakMarkerCablePrefix(),
        StringTable.LeakMarkerVoiceMeeter(), StringTable.LeakMarkerLanAddress192(), StringTable.LeakMarkerLanAddress10(), StringTable.AlgorithmV1Name(),
        StringTable.AlgorithmV2Name(), StringTable.DouyinLegacyAlgorithmV3()
    };

    /// <summary>
    /// Compiled once and shared by both public methods. Every match is deleted before any marker
    /// check runs, so a marker that appears only inside a removed URL does not count.
    /// </summary>
    private static readonly Regex UrlPattern = new(
        StringTable.AudioLogUrlRegex(),
        RegexOptions.Compiled);

    /// <summary>
    /// Returns empty for null or whitespace input. The order of checks matters: the mediasoup
    /// branch runs before the allowlist and failure checks, so a mediasoup line that also holds a
    /// failure marker is passed through or hidden rather than replaced by the generic failure text.
    /// redactedStatusText must be non-null, because Any enumerates it.
    /// </summary>
    public static string SanitizeLine(string line, string redactedStatusText)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return string.Empty;
        }

        var trimmed = line.Trim();
        var sanitized = UrlPattern.Replace(trimmed, string.Empty);
        // Any character in U+0600 to U+06FF, the Arabic block, marks the UI as Arabic-script. For
        // example, an all-ASCII status text yields false and the non-Ug strings.
        var isArabicUi = redactedStatusText.Any(static c => c >= '\u0600' && c <= '\u06FF');
        if (sanitized.Contains(StringTable.AudioLogMediasoupMarker(), StringComparison.OrdinalIgnoreCase))
        {
            return SanitizeMediaSoupInternal(sanitized);
        }

        // Allowlisted lines come back with only the trim and URL removal applied, and skip the
        // failure check below.
        if (IsAllowlistedInternalDiagnostic(sanitized))
        {
            return sanitized;
        }

        // All three failure markers lead to the same fixed message, and the line's own wording is
        // dropped.
        if (sanitized.Contains(StringTable.LogMarkerFailed(), StringComparison.OrdinalIgnoreCase)
            || sanitized.Contains(StringTable.AudioLogErrorMarker(), StringComparison.OrdinalIgnoreCase)
            || sanitized.Contains(StringTable.AudioLogErrorMarkerEnglish(), StringComparison.OrdinalIgnoreCase))
        {
            return isArabicUi
                ? StringTable.AudioLogProcessingFailedCheckDeviceUg()
                : StringTable.AudioLogProcessingFailedCheckDevice();
        }

        return SanitizeInternal(sanitized, redactedStatusText, isArabicUi);
    }

    /// <summary>
    /// Unlike SanitizeLine, this always returns a fixed localized string or empty, never the line
    /// itself. The first matching group wins, in the order failure, start, completion, ongoing or
    /// warning, and anything else reads as in progress. A line carrying both a begin marker and a
    /// failure marker is therefore reported as failed.
    /// </summary>
    public static string SanitizeForMode(string line, bool isArabicUi)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return string.Empty;
        }

        var trimmed = line.Trim();
        var sanitized = UrlPattern.Replace(trimmed, string.Empty);
        if (sanitized.Contains(StringTable.LogMarkerFailed(), StringComparison.OrdinalIgnoreCase)
            || sanitized.Contains(StringTable.AudioLogExceptionMarker(), StringComparison.OrdinalIgnoreCase)
            || sanitized.Contains(StringTable.AudioLogExitCodeMarker(), StringComparison.OrdinalIgnoreCase))
        {
            return isArabicUi
                ? StringTable.AudioLogProcessingFailedTryOtherFileUg()
                : StringTable.AudioLogProcessingFailedTryOtherFile();
        }

        if (sanitized.Contains(StringTable.AudioLogBeginMarker(), StringComparison.OrdinalIgnoreCase)
            || sanitized.Contains(StringTable.AudioLogBeginMarkerUg(), StringComparison.OrdinalIgnoreCase))
        {
            return isArabicUi
                ? StringTable.AudioLogProcessingStartedUg()
                : StringTable.AudioLogProcessingStarted();
        }

        if (sanitized.Contains(StringTable.VideoProcessCompleted(), StringComparison.OrdinalIgnoreCase)
            || sanitized.Contains(StringTable.VideoProcessCompletedUg(), StringComparison.OrdinalIgnoreCase))
        {
            return isArabicUi
                ? StringTable.AudioLogProcessingCompletedUg()
                : StringTable.AudioLogProcessingCompleted();
        }

        if (sanitized.Contains(StringTable.AudioLogOngoingMarker(), StringComparison.OrdinalIgnoreCase)
            || sanitized.Contains(StringTable.AudioLogWarningMarkerUg(), StringComparison.OrdinalIgnoreCase))
        {
            return isArabicUi
                ? StringTable.AudioLogProcessingWarningUg()
                : StringTable.AudioLogProcessingWarning();
        }

        return isArabicUi
            ? StringTable.AudioLogProcessingInProgressUg()
            : StringTable.AudioLogProcessingInProgress();
    }
    /// <summary>
    /// Matches by prefix only, ignoring case, so a marker that appears mid-line does not allowlist
    /// the line.
    /// </summary>
    private static bool IsAllowlistedInternalDiagnostic(string text)
    {
        return text.StartsWith(StringTable.AudioLogHintTag(), StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith(StringTable.AudioLogDiagnosticTag(), StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith(StringTable.MicrophoneNotDetected(), StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith(StringTable.MicrophoneConnected(), StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith(StringTable.MicrophoneNotDetectedUg(), StringComparison.OrdinalIgnoreCase) ||
            text.StartsWith(StringTable.MicrophoneConnectedUg(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Hides the line wholesale rather than cutting out the marker, so a single match suppresses
    /// everything on it.
    /// </summary>
    private static string SanitizeMediaSoupInternal(string sanitized)
    {
        if (IsFatalLeakDiagnostic(sanitized))
        {
            return StringTable.AudioLogMediaDiagnosticsHidden();
        }

        return sanitized;
    }

    /// <summary>
    /// These checks use the default Contains, which is ordinal and case-sensitive, unlike the
    /// ignore-case checks elsewhere, so marker casing must match exactly. The first match wins.
    /// Three branches splice redactedStatusText between a prefix and a suffix, the others return
    /// fixed text, and unmatched lines become a generic status-updated message.
    /// </summary>
    private static string SanitizeInternal(string sanitized, string redactedStatusText, bool isArabicUi)
    {
        if (sanitized.Contains(StringTable.AudioLogRunningNormallyMarker())
            || sanitized.Contains(StringTable.AudioLogStatsMarker())
            || sanitized.Contains(StringTable.LogMarkerConnected()))
        {
            return isArabicUi
                ? StringTable.AudioLogLinkOkPrefixUg() + redactedStatusText + StringTable.AudioLogLinkOkSuffixUg()
                : StringTable.AudioLogLinkOkPrefix() + redactedStatusText + StringTable.AudioLogLinkOkSuffix();
        }

        if (sanitized.Contains(StringTable.AudioLogCaptureStartedMarker())
            || sanitized.Contains(StringTable.AudioLogCaptureStartedMarkerEnglish())
            || sanitized.Contains(StringTable.AudioDevicesLabel()))
        {
            return isArabicUi
                ? StringTable.MicCaptureStartedUg()
                : StringTable.MicCaptureStarted();
        }

        if (sanitized.Contains(StringTable.AudioLogOutputStartedMarker())
            || sanitized.Contains(StringTable.AudioLogOutputStartedMarkerEnglish())
            || sanitized.Contains(StringTable.AudioLogPlaybackStartedMarker()))
        {
            return isArabicUi
                ? StringTable.CableOutputStartedUg()
                : StringTable.CableOutputStarted();
        }

        if (sanitized.Contains(StringTable.AudioLogRecoveredMarker())
            || sanitized.Contains(StringTable.AudioLogReconnectedMarker()))
        {
            return isArabicUi
                ? StringTable.AudioLogLinkRecoveredUg()
                : StringTable.AudioLogLinkRecovered();
        }

        // AudioLogOngoingMarker is also checked in SanitizeForMode, where it maps to a warning;
        // here it maps to signal-unstable text.
        if (sanitized.Contains(StringTable.LogMarkerNotice())
            || sanitized.Contains(StringTable.AudioLogOngoingMarker()))
        {
            return isArabicUi
                ? StringTable.AudioLogSignalUnstablePrefixUg() + redactedStatusText + StringTable.AudioLogSignalUnstableSuffixUg()
                : StringTable.AudioLogSignalUnstablePrefix() + redactedStatusText + StringTable.AudioLogSignalUnstableSuffix();
        }

        if (sanitized.Contains(StringTable.AudioLogLaunchedMarker())
            || sanitized.Contains(StringTable.StatusRunning()))
        {
            return isArabicUi
                ? StringTable.AudioLogRunningPrefixUg() + redactedStatusText + StringTable.AudioLogRunningSuffixUg()
                : StringTable.AudioLogRunningPrefix() + redactedStatusText + StringTable.AudioLogRunningSuffix();
        }

        return isArabicUi
            ? StringTable.AudioLogStatusUpdatedUg()
            : StringTable.AudioLogStatusUpdated();
    }

    private static bool IsFatalLeakDiagnostic(string text)
    {
        // Scans the markers in order on each call and stops at the first hit.
        return FatalLeakMarkers.Any(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }
}
