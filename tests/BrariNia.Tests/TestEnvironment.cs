using System.Runtime.CompilerServices;

namespace BrariNia.Tests;

internal static class TestEnvironment
{
    /// <summary>程序把设置写到 ApplicationData、把日志写到 LocalApplicationData 下：测试改用临时目录。</summary>
    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        // The process id in the name keeps concurrent test runs from sharing settings or logs.
        var home = Path.Combine(Path.GetTempPath(), "brarinia-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(Path.Combine(home, ".config"));
        // On Unix, .NET resolves ApplicationData and LocalApplicationData from these variables.
        // Setting them in a module initializer happens before any test builds a SettingsService.
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, ".config"));
        Directory.CreateDirectory(Path.Combine(home, ".local", "share"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, ".local", "share"));
    }
}
