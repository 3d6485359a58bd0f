using Localization;

namespace BrariNia.ViewModels;

public record LogEntry(string Text)
{
    public string Kind => Text.Contains(StringTable.LazyString477()) || Text.Contains(StringTable.kL()) ? StringTable.LazyString714()
        : (Text.Contains(StringTable.kl()) || Text.Contains(StringTable.LazyString528()) || Text.Contains(StringTable.kM()))
            ? StringTable.kp()
            : (Text.Contains(StringTable.LazyString534()) || Text.Contains(StringTable.LazyString509()) || Text.Contains(StringTable.km()) || Text.Contains(StringTable.kN()) || Text.Contains(StringTable.kn()) || Text.Contains(StringTable.kO()) ? StringTable.kP()
                : StringTable.ko());
}
