using System.Reflection;
using BrariNia.ViewModels;

namespace BrariNia.Tests;

public sealed class DouyinVideoDownloadTests
{
    private static string Call(string method, string? value) =>
        (string)typeof(DouyinVideoDownloadViewModel).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [value])!;

    [Fact]
    public void SaveFileNameReplacesInvalidCharactersTrimsDotsAndKeepsAHundredCharacters()
    {
        Assert.Equal("a_b_c", Call("SanitizeFileName", " a/b\0c.. "));
        Assert.Equal(new string('x', 100), Call("SanitizeFileName", new string('x', 120)));
        Assert.Equal("douyin_video", Call("SanitizeFileName", "..."));
    }

    [Fact]
    public void ExtensionOutsideTheVideoWhitelistBecomesMp4()
    {
        Assert.Equal(".mov", Call("NormalizeExtension", " MOV "));
        Assert.Equal(".mp4", Call("NormalizeExtension", ".exe"));
        Assert.Equal(".mp4", Call("NormalizeExtension", null));
    }
}
