/*
 * Reports a live input level between 0 and 1 through the PeakLevel event. Start marks metering
 * active, starts a 100 ms timer and tries to open an AudioRecorder, whose float buffers are
 * scanned for their largest absolute sample. If the recorder cannot start, an MMDevice is kept
 * instead and its master peak value is polled on each timer tick. On each tick the recorder is
 * also checked for stalled data, and RequestRestart then rebuilds it on a worker task, one restart
 * at a time. Shared fields are read and swapped under _syncLock, and released objects are mostly
 * disposed after the lock is let go.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace App.Audio;

public sealed class AudioPeakMeter : IDisposable
{
    /// <summary>
    /// Guards _captureDevice, _passiveCapture, _deviceRefreshTimer and _isMeteringActive.
    /// </summary>
    private readonly object _syncLock = new();

    private MMDevice? _captureDevice;
    private AudioRecorder? _passiveCapture;
    private Timer? _deviceRefreshTimer;
    private int? _selectedDeviceNumber;
    private DateTime _passiveCaptureStartedUtc;
    /// <summary>
    /// 0 or 1, changed only through Interlocked so that at most one restart task runs.
    /// </summary>
    private int _restartRequested;
    private bool _isMeteringActive;

    public event Action<float>? PeakLevel;

    /// <summary>
    /// Calls while already active return at once. The timer's zero due time makes its first tick
    /// fire immediately.
    /// </summary>
    public void Start(int? deviceNumber = null)
    {
        lock (_syncLock)
        {
            if (_isMeteringActive)
                return;

            _selectedDeviceNumber = deviceNumber;
            _isMeteringActive = true;
            _passiveCaptureStartedUtc = DateTime.UtcNow;

            _deviceRefreshTimer = new Timer(
                OnDeviceRefreshTick,
                null,
                TimeSpan.Zero,
                TimeSpan.FromMilliseconds(100));
        }

        // Runs outside the lock; each of these methods takes the lock only to swap its result into
        // the fields.
        if (!TryStartPassiveCapture())
            TryStartFallbackMeter();
    }

    public void Stop()
    {
        Timer? deviceRefreshTimer;
        AudioRecorder? passiveCapture;
        MMDevice? captureDevice;

        lock (_syncLock)
        {
            // Returns early when nothing is left to release, so a repeated Stop or Dispose does no
            // work.
            if (!_isMeteringActive && _deviceRefreshTimer == null && _passiveCapture == null && _captureDevice == null)
                return;

            // Clearing the fields under the lock makes any tick, restart or start in progress see
            // the inactive state and discard what it opened; disposal then happens outside the
            // lock.
            _isMeteringActive = false;
            deviceRefreshTimer = _deviceRefreshTimer;
            _deviceRefreshTimer = null;
            passiveCapture = _passiveCapture;
            _passiveCapture = null;
            captureDevice = _captureDevice;
            _captureDevice = null;
        }

        deviceRefreshTimer?.Dispose();
        DisposePassiveCapture(passiveCapture);
        captureDevice?.Dispose();
    }

    private void RefreshMeteringPath()
    {
        AudioRecorder? passiveCapture;
        MMDevice? capture;
        bool isActive;

        lock (_syncLock)
        {
            isActive = _isMeteringActive;
            passiveCapture = _passiveCapture;
            capture = _captureDevice;
        }

        if (!isActive)
            return;

        // While a recorder exists, levels arrive through UpdatePeakFromPcm, and the tick only
        // checks for stalls. For example, no data 2600 ms after start, or a 1300 ms gap after data
        // has arrived, both request a restart.
        if (passiveCapture != null)
        {
            var timeSinceLastAudio = passiveCapture.MillisecondsSinceLastData;
            var shouldRestartPassiveCapture =
                (!passiveCapture.HasReceivedData && (DateTime.UtcNow - _passiveCaptureStartedUtc).TotalMilliseconds >= 2500) ||
                (passiveCapture.HasReceivedData && timeSinceLastAudio >= 1200);

            if (shouldRestartPassiveCapture)
                RequestRestart();

            return;
        }

        try
        {
            // A null fallback device reports a level of 0.
            var liveLevel = capture?.AudioMeterInformation.MasterPeakValue ?? 0f;
            PeakLevel?.Invoke(Math.Clamp(liveLevel, 0f, 1f));
        }
        catch
        {
            // Any failure reading the meter replaces the fallback device with a freshly selected
            // one.
            TryRestorePreferredCaptureDevice();
        }
    }

    private bool TryStartPassiveCapture()
    {
        // The recorder is asked for mono float32 output, which matches the 4-byte float reading in
        // UpdatePeakFromPcm.
        var canonicalCapture = new AudioRecorder(new RecorderOptions
        {
            CanonicalSampleRate = 48000,
            CanonicalChannels = 2,
            TargetSampleRate = 48000,
            BufferMilliseconds = 50,
            OutputFloat32Mono = true,
            UseStrictAverageDownmix = true,
            UseAdaptiveInputChannelSelection = true,
            MaxDownmixChannels = 2,
            PreferredDeviceNumber = _selectedDeviceNumber
        });

        // Handlers are attached before Start so that the first buffers are not missed.
        canonicalCapture.DataAvailable += UpdatePeakFromPcm;
        canonicalCapture.RecordingStopped += OnRecordingStopped;

        try
        {
            canonicalCapture.Start();
        }
        catch
        {
            DisposePassiveCapture(canonicalCapture);
            return false;
        }

        AudioRecorder? oldCapture = null;
        MMDevice? oldDevice = null;
        var shouldKeepCapture = false;

        lock (_syncLock)
        {
            // Stop may have run while the recorder was starting; in that case the new recorder is
            // discarded and false is returned.
            shouldKeepCapture = _isMeteringActive;

            if (shouldKeepCapture)
            {
                oldCapture = _passiveCapture;
                oldDevice = _captureDevice;
                // The passive path replaces the fallback device, and the start time is reset so
                // the 2500 ms no-data grace period counts from here.
                _passiveCapture = canonicalCapture;
                _captureDevice = null;
                _passiveCaptureStartedUtc = DateTime.UtcNow;
            }
        }

        if (!shouldKeepCapture)
        {
            DisposePassiveCapture(canonicalCapture);
            return false;
        }

        DisposePassiveCapture(oldCapture);
        oldDevice?.Dispose();
        return true;
    }

    /// <summary>
    /// Trailing bytes that do not make a whole float are ignored. For example, with validBytes 10
    /// the floats at offsets 0 and 4 are read and 2 bytes are skipped. NaN and infinite samples are
    /// skipped, and a peak of 1.3 is clamped to 1.
    /// </summary>
    private void UpdatePeakFromPcm(byte[] pcmBuffer, int validBytes)
    {
        if (validBytes < sizeof(float))
            return;

        float peak = 0f;
        for (var offset = 0; offset + sizeof(float) <= validBytes; offset += sizeof(float))
        {
            var value = BitConverter.ToSingle(pcmBuffer, offset);
            if (!float.IsFinite(value))
                continue;

            peak = Math.Max(peak, Math.Abs(value));
        }

        PeakLevel?.Invoke(Math.Clamp(peak, 0f, 1f));
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs _)
    {
        lock (_syncLock)
        {
            // Ignores stop events that arrive after Stop or come from a recorder that has already
            // been replaced.
            if (!_isMeteringActive || !ReferenceEquals(_passiveCapture, sender))
                return;
        }

        RequestRestart();
    }

    private void RequestRestart()
    {
        // Only the caller that changes the flag from 0 to 1 launches a restart; the others return.
        if (Interlocked.Exchange(ref _restartRequested, 1) != 0)
            return;

        _ = Task.Run(RestartPassiveCaptureAsync);
    }

    private async Task RestartPassiveCaptureAsync()
    {
        try
        {
            AudioRecorder? passiveCapture;

            lock (_syncLock)
            {
                if (!_isMeteringActive)
                    return;

                passiveCapture = _passiveCapture;
                // While this field is null, timer ticks take the fallback path and poll
                // _captureDevice.
                _passiveCapture = null;
            }

            DisposePassiveCapture(passiveCapture);

            // Short pause before the device is reopened.
            await Task.Delay(150).ConfigureAwait(false);

            if (!_isMeteringActive)
                return;

            if (!TryStartPassiveCapture())
                TryStartFallbackMeter();
        }
        finally
        {
            // Runs on every exit path, including early returns and exceptions, so later restarts
            // are not blocked.
            Interlocked.Exchange(ref _restartRequested, 0);
        }
    }

    private void TryStartFallbackMeter()
    {
        MMDevice? preferredCaptureDevice = null;

        try
        {
            // If selection throws, the device stays null, and the tick then reports 0.
            preferredCaptureDevice = CreatePreferredCaptureDevice(_selectedDeviceNumber);
        }
        catch
        {
        }

        lock (_syncLock)
        {
            if (!_isMeteringActive)
            {
                preferredCaptureDevice?.Dispose();
                return;
            }

            var oldDevice = _captureDevice;
            _captureDevice = preferredCaptureDevice;
            oldDevice?.Dispose();
        }
    }

    private void TryRestorePreferredCaptureDevice()
    {
        MMDevice? preferredCaptureDevice = null;

        try
        {
            preferredCaptureDevice = CreatePreferredCaptureDevice(_selectedDeviceNumber);
        }
        catch
        {
        }

        lock (_syncLock)
        {
            if (!_isMeteringActive)
            {
                preferredCaptureDevice?.Dispose();
                return;
            }

            var oldDevice = _captureDevice;
            _captureDevice = preferredCaptureDevice;
            oldDevice?.Dispose();
        }
    }

    private void DisposePassiveCapture(AudioRecorder? passiveCapture)
    {
        if (passiveCapture == null)
            return;

        passiveCapture.DataAvailable -= UpdatePeakFromPcm;
        passiveCapture.RecordingStopped -= OnRecordingStopped;
        passiveCapture.Dispose();
    }

    /// <summary>
    /// With a device number, the selection uses that WaveIn device's product name. The second
    /// argument is true only when no number is given.
    /// </summary>
    private static MMDevice? CreatePreferredCaptureDevice(int? deviceNumber)
    {
        return AudioDeviceHelper.SelectCaptureDevice(
            deviceNumber.HasValue ? AudioDeviceHelper.GetWaveInProductName(deviceNumber.Value) : null,
            !deviceNumber.HasValue);
    }

    private void OnDeviceRefreshTick(object? _)
    {
        RefreshMeteringPath();
    }

    public void Dispose()
    {
        Stop();
    }
}
