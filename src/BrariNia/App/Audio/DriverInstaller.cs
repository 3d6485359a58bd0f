using System.Diagnostics;
using System.IO;
using BrariNia.Views;
using NAudio.CoreAudioApi;

namespace App.Audio;

public static class DriverInstaller
{
    public static async Task<bool> EnsureCableInstalledAsync(string rawDeviceId, string chineseName, string uyghurName, bool isUyghur)
    {
        string Choose(string chinese, string uyghur)
        {
            return isUyghur ? uyghur : chinese;
        }

        string cableLetter = rawDeviceId.Trim().ToUpperInvariant();
        if (cableLetter != Localization.StringTable.yU() && cableLetter != Localization.StringTable.aeY() && cableLetter != Localization.StringTable.aey())
        {
            throw new ArgumentOutOfRangeException(Localization.StringTable.LookupString3972());
        }
        string deviceName = Localization.StringTable.lx() + cableLetter.ToLowerInvariant();
        if (AudioDeviceHelper.RenderDeviceExists(deviceName))
        {
            return true;
        }
        DeviceState? deviceState = AudioDeviceHelper.GetCaptureDeviceState(deviceName);
        if (deviceState.HasValue && deviceState.Value != DeviceState.Active)
        {
            string title = Choose(Localization.StringTable.lZ() + cableLetter + Localization.StringTable.LookupString3973(), Localization.StringTable.lZ() + cableLetter + Localization.StringTable.LookupString3974());
            string chineseMessage = Localization.StringTable.LookupString3975() + cableLetter + Localization.StringTable.LookupString3976() + cableLetter + Localization.StringTable.LookupString3977();
            string uyghurMessage = Localization.StringTable.lZ() + cableLetter + Localization.StringTable.LookupString3978() + cableLetter + Localization.StringTable.LookupString3979();
            if (AlertDialog.ShowConfirm(title, Choose(chineseMessage, uyghurMessage), Choose(Localization.StringTable.aED(), Localization.StringTable.pY()), Choose(Localization.StringTable.DZ(), Localization.StringTable.Dz())))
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
                Choose(Localization.StringTable.LookupString3980() + cableLetter, Localization.StringTable.lZ() + cableLetter + Localization.StringTable.LookupString3981()),
                Choose(chineseName + Localization.StringTable.LookupString3982() + cableLetter + Localization.StringTable.LookupString3983(), uyghurName + Localization.StringTable.LookupString3984() + cableLetter + Localization.StringTable.LookupString3985()),
                Choose(Localization.StringTable.aEH(), Localization.StringTable.aEh()),
                Choose(Localization.StringTable.DZ(), Localization.StringTable.Dz())))
        {
            return false;
        }
        string installerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Localization.StringTable.zM(), (cableLetter == Localization.StringTable.yU()) ? Path.Combine(Localization.StringTable.aEI(), Localization.StringTable.aEi()) : Localization.StringTable.afj());
        if (!File.Exists(installerPath))
        {
            AlertDialog.Show(Choose(Localization.StringTable.aEJ(), Localization.StringTable.aEj()), Choose(Localization.StringTable.LookupString3986(), Localization.StringTable.LookupString3987()), AlertDialog.AlertKind.Error);
            return false;
        }
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                Verb = Localization.StringTable.aEL(),
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Normal
            });
            if (process == null)
            {
                throw new InvalidOperationException(Localization.StringTable.LookupString3988());
            }
            await process.WaitForExitAsync();
            if (AudioDeviceHelper.RenderDeviceExists(deviceName))
            {
                return true;
            }
            AlertDialog.Show(Choose(Localization.StringTable.LookupString3989(), Localization.StringTable.LookupString3990()), Choose(Localization.StringTable.LookupString3991() + cableLetter + Localization.StringTable.LookupString3992(), Localization.StringTable.LookupString3993() + cableLetter + Localization.StringTable.LookupString3994()), AlertDialog.AlertKind.Warning);
        }
        catch
        {
            AlertDialog.Show(Choose(Localization.StringTable.LookupString3995(), Localization.StringTable.LookupString3996()), Choose(Localization.StringTable.LookupString3997(), Localization.StringTable.LookupString3998()), AlertDialog.AlertKind.Error);
        }
        return false;
    }
}
