/*
 * Collects BGR24 frames from callers, flips each one vertically, and has a timer loop hand the
 * newest frame to a native sender whose exports are loaded from a packaged DLL when Start runs.
 * Start checks the size, allocates three equal buffers, loads the exports, creates the sender and
 * starts the loop. Stop takes these down in reverse order. Under _sync the buffers only trade
 * roles: a submit writes _flipped and swaps it into _latest, and the loop swaps _latest into
 * _bufferBeingSent, so the native call reads an array that no submit is writing.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace BrariNia.Services;

/// <summary>
/// Feeds the fixed 9:16 processed program image into the Unity capture DLL and then
/// into the physical USB camera's MFNow output.
/// </summary>
public sealed class VirtualCameraOutputService : IDisposable
{
    public const int DefaultWidth = 1080;
    public const int DefaultHeight = 1920;

    public const int Width = DefaultWidth;
    public const int Height = DefaultHeight;
    public const int FrameRate = 30;
    /// <summary>
    /// 1080 × 1920 × 3 = 6,220,800 bytes. This sizes only the first buffers; Start reallocates them
    /// to OutputFrameBytes for the chosen size.
    /// </summary>
    public const int FrameBytes = DefaultWidth * DefaultHeight * 3;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr NativeStartDelegate(int width, int height, float fps);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeSubmitDelegate(IntPtr sender, IntPtr frame);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeStopDelegate(IntPtr sender);

    private readonly object _sync = new();
    private byte[] _latest = new byte[FrameBytes];
    private byte[] _flipped = new byte[FrameBytes];
    private byte[] _bufferBeingSent = new byte[FrameBytes];
    /// <summary>
    /// True while _latest holds a frame the loop has not yet taken. The loop's swap clears it, and
    /// so does Stop.
    /// </summary>
    private bool _hasFrame;
    private CancellationTokenSource? _cancellation;
    private Task? _loop;
    private IntPtr _library;
    private IntPtr _sender;
    private NativeStartDelegate? _create;
    private NativeStopDelegate? _close;
    private NativeSubmitDelegate? _send;

    public int OutputWidth { get; private set; } = Width;
    public int OutputHeight { get; private set; } = Height;
    public int OutputFrameBytes => OutputWidth * OutputHeight * 3;
    public bool IsRunning { get { lock (_sync) return _sender != IntPtr.Zero; } }

    public void Start(int width = DefaultWidth, int height = DefaultHeight)
    {
        // For example, 720×1280 passes, while 1082 wide fails because 1082 % 4 = 2.
        if (width < 1 || height < 1 || width % 4 != 0 || height % 4 != 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Output dimensions must be positive multiples of four.");
        // A running sender with different dimensions is stopped and rebuilt. With the same
        // dimensions the check below returns early and leaves it running.
        if (IsRunning && (OutputWidth != width || OutputHeight != height)) Stop();
        lock (_sync)
        {
            if (_sender != IntPtr.Zero) return;
            OutputWidth = width;
            OutputHeight = height;
            int bytes = OutputFrameBytes;
            // At 720×1280 each of the three buffers is 720 × 1280 × 3 = 2,764,800 bytes.
            _latest = new byte[bytes]; _flipped = new byte[bytes]; _bufferBeingSent = new byte[bytes];
            LoadPhysicalSenderApi();
            _sender = _create!(OutputWidth, OutputHeight, FrameRate);
            if (_sender == IntPtr.Zero)
            {
                // Unloading here means a failed start leaves no library handle or delegates
                // behind.
                UnloadPhysicalSenderApi();
                throw new InvalidOperationException("The physical camera output sender could not start.");
            }
            _cancellation = new CancellationTokenSource();
            _loop = Task.Run(() => RunLoopAsync(_cancellation!.Token));
        }
    }
    public void SubmitBgr24(byte[] frame) => TrySubmitBgr24(frame);
    /// <summary>
    /// Returns false, dropping the frame, when its length differs from OutputFrameBytes, when the
    /// lock is busy (it does not wait for the loop or Stop), or when no sender is running.
    /// </summary>
    public bool TrySubmitBgr24(byte[] frame)
    {
        if (frame.Length != OutputFrameBytes) return false;
        if (!Monitor.TryEnter(_sync)) return false;

        try
        {
            if (_sender == IntPtr.Zero) return false;

            int rowBytes = OutputWidth * 3;
            // At 1080×1920 each row is 3,240 bytes. Input row 0 is written to row 1919 at offset
            // 1919 × 3240, so the output is upside down relative to the input.
            for (int row = 0; row < OutputHeight; row++)
                Buffer.BlockCopy(frame, row * rowBytes, _flipped, (OutputHeight - 1 - row) * rowBytes, rowBytes);
            (_latest, _flipped) = (_flipped, _latest);
            _hasFrame = true;
            return true;
        }
        finally { Monitor.Exit(_sync); }
    }
    /// <summary>
    /// Ticks every 1/30 s, about 33.3 ms. When no new frame has arrived, the previous
    /// _bufferBeingSent is sent again, so the output repeats its last frame and starts with an
    /// all-zero buffer.
    /// </summary>
    private async Task RunLoopAsync(CancellationToken cancellation)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1.0 / FrameRate));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellation).ConfigureAwait(false))
            {
                IntPtr sender; NativeSubmitDelegate? send; byte[] frame;
                lock (_sync) { sender = _sender; send = _send; if (_hasFrame) { (_bufferBeingSent, _latest) = (_latest, _bufferBeingSent); _hasFrame = false; } frame = _bufferBeingSent; }
                if (sender != IntPtr.Zero && send != null)
                {
                    // Pinning stops the garbage collector from moving the array while native code
                    // reads it through the raw address.
                    var handle = GCHandle.Alloc(frame, GCHandleType.Pinned);
                    try { send(sender, handle.AddrOfPinnedObject()); }
                    catch { break; }
                    finally { handle.Free(); }
                }
            }
        }
        catch (OperationCanceledException) { }
    }
    private void LoadPhysicalSenderApi()
    {
        // The Native/win-x64 subfolder is checked first, then the application base directory.
        string path = new[] { Path.Combine(AppContext.BaseDirectory, "Native", "win-x64", "draderex_virtual_camera_filter_x64.dll"), Path.Combine(AppContext.BaseDirectory, "draderex_virtual_camera_filter_x64.dll") }.FirstOrDefault(File.Exists)
            ?? throw new FileNotFoundException("The packaged physical output bridge is missing.");
        _library = NativeLibrary.Load(path);
        try
        {
            _create = Get<NativeStartDelegate>("DraderexLive_CreateUnitySender");
            _send = Get<NativeSubmitDelegate>("DraderexLive_SendBGR24Frame");
            _close = Get<NativeStopDelegate>("DraderexLive_CloseUnitySender");
        }
        catch { UnloadPhysicalSenderApi(); throw new InvalidOperationException("The packaged physical output bridge did not load correctly."); }
    }
    private TDelegate Get<TDelegate>(string name) where TDelegate : Delegate =>
        Marshal.GetDelegateForFunctionPointer<TDelegate>(NativeLibrary.GetExport(_library, name));
    /// <summary>
    /// State is snapshotted and cleared under the lock, so IsRunning turns false and submits are
    /// refused at once. The loop is cancelled and awaited outside the lock because it needs the
    /// lock to take frames. The native sender is closed next, and the library is freed last because
    /// the delegates point into it. Errors from the loop and from close are swallowed.
    /// </summary>
    public void Stop()
    {
        CancellationTokenSource? cancellation; Task? loop; IntPtr sender; NativeStopDelegate? close;
        lock (_sync) { cancellation = _cancellation; loop = _loop; sender = _sender; close = _close; _cancellation = null; _loop = null; _sender = IntPtr.Zero; Array.Clear(_latest); Array.Clear(_flipped); Array.Clear(_bufferBeingSent); _hasFrame = false; }
        cancellation?.Cancel();
        try { loop?.GetAwaiter().GetResult(); } catch { }
        if (sender != IntPtr.Zero) try { close?.Invoke(sender); } catch { }
        cancellation?.Dispose();
        lock (_sync) UnloadPhysicalSenderApi();
    }
    private void UnloadPhysicalSenderApi()
    {
        _create = null; _send = null; _close = null;
        // Zeroing the handle makes a second unload do nothing.
        if (_library != IntPtr.Zero) { try { NativeLibrary.Free(_library); } catch { } _library = IntPtr.Zero; }
    }
    /// <summary>
    /// Because Stop resets all state, a disposed instance can be started again.
    /// </summary>
    public void Dispose() => Stop();
}
