/*
 * Sorts a log line into error, warning, success or plain by searching its text for localized
 * marker strings.
 */
using Localization;

namespace BrariNia.ViewModels;

public record LogEntry(string Text)
{
    /// <summary>
    /// Checks run in precedence order: error markers, then warning, then success, otherwise ok. A
    /// line containing both a failure marker and a check mark is therefore an error, and the kind
    /// is recomputed on every read.
    /// </summary>
    public string Kind => Text.Contains(StringTable.LogMarkerFailed()) || Text.Contains(StringTable.LogMarkerError()) ? StringTable.LogKindError()
        : (Text.Contains(StringTable.LogMarkerWarning()) || Text.Contains(StringTable.LogMarkerNotice()) || Text.Contains(StringTable.LogMarkerRetry()))
            ? StringTable.LogKindWarn()
            : (Text.Contains(StringTable.StatusRunning()) || Text.Contains(StringTable.LogMarkerConnected()) || Text.Contains(StringTable.LogMarkerDone()) || Text.Contains(StringTable.LogMarkerStarted()) || Text.Contains(StringTable.LogMarkerSaved()) || Text.Contains(StringTable.LogMarkerCheckMark()) ? StringTable.LogKindSuccess()
                : StringTable.LogKindOk());
}
