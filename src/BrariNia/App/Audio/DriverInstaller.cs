/*
 * Makes sure one of three known virtual audio cables is present, asking the user in Chinese or
 * Uyghur before running its bundled installer. The id picks a device name, and an existing render
 * device ends the check at once. A capture device in a non-active state leads to a prompt for the
 * sound settings instead. Otherwise the user confirms, the installer runs, and the render device
 * is looked up again after it exits. Dialogs are shown on the caller's thread, since the only
 * await comes after them, and the result is true only when the render device is found.
 */
using System.Diagnostics;
using System.IO;
using BrariNia.Views;
using NAudio.CoreAudioApi;

namespace App.Audio;

public static class DriverInstaller
{
    public static async Task<bool> EnsureCableInstalledAsync(string rawDeviceId, string chineseName, string uyghurName, bool isUyghur)
    {
        // Picks the text for the chosen language; every dialog string goes through it.
        string Choose(string chinese, string uyghur)
        {
            return isUyghur ? uyghur : chinese;
        }

        // Input is trimmed and upper-cased before comparison, so surrounding spaces and lower case
        // are accepted, while anything other than the three ids throws.
        string cableLetter = rawDeviceId.Trim().ToUpperInvariant();
        if (cableLetter != Localization.StringTable.DouyinCableId() && cableLetter != Localization.StringTable.CameraCableId() && cableLetter != Localization.StringTable.VideoLiveCableId())
        {
            throw new ArgumentOutOfRangeException(Localization.StringTable.CableInstallDeviceIdParamName());
        }
        // The lookup name is the string-table prefix followed by the lower-cased id.
        string deviceName = Localization.StringTable.CableDeviceLookupPrefix() + cableLetter.ToLowerInvariant();
        if (AudioDeviceHelper.RenderDeviceExists(deviceName))
        {
            return true;
        }
        DeviceState? deviceState = AudioDeviceHelper.GetCaptureDeviceState(deviceName);
        // A missing capture device, or an active one, falls through to the install prompt; only a
        // present but inactive one is handled here.
        if (deviceState.HasValue && deviceState.Value != DeviceState.Active)
        {
            string title = Choose(Localization.StringTable.CableNamePrefix() + cableLetter + Localization.StringTable.CableDisabledTitleSuffix(), Localization.StringTable.CableNamePrefix() + cableLetter + Localization.StringTable.CableDisabledTitleSuffixUg());
            string chineseMessage = Localization.StringTable.CableDisabledMessagePrefix() + cableLetter + Localization.StringTable.CableDisabledMessageMiddle() + cableLetter + Localization.StringTable.CableDisabledMessageSuffix();
            string uyghurMessage = Localization.StringTable.CableNamePrefix() + cableLetter + Localization.StringTable.CableDisabledMessageMiddleUg() + cableLetter + Localization.StringTable.CableDisabledMessageSuffixUg();
            if (AlertDialog.ShowConfirm(title, Choose(chineseMessage, uyghurMessage), Choose(Localization.StringTable.OpenSoundSettingsButton(), Localization.StringTable.OpenSoundSettingsButtonUg()), Choose(Localization.StringTable.DialogCancelButton(), Localization.StringTable.DialogCancelButtonUg())))
            {
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = Localization.StringTable.ControlPanelExe(),
                    Arguments = Localization.StringTable.SoundRecordingTabArguments(),
                    UseShellExecute = true
                };
                Process.Start(startInfo);
            }
            // Returns false whether or not the settings window was opened, and no install is tried
            // for this case.
            return false;
        }
        if (!AlertDialog.ShowConfirm(
                Choose(Localization.StringTable.CableInstallTitle() + cableLetter, Localization.StringTable.CableNamePrefix() + cableLetter + Localization.StringTable.CableInstallTitleUg()),
                Choose(chineseName + Localization.StringTable.CableInstallPromptMiddle() + cableLetter + Localization.StringTable.CableInstallPromptSuffix(), uyghurName + Localization.StringTable.CableInstallPromptMiddleUg() + cableLetter + Localization.StringTable.CableInstallPromptSuffixUg()),
                Choose(Localization.StringTable.CableInstallNowButton(), Localization.StringTable.CableInstallNowButtonUg()),
                Choose(Localization.StringTable.DialogCancelButton(), Localization.StringTable.DialogCancelButtonUg())))
        {
            return false;
        }
        // The id matching DouyinCableId uses VbCableFolderName plus VbCableSetupFileName, while
        // both other ids share VbCableCdSetupRelativePath, all under DriverToolsFolderName in the
        // app's base directory.
        string installerPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Localization.StringTable.DriverToolsFolderName(), (cableLetter == Localization.StringTable.DouyinCableId()) ? Path.Combine(Localization.StringTable.VbCableFolderName(), Localization.StringTable.VbCableSetupFileName()) : Localization.StringTable.VbCableCdSetupRelativePath());
        if (!File.Exists(installerPath))
        {
            AlertDialog.Show(Choose(Localization.StringTable.CableInstallerMissingTitle(), Localization.StringTable.CableInstallerMissingTitleUg()), Choose(Localization.StringTable.CableInstallerMissingMessage(), Localization.StringTable.CableInstallerMissingMessageUg()), AlertDialog.AlertKind.Error);
            return false;
        }
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo
            {
                FileName = installerPath,
                Verb = Localization.StringTable.RunAsAdminVerb(),
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Normal
            });
            // A null process is turned into an exception so the catch below shows the same failure
            // dialog.
            if (process == null)
            {
                throw new InvalidOperationException(Localization.StringTable.CableInstallerStartFailed());
            }
            // Success is judged by looking the render device up again, not by the installer's exit
            // code.
            await process.WaitForExitAsync();
            if (AudioDeviceHelper.RenderDeviceExists(deviceName))
            {
                return true;
            }
            AlertDialog.Show(Choose(Localization.StringTable.CableInstallIncompleteTitle(), Localization.StringTable.CableInstallIncompleteTitleUg()), Choose(Localization.StringTable.CableStillMissingPrefix() + cableLetter + Localization.StringTable.CableStillMissingSuffix(), Localization.StringTable.CableStillMissingPrefixUg() + cableLetter + Localization.StringTable.CableStillMissingSuffixUg()), AlertDialog.AlertKind.Warning);
        }
        catch
        {
            // Any exception from starting or awaiting the installer ends here with an error dialog
            // and a false result.
            AlertDialog.Show(Choose(Localization.StringTable.CableInstallFailedTitle(), Localization.StringTable.CableInstallFailedTitleUg()), Choose(Localization.StringTable.CableInstallFailedMessage(), Localization.StringTable.CableInstallFailedMessageUg()), AlertDialog.AlertKind.Error);
        }
        return false;
    }
}
