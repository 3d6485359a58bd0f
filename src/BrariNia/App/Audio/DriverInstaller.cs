using System.Diagnostics;
using System.IO;
using BrariNia.Views;
using NAudio.CoreAudioApi;

namespace App.Audio;

public static class DriverInstaller
{
    public static async Task<bool> EnsureCableInstalledAsync(string rawDeviceId, string displayName, string productName, bool silentMode)
    {
        string Choose(string normal, string silent)
        {
            return silentMode ? silent : normal;
        }

        string text = rawDeviceId.Trim().ToUpperInvariant();
        if (text != Localization.StringTable.yU() && text != Localization.StringTable.aeY() && text != Localization.StringTable.aey())
        {
            throw new ArgumentOutOfRangeException(Localization.StringTable.LookupString3972());
        }
        string text2 = Localization.StringTable.lx() + text.ToLowerInvariant();
        if (AudioDeviceHelper.RenderDeviceExists(text2))
        {
            return true;
        }
        DeviceState? deviceState = AudioDeviceHelper.GetCaptureDeviceState(text2);
        if (deviceState.HasValue && deviceState.Value != DeviceState.Active)
        {
            string title = Choose(Localization.StringTable.lZ() + text + Localization.StringTable.LookupString3973(), Localization.StringTable.lZ() + text + Localization.StringTable.LookupString3974());
            string message = Localization.StringTable.LookupString3975() + text + Localization.StringTable.LookupString3976() + text + Localization.StringTable.LookupString3977();
            string message2 = Localization.StringTable.lZ() + text + Localization.StringTable.LookupString3978() + text + Localization.StringTable.LookupString3979();
            if (AlertDialog.ShowConfirm(title, Choose(message, message2), Choose(Localization.StringTable.aED(), Localization.StringTable.pY()), Choose(Localization.StringTable.DZ(), Localization.StringTable.Dz())))
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = Localization.StringTable.JL(),
                    Arguments = Localization.StringTable.aEd(),
                    UseShellExecute = true
                };
                Process.Start(startInfo);
            }
            return false;
        }
        if (!AlertDialog.ShowConfirm(
                Choose(Localization.StringTable.LookupString3980() + text, Localization.StringTable.lZ() + text + Localization.StringTable.LookupString3981()),
                Choose(displayName + Localization.StringTable.LookupString3982() + text + Localization.StringTable.LookupString3983(), productName + Localization.StringTable.LookupString3984() + text + Localization.StringTable.LookupString3985()),
                Choose(Localization.StringTable.aEH(), Localization.StringTable.aEh()),
                Choose(Localization.StringTable.DZ(), Localization.StringTable.Dz())))
        {
            return false;
        }
        string text3 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Localization.StringTable.zM(), (text == Localization.StringTable.yU()) ? Path.Combine(Localization.StringTable.aEI(), Localization.StringTable.aEi()) : Localization.StringTable.afj());
        if (!File.Exists(text3))
        {
            AlertDialog.Show(Choose(Localization.StringTable.aEJ(), Localization.StringTable.aEj()), Choose(Localization.StringTable.LookupString3986(), Localization.StringTable.LookupString3987()), AlertDialog.AlertKind.Error);
            return false;
        }
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo
            {
                FileName = text3,
                Verb = Localization.StringTable.aEL(),
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Normal
            });
            if (process == null)
            {
                throw new InvalidOperationException(Localization.StringTable.LookupString3988());
            }
            await process.WaitForExitAsync();
            if (AudioDeviceHelper.RenderDeviceExists(text2))
            {
                return true;
            }
            AlertDialog.Show(Choose(Localization.StringTable.LookupString3989(), Localization.StringTable.LookupString3990()), Choose(Localization.StringTable.LookupString3991() + text + Localization.StringTable.LookupString3992(), Localization.StringTable.LookupString3993() + text + Localization.StringTable.LookupString3994()), AlertDialog.AlertKind.Warning);
        }
        catch
        {
            AlertDialog.Show(Choose(Localization.StringTable.LookupString3995(), Localization.StringTable.LookupString3996()), Choose(Localization.StringTable.LookupString3997(), Localization.StringTable.LookupString3998()), AlertDialog.AlertKind.Error);
        }
        return false;
    }
}
