/*
 * Loads a native audio library from the application directory, checks its SHA-256 digest and a
 * self-test before use, and runs per-instance processing of float samples. The static constructor
 * points DllImport lookups for the library name at the file beside the application. Ensure runs
 * the one-time checks under a lock, and the constructor, Initialize and EnsureLoaded all go
 * through it before any other native entry point is called. Each instance owns a native handle
 * that is released through a SafeHandle on Dispose.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using Localization;

namespace App.Audio;

/// <summary>
/// Wraps the hash-verified native audio core.
/// </summary>
internal sealed unsafe partial class AudioProcessor : IDisposable
{
    internal const string LibraryName = "draderex_audio_core.dll";
    private static readonly object Gate = new();
    /// <summary>
    /// Set only after both the hash and the self-test pass. It is checked once before taking the
    /// lock and again inside it, so concurrent first callers run the checks once.
    /// </summary>
    private static bool engineReady;
    private readonly AudioCoreHandle instance;
    static AudioProcessor()
    {
        // The resolver returns the library only for the exact name. Returning IntPtr.Zero lets the
        // runtime fall back to its default search. Because DllImport binds on first call, the file
        // is not loaded until Ensure has hashed it and calls the self-test.
        NativeLibrary.SetDllImportResolver(typeof(AudioProcessor).Assembly, static (name, _, _) =>
            string.Equals(name, LibraryName, StringComparison.Ordinal) ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, LibraryName)) : IntPtr.Zero);
    }
    public AudioProcessor(Option mode, int thresholdDb)
    {
        Ensure();
        BindNativePublisherLibrary();
        // The handle is marshalled straight into AudioCoreHandle, so a native result of 0 or -1
        // shows as IsInvalid.
        instance = NativeMethods.draderex_audio_create((int)mode, thresholdDb);
        if (instance.IsInvalid) throw new InvalidOperationException(StringTable.AiInstanceCreateFailed());
    }
    internal static void EnsureLoaded() => Ensure();
    internal static void Initialize()
    {
        Ensure(); BindNativePublisherLibrary();
    }
    internal static void RefreshIfValid()
    {
        try
        {
            AudioLease? lease = RecorderHolder.Current;
            // Rebinding happens only when a lease exists and its ExpiresAt, in Unix seconds, is
            // later than now. For example, an expiry of 1000 with a current time of 999 rebinds.
            // Any exception is swallowed.
            if (lease is { ExpiresAt: var expires } && expires > DateTimeOffset.UtcNow.ToUnixTimeSeconds()) BindNativePublisherLibrary();
        }
        catch { }
    }
    internal unsafe void Process(ReadOnlySpan<float> source, Span<float> destination)
    {
        // The output must hold at least twice the input, so 480 input samples need 960 output
        // slots. An empty source passes this check and returns with no native call.
        if (destination.Length < source.Length * 2) throw new ArgumentException(StringTable.AiBufferTooSmall(), nameof(destination));
        if (source.IsEmpty) return;
        int result;
        // Both spans are pinned for the length of the native call, and both counts are passed so
        // the native side knows each buffer's bounds.
        fixed (float* input = &source.GetPinnableReference()) fixed (float* output = &destination.GetPinnableReference()) result = NativeMethods.draderex_audio_process(instance, input, source.Length, output, destination.Length);
        // Any nonzero native status is turned into an exception whose message includes the status
        // code.
        if (result != 0) throw new InvalidOperationException(string.Concat(StringTable.AiProcessFailed(), result, StringTable.AiMicPassthrough()));
    }
    private static void Ensure()
    {
        if (engineReady) return;
        lock (Gate)
        {
            if (engineReady) return;
            string candidate = Path.Combine(AppContext.BaseDirectory, LibraryName);
            if (!File.Exists(candidate)) throw new FileNotFoundException(StringTable.AiLibraryMissing(), candidate);
            // The file is hashed fully in memory before the native code is ever loaded from it.
            string actual = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(candidate)));
            // The digests are compared as bytes in fixed time. FromHexString throws if the
            // expected string is not valid hex.
            if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(actual), Convert.FromHexString(StringTable.AiLibrarySha256()))) throw new InvalidDataException(StringTable.AiHashMismatch());
            if (NativeMethods.draderex_audio_self_test() != 1) throw new InvalidDataException(StringTable.AiSelfTestFailed());
            engineReady = true;
        }
    }
    public void Dispose() => instance.Dispose();
    /// <summary>
    /// A handle of zero or -1 is treated as invalid, so ReleaseHandle is never called for a failed
    /// create.
    /// </summary>
    private sealed class AudioCoreHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public AudioCoreHandle() : base(true) { }
        protected override bool ReleaseHandle() { NativeMethods.draderex_audio_destroy(handle); return true; }
    }
    private static class NativeMethods
    {
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] internal static extern AudioCoreHandle draderex_audio_create(int mode, int thresholdDb);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] internal static extern unsafe int draderex_audio_authorize(byte* json, int bytes, byte* algorithm, int algorithmBytes, byte* library, byte* machine, byte* expected);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] internal static extern unsafe int draderex_audio_process(AudioCoreHandle handle, float* input, int inputCount, float* output, int outputCount);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] internal static extern void draderex_audio_destroy(IntPtr handle);
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)] internal static extern int draderex_audio_self_test();
    }
}
