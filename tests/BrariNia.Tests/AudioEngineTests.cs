using System.Reflection;
using App.Audio;
using Localization;
using NAudio.Wave;

namespace BrariNia.Tests;

public class AudioEngineTests
{
    private sealed class FrameSource(float[] samples, int channels) : ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, channels);

        public int Read(float[] buffer, int offset, int count)
        {
            int read = Math.Min(count, samples.Length);
            Array.Copy(samples, 0, buffer, offset, read);
            return read;
        }
    }

    [Theory]
    [InlineData(0, 0.545f, 0.545f)]
    [InlineData(1, 0.545f, 0f)]
    [InlineData(2, 0f, -0.455f)]
    [InlineData(3, 0.545f, -0.455f)]
    public void EightChannelBlock_FoldsVoiceAndLiveAudioPerOutputMode(int level, float left, float right)
    {
        var eight = new float[8];
        Pipeline.ProcessEightChannel([0.5f], [-0.5f], [0.1f], [0.1f], eight);
        Assert.Equal(new[] { 0.1f, 0.1f, 0.5f, -0.5f, 0f, 0f, 0f, 0f }, eight);

        var bytes = new byte[8];
        Assert.Equal(8, new ChannelMapper(new FrameSource(eight, 8), 2, () => (Level)level).Read(bytes, 0, bytes.Length));
        Assert.Equal(left, BitConverter.ToSingle(bytes, 0), 5);
        Assert.Equal(right, BitConverter.ToSingle(bytes, 4), 5);
    }

    [Fact]
    public void EffectChainCrossoverStage_PassesLowFrequencies()
    {
        var biquad = typeof(StereoEffectChain).GetNestedType("Biquad", BindingFlags.NonPublic)!;
        var stage = biquad.GetMethod("CreateLowpass")!.Invoke(null, [StereoEffectChain.SampleRate, 180f, 0.5411961f]);
        float output = 0f;
        for (int i = 0; i < 4800; i++) output = (float)biquad.GetMethod("Step")!.Invoke(stage, [1f])!;
        Assert.Equal(1f, output, 3);
    }

    [Fact]
    public void NativeCore_PassesTheMirrorCheckThenDownmixesAndSaturates()
    {
        Assert.Equal(0.095, Pipeline.DcOffset);

        var mono = new float[3];
        Pipeline.Downmix([0.5f, -0.1f, 1f, 0.6f, float.NaN, -0.4f], mono);
        Assert.Equal(new[] { 0.2f, 0.8f, -0.2f }, mono, (a, b) => Math.Abs(a - b) < 1e-6f);
        Assert.Throws<ArgumentException>("stereo", () => Pipeline.Downmix(new float[4], new float[3]));

        float[] front = new float[3], rear = new float[3];
        Pipeline.RunPipeline([0f, 0.5f, -0.5f], front, rear);
        Assert.Equal(0f, front[0]);
        Assert.True(front[1] > 0f && -front[2] > front[1], "the offset makes the saturation asymmetric");
        Assert.Equal(front.Select(x => -x), rear);
        Assert.Throws<ArgumentException>("output", () => Pipeline.ProcessEightChannel([1f], [1f], [1f], [1f], new float[7]));
    }

    private static byte[] Record(RecorderOptions options, WaveFormat source, byte[] data)
    {
        var recorder = new AudioRecorder(options);
        byte[] delivered = [];
        recorder.DataAvailable += (buffer, count) => delivered = buffer[..count];
        typeof(AudioRecorder).GetField("_sourceFormat", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(recorder, source);
        typeof(AudioRecorder).GetMethod("OnDataAvailable", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(recorder, [null, new WaveInEventArgs(data, data.Length)]);
        return delivered;
    }

    private static byte[] FloatFrames(int frames, params float[] frame) =>
        Enumerable.Repeat(frame, frames).SelectMany(x => x).SelectMany(BitConverter.GetBytes).ToArray();

    [Fact]
    public void Recorder_DeliversTheBridgeAndCompatibleRelayFormats()
    {
        var source = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

        var bridge = Record(new RecorderOptions { CanonicalSampleRate = 48000, TargetSampleRate = 48000, OutputFloat32Stereo = true },
            source, FloatFrames(480, 0.25f, -0.5f));
        Assert.Equal(480 * 8, bridge.Length);
        Assert.Equal((0.25f, -0.5f), (BitConverter.ToSingle(bridge, 8), BitConverter.ToSingle(bridge, 12)));

        var compatible = Record(new RecorderOptions { CanonicalSampleRate = 44100, TargetSampleRate = 44100, UseStrictAverageDownmix = true, MaxDownmixChannels = 2 },
            source, FloatFrames(480, 0.5f, 0f));
        Assert.Equal(441 * 2, compatible.Length);
        Assert.Equal(8192, BitConverter.ToInt16(compatible, 100));
    }

    [Theory]
    [InlineData("pcm8")]
    [InlineData("pcm16")]
    [InlineData("pcm24")]
    [InlineData("pcm32")]
    [InlineData("float")]
    [InlineData("extensible-float")]
    public void Recorder_HighFidelityRelayReadsEverySampleFormatAndPicksTheLiveChannel(string kind)
    {
        var (format, half) = kind switch
        {
            "pcm8" => (new WaveFormat(48000, 8, 4), new byte[] { 192 }),
            "pcm16" => (new WaveFormat(48000, 16, 4), BitConverter.GetBytes((short)16384)),
            "pcm24" => (new WaveFormat(48000, 24, 4), new byte[] { 0, 0, 0x40 }),
            "pcm32" => (new WaveFormat(48000, 32, 4), BitConverter.GetBytes(0x40000000)),
            "float" => (WaveFormat.CreateIeeeFloatWaveFormat(48000, 4), BitConverter.GetBytes(0.5f)),
            _ => ((WaveFormat)new WaveFormatExtensible(48000, 32, 4), BitConverter.GetBytes(0.5f))
        };
        byte[] silence = kind == "pcm8" ? [128] : new byte[half.Length];
        byte[] frame = [.. silence, .. silence, .. half, .. silence];

        var mono = Record(
            new RecorderOptions { OutputFloat32Mono = true, UseStrictAverageDownmix = true, UseAdaptiveInputChannelSelection = true, MaxDownmixChannels = 2 },
            format, Enumerable.Repeat(frame, 480).SelectMany(x => x).ToArray());

        Assert.Equal(480 * 4, mono.Length);
        Assert.Equal(0.5f, BitConverter.ToSingle(mono, 40), 4);
    }

    [Fact]
    public void StartupFailure_KeepsTheEngineStageWhenThePageWrapsItAgain()
    {
        Exception thrown = StartupException.Create(new InvalidOperationException(StringTable.RelayCableNotFound()), Grade.Device);

        var diagnostic = StartupException.Create(thrown, Grade.Unspecified);
        Assert.Same(thrown, diagnostic);
        Assert.Equal(Grade.Device, diagnostic.Stage);
        Assert.Equal(StringTable.StartStageDevice() + StringTable.RelayCableNotFound(), diagnostic.ToDisplayString(false));
        Assert.Equal(StringTable.StartStageDeviceUg() + StringTable.RelayCableNotFound(), diagnostic.ToDisplayString(true));

        var fresh = StartupException.Create(new FileNotFoundException(StringTable.AiLibraryMissing()), Grade.Engine);
        Assert.Equal(Grade.Engine, fresh.Stage);
        Assert.Equal(StringTable.StartStageEngine() + StringTable.AiLibraryMissing(), fresh.ToDisplayString(false));

        AppLog.Error(StringTable.AudioEngineLogCategory(), diagnostic);
        Assert.Contains($"[ERROR] [{StringTable.AudioEngineLogCategory()}] {typeof(StartupException).FullName}: {diagnostic.Message}", File.ReadAllText(AppLog.LogPath));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    public void LevelMeter_ConvertsTheRelayBufferPadsUnderRunsAndHoldsBackAfterRecovery(int value)
    {
        var choice = (Choice)value;
        int rate = choice == Choice.HighFidelity ? 48000 : 44100;
        var format = choice == Choice.HighFidelity ? WaveFormat.CreateIeeeFloatWaveFormat(rate, 1) : new WaveFormat(rate, 16, 1);
        var buffer = new BufferedWaveProvider(format) { BufferLength = rate * format.BlockAlign, ReadFully = false };
        byte[] half = choice == Choice.HighFidelity ? BitConverter.GetBytes(0.5f) : BitConverter.GetBytes((short)16384);
        void Add(int samples) => buffer.AddSamples(Enumerable.Repeat(half, samples).SelectMany(x => x).ToArray(), 0, samples * half.Length);

        var meter = new LevelMeterProvider(buffer, rate, choice, new object());
        float level = -1f;
        meter.OutputLevel += value => level = value;

        Add(2);
        var output = new float[4];
        Assert.Equal(4, meter.Read(output, 0, 4));
        Assert.Equal(new[] { 0.5f, 0.5f, 0f, 0f }, output);
        Assert.Equal(MathF.Sqrt(0.125f) * 2f, level, 4);
        Assert.True(meter.HasRecentOutputSignal);
        Assert.Equal($"{StringTable.DiagReadCalls()}1{StringTable.DiagShortReads()}1{StringTable.DiagShortMilliseconds()}0", meter.ReportAndReset());

        meter.AddLatencyPadding();
        Add(10);
        Assert.Equal(4, meter.Read(output, 0, 4));
        Assert.Equal(new float[4], output);
        Assert.Equal(10 * half.Length, buffer.BufferedBytes);

        Add(rate * 180 / 1000);
        meter.Read(output, 0, 4);
        Assert.Equal(new[] { 0.5f, 0.5f, 0.5f, 0.5f }, output);
    }

    [Theory]
    [InlineData("cablec", "CABLE-C Input (VB-Audio Cable C)", true)]
    [InlineData("CABLE-D", "CABLE-D Output (VB-Audio Cable D)", true)]
    [InlineData("CABLE-D", "CABLE-C Input (VB-Audio Cable C)", false)]
    [InlineData("CABLE Input", "CABLE-A Input (VB-Audio Cable A)", false)]
    [InlineData("Microphone (Realtek High Defini", "Microphone (Realtek High Definition Audio)", true)]
    [InlineData("", "Microphone (USB Audio Device)", false)]
    public void DeviceNames_MatchNormalisedAndTruncatedNames(string wanted, string device, bool expected)
    {
        Assert.Equal(expected, AudioDeviceHelper.NamesMatch(wanted, device));
    }

    [Fact]
    public void DeviceNames_LeaveVirtualCablesOutOfTheMicrophoneChoice()
    {
        Assert.False(AudioDeviceHelper.IsUsableDeviceName("CABLE-A Output (VB-Audio Cable "));
        Assert.True(AudioDeviceHelper.IsUsableDeviceName("麦克风 (Realtek(R) Audio)"));
    }
}
