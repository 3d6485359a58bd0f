/*
 * Streams raw audio bytes to a child Python process and hands the processed bytes back through a
 * callback. Create finds and reads a JSON manifest, and the constructor validates it, starts the
 * process and waits for a four-byte "ASV1" handshake before starting a background loop. Feed
 * copies caller buffers into a bounded channel. The loop gathers these into fixed 22,050-byte
 * chunks, sends each with a length prefix and reads back a reply of the same size. A full queue or
 * any failure in the loop disables the worker once, kills the process and logs the reason.
 */
using System;
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading;
using System.Threading.Tasks;
using Localization;

namespace App.Audio;

/// <summary>
/// Feeds fixed-size PCM chunks to a worker process and hands back the processed audio; disables itself on any failure.
/// </summary>
internal sealed class ShieldWorker : IDisposable
{
    /// <summary>
    /// Deserialized from the manifest, with these defaults filling in any properties the JSON
    /// omits.
    /// </summary>
    internal sealed record ShieldOptions(
        string PythonPath,
        string RepositoryPath,
        string WorkerPath,
        double Wet = 0.35,
        string Algorithm = "AudioShield",
        int Steps = 8,
        double SnrDb = 30d);
    /// <summary>
    /// Both the outgoing chunk and every reply must be exactly this size. A reply header with any
    /// other length fails the loop.
    /// </summary>
    internal const int ChunkBytes = 22_050;
    private readonly Process companion;
    private readonly Action<byte[]> output;
    private readonly Action<string> log;
    private readonly string algorithm;
    private readonly Task worker;
    /// <summary>
    /// Held as ints so Interlocked.Exchange can switch each flag from 0 to 1 exactly once.
    /// </summary>
    private int disabled;
    private int disposed;
    public bool IsActive => Volatile.Read(in disabled) == 0 && Volatile.Read(in disposed) == 0;
    internal string Name => algorithm;
    /// <summary>
    /// Returns null when no manifest is found. When explicitPath is given, no fallback file is
    /// tried.
    /// </summary>
    internal static ShieldWorker? Create(Action<byte[]> output, Action<string> log, string? explicitPath = null, string? requireAlgorithm = null)
    {
        string manifest = string.IsNullOrWhiteSpace(explicitPath) ? Path.Combine(AppContext.BaseDirectory, StringTable.NNoiseManifestFileName()) : explicitPath;
        if (string.IsNullOrWhiteSpace(explicitPath) && !File.Exists(manifest)) manifest = Path.Combine(AppContext.BaseDirectory, StringTable.AiDenoiseManifestFileName());
        if (!File.Exists(manifest)) return null;
        ShieldOptions configuration = JsonSerializer.Deserialize<ShieldOptions>(File.ReadAllText(manifest))
            ?? throw new InvalidDataException(StringTable.AiManifestInvalid());
        if (requireAlgorithm is not null && configuration.Algorithm != requireAlgorithm) throw new InvalidDataException(StringTable.AiAlgorithmMismatch());
        return new(configuration, output, log);
    }
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// With a capacity of 16 and Wait mode, TryWrite returns false instead of dropping frames, and
    /// Feed treats that as overload.
    /// </summary>
    private readonly Channel<byte[]> frames = Channel.CreateBounded<byte[]>(new BoundedChannelOptions(16) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
    internal ShieldWorker(ShieldOptions configuration, Action<byte[]> output, Action<string> log)
    {
        this.output = output;
        this.log = log;
        algorithm = configuration.Algorithm;
        // Accepted ranges are Wet 0 to 0.5, Steps 1 to 24 and SnrDb 24 to 45, with only the two
        // known algorithm names allowed.
        bool invalid = !File.Exists(configuration.PythonPath) || !File.Exists(configuration.WorkerPath) || !Directory.Exists(configuration.RepositoryPath)
            || !double.IsFinite(configuration.Wet) || configuration.Wet is < 0 or > .5 || (algorithm != StringTable.RnnoiseAlgorithm() && algorithm != StringTable.AudioShieldAlgorithm())
            || configuration.Steps is < 1 or > 24 || !double.IsFinite(configuration.SnrDb) || configuration.SnrDb is < 24 or > 45;
        if (invalid) throw new InvalidDataException(StringTable.AiManifestValuesInvalid());
        ProcessStartInfo start = new(configuration.PythonPath) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // AudioShield receives the steps and SNR arguments, and any other algorithm receives the
        // wet argument. Invariant culture keeps 0.35 from being formatted as "0,35".
        string[] arguments = algorithm != StringTable.AudioShieldAlgorithm()
            ? [StringTable.AiPythonUnbufferedArgument(), configuration.WorkerPath, StringTable.AiRepoArgument(), configuration.RepositoryPath, StringTable.AiWetArgument(), configuration.Wet.ToString(CultureInfo.InvariantCulture)]
            : [StringTable.AiPythonUnbufferedArgument(), configuration.WorkerPath, StringTable.AiRepoArgument(), configuration.RepositoryPath, StringTable.AiStepsArgument(), configuration.Steps.ToString(CultureInfo.InvariantCulture), StringTable.AiSnrArgument(), configuration.SnrDb.ToString(CultureInfo.InvariantCulture)];
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        companion = new Process { StartInfo = start };
        try
        {
            companion.Start();
            companion.ErrorDataReceived += static (_, _) => { };
            // Stderr is read and discarded in the background so that a full error pipe cannot
            // stall the child.
            companion.BeginErrorReadLine();
            byte[] magic = new byte[4];
            using CancellationTokenSource startupCancellation = new(TimeSpan.FromSeconds(algorithm == StringTable.AudioShieldAlgorithm() ? 60 : 30));
            companion.StandardOutput.BaseStream.ReadExactlyAsync(magic, startupCancellation.Token).AsTask().GetAwaiter().GetResult();
            if (!magic.AsSpan().SequenceEqual("ASV1"u8.ToArray())) throw new InvalidDataException(StringTable.AiMagicInvalid());
            worker = Task.Run(RunWorkerAsync);
            log($"{StringTable.AiLogPrefix()}{algorithm}{StringTable.AiReady()}");
        }
        catch { Stop(); companion.Dispose(); lifetime.Dispose(); throw; }
    }
    public bool Feed(byte[] buffer, int bytes)
    {
        if (Volatile.Read(in disabled) != 0 || Volatile.Read(in disposed) != 0) return false;
        // The count is clamped to the buffer and rounded down to an even number, so 7 becomes 6. A
        // count of 1 becomes 0 and returns true without queuing anything.
        bytes = Math.Min(bytes, buffer.Length) & ~1; if (bytes == 0) return true;
        // The bytes are copied, so the caller may reuse its buffer right away.
        if (frames.Writer.TryWrite(buffer.AsSpan(0, bytes).ToArray())) return true;
        Disable(StringTable.AiQueueFull()); return false;
    }
    private async Task RunWorkerAsync()
    {
        // The buffer and offset persist across frames, so a partial chunk carries over into the
        // next frame.
        byte[] mono = new byte[ChunkBytes]; int offset = 0;
        try
        {
            await foreach (byte[] frame in frames.Reader.ReadAllAsync(lifetime.Token))
            {
                for (int index = 0; index < frame.Length; )
                {
                    // For example, with offset 20,000 and a 4,000-byte frame, 2,050 bytes complete
                    // the chunk and the remaining 1,950 start the next one.
                    int count = Math.Min(ChunkBytes - offset, frame.Length - index); frame.AsSpan(index, count).CopyTo(mono.AsSpan(offset)); offset += count; index += count;
                    if (offset < ChunkBytes) continue;
                    using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); timeout.CancelAfter(TimeSpan.FromSeconds(3));
                    byte[] header = new byte[4]; BinaryPrimitives.WriteInt32LittleEndian(header, ChunkBytes);
                    Stream input = companion.StandardInput.BaseStream; await input.WriteAsync(header, timeout.Token);
                    await input.WriteAsync(mono, timeout.Token); await input.FlushAsync(timeout.Token);
                    Stream outputStream = companion.StandardOutput.BaseStream;
                    // The header buffer is reused to receive the reply's length prefix.
                    await outputStream.ReadExactlyAsync(header, timeout.Token);
                    if (BinaryPrimitives.ReadInt32LittleEndian(header) != ChunkBytes) throw new InvalidDataException(StringTable.AiResponseFrameInvalid());
                    byte[] denoised = new byte[ChunkBytes];
                    await outputStream.ReadExactlyAsync(denoised, timeout.Token);
                    // Replies that arrive after a disable or shutdown are dropped.
                    if (Volatile.Read(in disabled) == 0 && !lifetime.IsCancellationRequested) output(denoised);
                    offset = 0;
                }
            }
        }
        catch (Exception ex) when (!lifetime.IsCancellationRequested) { Disable(ex.GetType().Name); }
        catch (OperationCanceledException) { }
        catch (IOException) when (lifetime.IsCancellationRequested) { }
    }
    private void Disable(string reason = "queue-full")
    {
        // Only the first caller completes the channel, cancels the loop and kills the process.
        // Later calls return at once.
        if (Interlocked.Exchange(ref disabled, 1) != 0) return;
        frames.Writer.TryComplete();
        lifetime.Cancel();
        Stop();
        log($"{StringTable.AiLogPrefix()}{algorithm}{StringTable.AiDisabled()}{reason}{StringTable.AiMicPassthrough()}");
    }
    private void Stop()
    {
        // Kills the whole process tree, and ignores the errors thrown when the process has already
        // exited or was never started.
        try { if (!companion.HasExited) companion.Kill(true); }
        catch (InvalidOperationException) { }
        catch (Win32Exception) { }
    }
    public void Dispose()
    {
        // Runs only once, and waits for the loop to end before disposing the process and the token
        // source it uses.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lifetime.Cancel(); frames.Writer.TryComplete(); Stop();
        try { worker.GetAwaiter().GetResult(); } catch (OperationCanceledException) { }
        companion.Dispose(); lifetime.Dispose();
    }
}
