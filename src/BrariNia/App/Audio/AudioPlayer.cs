using NAudio.Wave;

namespace App.Audio;

/// <summary>
/// 视频录播的伴音：把视频文件的音轨播放到虚拟声卡 CABLE-C（直播软件把它当麦克风收音）。
/// <see cref="Open"/> 打开并立即开始播放；没有音轨的视频只播画面。
/// </summary>
internal sealed class AudioPlayer
{
    /// <summary>
    /// A normalized-name fragment, matched loosely against playback endpoint names such as "CABLE-C
    /// Input".
    /// </summary>
    private const string CableDevice = "cablec";
    private const int LatencyMs = 100;

    private MediaFoundationReader? _reader;
    private ResilientPlayer? _player;

    public void Open(string path)
    {
        // Releases any previous file first, so at most one reader and one player exist.
        Stop();
        try
        {
            MediaFoundationReader reader = new(path);
            _reader = reader;
            // The lambda captures the local reader, not _reader, so it keeps referring to this
            // file.
            _player = new ResilientPlayer(CableDevice, reader, LatencyMs, isEndOfStream: () => reader.Position >= reader.Length);
            _player.Start();
        }
        catch (Exception ex)
        {
            // A failure leaves nothing open and is only logged; the video then plays without
            // sound.
            Stop();
            BrariNia.App.LogStartup("Video soundtrack not played: " + ex.Message);
        }
    }

    public void Play() => _player?.Start();

    public void Pause() => _player?.Pause();

    public void Stop()
    {
        _player?.Dispose();
        _reader?.Dispose();
        _player = null;
        _reader = null;
    }

    public void Seek(TimeSpan position)
    {
        if (_reader != null)
        {
            // Seeks on the reader directly. Does nothing when no file is open.
            _reader.CurrentTime = position;
        }
    }
}
