/*
 * Polls for an available capture device every pollIntervalMs (2000 by default) and raises
 * PresenceChanged only when the reported state flips. A newly found device is reported on the
 * first tick that sees it. A loss is reported only after NegativeStreakRequired consecutive absent
 * ticks. Start seeds the state and starts the timer.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Timers;

namespace App.Audio;

internal sealed class MicrophonePresenceMonitor : IDisposable
{
    private const int NegativeStreakRequired = 3;

    private readonly System.Timers.Timer _timer;
    private bool? _lastObservedState;
    private int _negativeStreak;

    public MicrophonePresenceMonitor(double pollIntervalMs = 2000)
    {
        _timer = new System.Timers.Timer(pollIntervalMs)
        {
            AutoReset = true,
            Enabled = false
        };
        _timer.Elapsed += OnTick;
    }

    public event Action<bool>? PresenceChanged;

    /// <summary>
    /// Before Start, each read queries the devices directly.
    /// </summary>
    public bool IsMicrophonePresent => _lastObservedState ?? QueryPhysicalMicrophonePresence();

    public void Start()
    {
        _lastObservedState = QueryPhysicalMicrophonePresence();
        // Starting absent fills the streak, so later absent ticks match the stored state and raise
        // nothing.
        _negativeStreak = _lastObservedState.Value
            ? 0
            : NegativeStreakRequired;

        _timer.Start();
    }

    public void Stop()
    {
        _timer.Stop();
    }

    private void OnTick(object? sender, ElapsedEventArgs e)
    {
        var present = QueryPhysicalMicrophonePresence();

        if (!present)
        {
            // Capped at 3. For example, starting present and then ticking absent three times gives
            // streaks 1, 2 and 3, and false is raised on the third tick.
            _negativeStreak = Math.Min(NegativeStreakRequired, _negativeStreak + 1);
            if (_negativeStreak < NegativeStreakRequired)
                return;
        }
        else
        {
            _negativeStreak = 0;
        }

        if (_lastObservedState.HasValue && _lastObservedState.Value == present)
            return;

        _lastObservedState = present;
        PresenceChanged?.Invoke(present);
    }

    private static bool QueryPhysicalMicrophonePresence()
    {
        // Checks the MMDevice selection first and falls back to WaveIn enumeration; an index of 0
        // or more counts as present.
        using var captureDevice = AudioDeviceHelper.SelectCaptureDevice(null, false);
        if (captureDevice != null)
            return true;

        return AudioDeviceHelper.FindWaveInDeviceIndex() >= 0;
    }

    public void Dispose()
    {
        Stop();
        _timer.Dispose();
    }
}
