namespace App.Audio;

/// <summary>首页监控表读到的音频引擎状态：是否有页面在运行，以及最近的输入 / 输出电平（0–1）。</summary>
public readonly record struct AudioEngineSnapshot(float InputLevel, float OutputLevel, bool IsRunning);

/// <summary>
/// 两个音频页面（抖音音频中转、视频号导播）按各自的引擎 id 发布运行状态与电平，
/// 首页监控表用 <see cref="GetSnapshot()"/> 读取汇总：超过 500 ms 没有更新的电平按 0 计，输出电平只算运行中的页面。
/// </summary>
public sealed class AudioEngineProvider
{
    /// <summary>
    /// A level published longer ago than this counts as 0 in the snapshot.
    /// </summary>
    private const long StaleMilliseconds = 500;

    /// <summary>
    /// The dictionary itself is the lock for every read and write of the entries.
    /// </summary>
    private readonly Dictionary<string, Source> sources = new(StringComparer.Ordinal);

    public static AudioEngineProvider Instance { get; } = new();

    public void SetToggleRunning(string id, bool isRunning)
    {
        // Entries are created on first use and never removed, so an id that stops publishing still
        // contributes its last running flag.
        lock (sources) Get(id).IsRunning = isRunning;
    }

    public void PublishInputLevel(string id, float level)
    {
        lock (sources) Get(id).Input = (level, Environment.TickCount64);
    }

    public void PublishOutputLevel(string id, float level)
    {
        lock (sources) Get(id).Output = (level, Environment.TickCount64);
    }

    public AudioEngineSnapshot GetSnapshot()
    {
        long now = Environment.TickCount64;
        // TickCount64 is monotonic, so wall-clock changes don't affect staleness. A level
        // published at 1000 ms and read at 1600 ms counts as 0.
        float Fresh((float Level, long At) value) => now - value.At <= StaleMilliseconds ? Math.Clamp(value.Level, 0f, 1f) : 0f;
        var snapshot = new AudioEngineSnapshot(0f, 0f, false);
        lock (sources)
        {
            // Input takes the maximum over all sources whether running or not. Output takes it
            // only over running sources.
            foreach (var source in sources.Values)
                snapshot = new AudioEngineSnapshot(
                    Math.Max(snapshot.InputLevel, Fresh(source.Input)),
                    source.IsRunning ? Math.Max(snapshot.OutputLevel, Fresh(source.Output)) : snapshot.OutputLevel,
                    snapshot.IsRunning || source.IsRunning);
        }
        return snapshot;
    }

    private Source Get(string id)
    {
        if (!sources.TryGetValue(id, out var source))
            sources[id] = source = new Source();
        return source;
    }

    private sealed class Source
    {
        public bool IsRunning;
        public (float Level, long At) Input;
        public (float Level, long At) Output;
    }
}
