/*
 * Drives a WPF view that feeds a virtual camera from one of three sources: a local camera preview,
 * a video file played with separately routed audio, or a phone stream shown in a WebView2 page and
 * captured frame by frame. View-model property changes choose the active source, stop the sources
 * that no longer apply and reconfigure the virtual camera output. Camera and video frames are
 * submitted to the output service as they arrive, then copied into a locked buffer, and an
 * interlocked pending flag keeps at most one on-screen render queued on the dispatcher. Camera
 * restarts are serialized by a semaphore and numbered by a version counter so stale requests give
 * up. Phone frames are pulled by a 50 ms dispatcher timer that runs a page script, decodes the
 * returned data URL to BGR24 at the output size and submits it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BrariNia.Controls;
using BrariNia.Services;
using BrariNia.ViewModels;
using App.Audio;
using Microsoft.Web.WebView2.Core;
using System.Windows.Controls.Primitives;

namespace BrariNia.Views;

public partial class CameraAssistantView : UserControl
{
    /// <summary>
    /// Per-user profile folder for the phone WebView2 environment; EnsurePhoneWebViewAsync creates
    /// it just before building the environment.
    /// </summary>
    private static readonly string PhoneWebViewUserDataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BrariNia",
        "WebView2");

    /// <summary>
    /// Rotation handed to the camera preview service on each start; SetCameraRotation changes it
    /// and StopPreviewPlayer resets it to None.
    /// </summary>
    private CameraRotationMode _cameraRotation = CameraRotationMode.None;
    /// <summary>
    /// The instance whose PropertyChanged is hooked. It is kept apart from DataContext so the old
    /// instance can still be unhooked after the context has already changed.
    /// </summary>
    private CameraAssistantViewModel? _cameraViewModel;
    /// <summary>
    /// Null whenever phone capture is stopped; StartPhoneFrameCapture checks it so a second timer
    /// is never created.
    /// </summary>
    private DispatcherTimer? _phoneFrameTimer;
    private readonly DispatcherTimer _videoProgressTimer;
    private readonly AudioPlayer _videoAudioRouter = new();
    private readonly VideoPreviewService _videoPreviewService = new();
    private readonly CameraPreviewService _cameraPreviewService = new();
    private readonly VirtualCameraOutputService _virtualCameraOutputService = new();
    private readonly object _videoFrameSync = new();
    private readonly object _cameraFrameSync = new();
    private readonly SemaphoreSlim _cameraPreviewChangeLock = new(1, 1);
    /// <summary>
    /// Latest video and camera frame copies read by the UI-thread renderers. Each is guarded by its
    /// sync object and reallocated by ResizeOutputBuffers at the output service's frame size.
    /// </summary>
    private byte[] _latestVideoFrame = new byte[VirtualCameraOutputService.FrameBytes];
    private byte[] _latestCameraFrameBuffer = new byte[VirtualCameraOutputService.FrameBytes];
    /// <summary>
    /// Last rendered camera bitmap, frozen, reapplied by ScheduleCameraPreview when the view loads
    /// or becomes visible again without waiting for a new frame.
    /// </summary>
    private BitmapSource? _latestCameraFrame;
    /// <summary>
    /// Set while a phone capture tick is awaiting its script or decode, so overlapping timer ticks
    /// return at once instead of running captures in parallel.
    /// </summary>
    private bool _capturingPhoneFrame;
    /// <summary>
    /// Set while this view itself changes SelectedVideoPath, so the property-changed handler does
    /// not start the same video a second time.
    /// </summary>
    private bool _suppressVideoAutoStart;
    /// <summary>
    /// 0/1 flags claimed with CompareExchange: 1 means a render is already queued, so further
    /// frames only update the buffer or the virtual camera.
    /// </summary>
    private int _videoFrameRenderPending;
    private int _cameraFrameRenderPending;
    /// <summary>
    /// Incremented for each camera preview request and by StopPreviewPlayer; a request whose number
    /// no longer matches has been superseded.
    /// </summary>
    private int _cameraPreviewChangeVersion;
    /// <summary>
    /// Consecutive camera failures. Each received frame resets it; a third failure without a frame
    /// in between marks the camera disconnected.
    /// </summary>
    private int _cameraReconnectAttempts;
    /// <summary>
    /// _videoFrameSeen drives the one-time status on the first frame; _hasVideoFrame tells
    /// ScheduleVideoPreview the buffer holds a real frame.
    /// </summary>
    private int _videoFrameSeen;
    private int _hasVideoFrame;
    /// <summary>
    /// Environment.TickCount64 of the last queued video render, used to throttle renders to one per
    /// 100 ms.
    /// </summary>
    private long _lastVideoPreviewRequestTicks;
    /// <summary>
    /// IsVisible mirrored as an int so frame callbacks on other threads can read it with
    /// Volatile.Read.
    /// </summary>
    private int _isViewVisible;
    /// <summary>
    /// Interlocked guard so only one driver install prompt runs at a time.
    /// </summary>
    private int _cableCRecoveryActive;
    /// <summary>
    /// Records that a video start is waiting for the audio device; it survives across calls so a
    /// request made during a running prompt is still honoured.
    /// </summary>
    private bool _startVideoAfterCableRecovery;
    private bool _isSeekingVideo;
    private bool _isPreviewFullscreen;
    private bool _phoneWebMessageHooked;
    private CoreWebView2Environment? _phoneWebEnvironment;
    /// <summary>
    /// Phone capture counters and diagnostics state; all are reset each time StartPhoneFrameCapture
    /// creates a timer.
    /// </summary>
    private int _phoneFrameCount;
    private int _phoneEmptyCaptureCount;
    private bool _phoneCaptureMarkedConnected;
    private DateTime _lastPhoneCaptureDiagnosticUtc = DateTime.MinValue;

    public CameraAssistantView()
    {
        InitializeComponent();
        // The handlers hand UI work to Dispatcher.InvokeAsync, so the services may raise these
        // events from any thread.
        _cameraPreviewService.BgrFrameReady += CameraPreviewService_BgrFrameReady;
        _cameraPreviewService.Failed += CameraPreviewService_Failed;
        _videoPreviewService.BgrFrameReady += VideoPreviewService_BgrFrameReady;
        _videoPreviewService.DurationReady += VideoPreviewService_DurationReady;
        _videoPreviewService.MediaEnded += VideoPreviewService_MediaEnded;
        _videoPreviewService.Failed += VideoPreviewService_Failed;
        // Background-priority timer that refreshes the slider and time text four times a second
        // while a video plays.
        _videoProgressTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(250)
        };
        _videoProgressTimer.Tick += (_, _) => UpdateVideoProgress();
        // Stops all output, including the virtual camera, when the application exits; the handler
        // unhooks itself.
        App.Current.Exit += Application_Exit;

        // On load: apply localized text, record visibility, lay out, redraw cached camera or video
        // frames, and check the audio device without asking to start a video.
        Loaded += (_, _) =>
        {
            UiLocalizationService.Apply(this);
            Interlocked.Exchange(ref _isViewVisible, IsVisible ? 1 : 0);
            UpdatePreviewLayout();
            ScheduleCameraPreview();
            ScheduleVideoPreview();
            _ = EnsureCableCReadyAsync(false);
        };
        // Camera and video services keep running while hidden; only their on-screen rendering is
        // skipped through _isViewVisible. Phone capture keeps running while hidden only for a
        // connected phone session, so the virtual camera keeps receiving frames.
        IsVisibleChanged += (_, _) =>
        {
            Interlocked.Exchange(ref _isViewVisible, IsVisible ? 1 : 0);
            if (IsVisible)
            {
                ScheduleCameraPreview();
                ScheduleVideoPreview();
                if (_cameraViewModel?.IsPhoneMode == true &&
                    _cameraViewModel.HasPhoneSession &&
                    _cameraViewModel.IsPhoneConnected)
                {
                    StartPhoneFrameCapture();
                }
            }
            else if (_cameraViewModel?.IsPhoneMode != true ||
                     !_cameraViewModel.HasPhoneSession ||
                     !_cameraViewModel.IsPhoneConnected)
            {
                StopPhoneFrameCapture();
            }
        };
        SizeChanged += (_, _) => UpdatePreviewLayout();
        DataContextChanged += CameraAssistantView_DataContextChanged;
    }

    /// <summary>
    /// Re-reads DataContext on each use, while _cameraViewModel is the hooked instance; code on
    /// other threads uses the field.
    /// </summary>
    private CameraAssistantViewModel? ViewModel => DataContext as CameraAssistantViewModel;

    /// <summary>
    /// Stops video and camera preview but leaves phone capture and the virtual camera running.
    /// </summary>
    public void StopOutput()
    {
        StopPreviewPlayer(stopPhoneFrameCapture: false, stopVirtualCamera: false);
    }

    /// <summary>
    /// Full shutdown including phone capture and the virtual camera device.
    /// </summary>
    public void StopAllOutput()
    {
        StopPreviewPlayer(stopPhoneFrameCapture: true, stopVirtualCamera: true);
    }

    private void Application_Exit(object? sender, ExitEventArgs e)
    {
        Application.Current.Exit -= Application_Exit;
        StopAllOutput();
    }

    /// <summary>
    /// Moves the PropertyChanged subscription to the new view model, then rebuilds output, the
    /// phone page and the camera preview for it and leaves fullscreen.
    /// </summary>
    private void CameraAssistantView_DataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (_cameraViewModel is not null)
        {
            _cameraViewModel.PropertyChanged -= CameraViewModel_PropertyChanged;
        }

        _cameraViewModel = e.NewValue as CameraAssistantViewModel;
        if (_cameraViewModel is not null)
        {
            _cameraViewModel.PropertyChanged += CameraViewModel_PropertyChanged;
            ConfigureVirtualCameraOutput();
            _ = NavigatePhoneReceiverAsync();
            UpdateCameraPreview();
            ExitPreviewFullscreen();
        }
    }

    private void CameraViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A mode change first stops whichever of video and camera no longer applies, then
        // reconfigures output and layout.
        if (e.PropertyName is nameof(CameraAssistantViewModel.IsCameraMode)
                         or nameof(CameraAssistantViewModel.IsVideoMode)
                         or nameof(CameraAssistantViewModel.IsPhoneMode)
                         or nameof(CameraAssistantViewModel.SelectedPhoneOutputMode))
        {
            if (_cameraViewModel?.IsVideoMode != true)
            {
                StopVideoPlayback();
            }

            if (_cameraViewModel?.IsCameraMode != true)
            {
                _cameraPreviewService.Stop();
                CameraPreviewImage.Source = null;
                ExitPreviewFullscreen();
            }

            ConfigureVirtualCameraOutput();
            UpdatePreviewLayout();
        }

        // The quality command is sent to the page only for a connected session; the capture tick
        // reads the quality setting on every tick anyway.
        if (e.PropertyName == nameof(CameraAssistantViewModel.SelectedPhoneOutputMode)
            && _cameraViewModel?.IsPhoneMode == true
            && _cameraViewModel.HasPhoneSession
            && _cameraViewModel.IsPhoneConnected)
        {
            _ = SendPhoneQualityCommandAsync();
        }

        // A new desktop URL, session or phone mode triggers a fresh navigation, which also
        // restarts frame capture.
        if (e.PropertyName is nameof(CameraAssistantViewModel.PhoneDesktopUrl)
                         or nameof(CameraAssistantViewModel.HasPhoneSession)
                         or nameof(CameraAssistantViewModel.IsPhoneMode))
        {
            ConfigureVirtualCameraOutput();
            _ = NavigatePhoneReceiverAsync();
            UpdatePreviewLayout();
        }

        if (e.PropertyName is nameof(CameraAssistantViewModel.IsCameraConnected)
                         or nameof(CameraAssistantViewModel.SelectedCamera))
        {
            ConfigureVirtualCameraOutput();
            UpdateCameraPreview();
            UpdatePreviewLayout();
        }

        // Auto-start on selection; skipped while _suppressVideoAutoStart is set by playlist
        // advance or removal, which start playback themselves.
        if (e.PropertyName == nameof(CameraAssistantViewModel.SelectedVideoPath) &&
            _cameraViewModel?.IsVideoMode == true &&
            !_suppressVideoAutoStart)
        {
            StartSelectedVideo();
            UpdatePreviewLayout();
        }

        // Entering video mode with a non-empty list starts the selected video.
        if (e.PropertyName == nameof(CameraAssistantViewModel.IsVideoMode) &&
            _cameraViewModel?.IsVideoMode == true &&
            _cameraViewModel.HasVideo)
        {
            StartSelectedVideo();
        }
    }

    private void UpdateCameraPreview()
    {
        // Each call takes a new version number; the task is not awaited because
        // UpdateCameraPreviewAsync handles its own errors.
        _ = UpdateCameraPreviewAsync(Interlocked.Increment(ref _cameraPreviewChangeVersion));
    }

    /// <summary>
    /// Requests run one at a time under the semaphore. One superseded while waiting returns at
    /// once; one superseded during Start stops the device again. Example: requests 5 and 6 queue
    /// up, 5 sees version 6 and returns, 6 runs.
    /// </summary>
    private async Task UpdateCameraPreviewAsync(int request)
    {
        await _cameraPreviewChangeLock.WaitAsync();
        try
        {
            if (request != Volatile.Read(ref _cameraPreviewChangeVersion))
            {
                return;
            }

            CameraAssistantViewModel? viewModel = _cameraViewModel;
            if (viewModel?.IsCameraConnected == true && viewModel.SelectedCamera is not null)
            {
                string deviceName = viewModel.SelectedCamera.Name;
                // Start and Stop run on the thread pool so opening the device does not block the
                // UI thread.
                await Task.Run(() => _cameraPreviewService.Start(deviceName, _cameraRotation));
                // The version moved during Start, for example through StopPreviewPlayer, so the
                // device just opened is closed again.
                if (request != Volatile.Read(ref _cameraPreviewChangeVersion))
                {
                    await Task.Run(_cameraPreviewService.Stop);
                }
            }
            else
            {
                await Task.Run(_cameraPreviewService.Stop);
                if (request == Volatile.Read(ref _cameraPreviewChangeVersion))
                {
                    CameraPreviewImage.Source = null;
                }
            }
        }
        catch (Exception ex)
        {
            // Only the current request reports its failure; errors from superseded requests are
            // dropped.
            if (request == Volatile.Read(ref _cameraPreviewChangeVersion))
            {
                _cameraViewModel?.SetCameraDisconnected(ex.Message);
            }
        }
        finally
        {
            _cameraPreviewChangeLock.Release();
        }
    }

    /// <summary>
    /// Runs the virtual camera only when output is allowed and a camera, playing video or phone
    /// session can supply frames; otherwise it stops it. Start errors are shown as a preview error.
    /// </summary>
    private void ConfigureVirtualCameraOutput()
    {
        CameraAssistantViewModel? viewModel = _cameraViewModel;
        if (viewModel == null)
        {
            return;
        }

        if (!viewModel.CanStartOutput ||
            (!viewModel.IsCameraConnected && !viewModel.IsVideoPlaying && !viewModel.HasPhoneSession))
        {
            _virtualCameraOutputService.Stop();
            return;
        }

        const int outputWidth = VirtualCameraOutputService.Width;
        const int outputHeight = VirtualCameraOutputService.Height;

        try
        {
            _virtualCameraOutputService.Start(outputWidth, outputHeight);
            // Buffers follow the running output's frame size. Clearing the video flags stops
            // ScheduleVideoPreview from drawing the fresh zeroed buffer as a frame.
            ResizeOutputBuffers();
        }
        catch (Exception ex)
        {
            viewModel.SetCameraPreviewError(ex.Message);
        }
    }

    private void ResizeOutputBuffers()
    {
        int frameBytes = _virtualCameraOutputService.OutputFrameBytes;
        lock (_videoFrameSync)
        {
            _latestVideoFrame = new byte[frameBytes];
        }
        lock (_cameraFrameSync)
        {
            _latestCameraFrameBuffer = new byte[frameBytes];
        }
        Interlocked.Exchange(ref _hasVideoFrame, 0);
        Interlocked.Exchange(ref _videoFrameSeen, 0);
    }

    /// <summary>
    /// Every camera frame reaches the virtual camera, even when the view is hidden; on-screen
    /// rendering is coalesced below.
    /// </summary>
    private void CameraPreviewService_BgrFrameReady(byte[] frame)
    {
        if (_cameraViewModel?.IsCameraMode != true)
        {
            return;
        }

        // A delivered frame shows the device works, so the retry budget starts over.
        Interlocked.Exchange(ref _cameraReconnectAttempts, 0);
        _virtualCameraOutputService.SubmitBgr24(frame);

        if (Volatile.Read(ref _isViewVisible) == 0)
        {
            return;
        }

        // Only the frame that claims the pending flag is copied for display; later frames until
        // that render finishes go to the virtual camera only. The copy length is clamped to the
        // smaller array.
        if (Interlocked.CompareExchange(ref _cameraFrameRenderPending, 1, 0) == 0)
        {
            lock (_cameraFrameSync)
            {
                Buffer.BlockCopy(frame, 0, _latestCameraFrameBuffer, 0, Math.Min(frame.Length, _latestCameraFrameBuffer.Length));
            }

            _ = Dispatcher.InvokeAsync(RenderLatestCameraFrame, DispatcherPriority.Render);
        }
    }

    /// <summary>
    /// Runs on the UI thread. Failures 1 and 2 show a reconnect status and restart after 350 ms;
    /// failure 3 marks the camera disconnected, unless a frame reset the counter in between.
    /// </summary>
    private void CameraPreviewService_Failed(string message)
    {
        _ = Dispatcher.InvokeAsync(async () =>
        {
            CameraAssistantViewModel? viewModel = ViewModel;
            if (viewModel?.IsCameraMode != true || !viewModel.IsCameraConnected)
            {
                return;
            }

            if (Interlocked.Increment(ref _cameraReconnectAttempts) <= 2)
            {
                viewModel.SetCameraPreviewError("相机连接中断，正在自动重连");
                await Task.Delay(350);
                UpdateCameraPreview();
            }
            else
            {
                viewModel.SetCameraDisconnected(message);
            }
        });
    }

    /// <summary>
    /// Reapplies the cached frozen bitmap; no decode, and only while a connected camera is the
    /// active source.
    /// </summary>
    private void ScheduleCameraPreview()
    {
        if (_latestCameraFrame is not null && ViewModel?.IsCameraMode == true && ViewModel.IsCameraConnected)
        {
            ApplyPreviewFrame(_latestCameraFrame);
        }
    }

    /// <summary>
    /// Builds a BGR24 bitmap from the shared buffer at the output size with a stride of Width * 3
    /// bytes per row. The lock stops a camera callback from changing the buffer during Create.
    /// </summary>
    private void RenderLatestCameraFrame()
    {
        try
        {
            CameraAssistantViewModel? viewModel = ViewModel;
            if (viewModel?.IsCameraMode != true || !viewModel.IsCameraConnected)
            {
                return;
            }

            BitmapSource frame;
            lock (_cameraFrameSync)
            {
                frame = BitmapSource.Create(
                    VirtualCameraOutputService.Width,
                    VirtualCameraOutputService.Height,
                    96,
                    96,
                    PixelFormats.Bgr24,
                    null,
                    _latestCameraFrameBuffer,
                    VirtualCameraOutputService.Width * 3);
            }
            // Frozen so the bitmap can be cached and reapplied later without further changes.
            frame.Freeze();
            _latestCameraFrame = frame;
            ApplyPreviewFrame(frame);
        }
        catch (Exception ex)
        {
            ViewModel?.SetCameraPreviewError(ex.Message);
        }
        finally
        {
            // Cleared in finally so the next camera frame can queue a render even after this one
            // failed.
            Interlocked.Exchange(ref _cameraFrameRenderPending, 0);
        }
    }

    private void VideoPreviewService_BgrFrameReady(byte[] frame)
    {
        CameraAssistantViewModel? viewModel = _cameraViewModel;
        if (viewModel?.IsVideoMode != true)
        {
            return;
        }

        // The virtual camera gets every video frame; the buffer copy is for the on-screen preview.
        _virtualCameraOutputService.SubmitBgr24(frame);
        lock (_videoFrameSync)
        {
            Buffer.BlockCopy(frame, 0, _latestVideoFrame, 0, frame.Length);
        }
        Interlocked.Exchange(ref _hasVideoFrame, 1);
        // Exchange returns the old value, so only the first frame after a reset posts the received
        // status.
        bool firstFrame = Interlocked.Exchange(ref _videoFrameSeen, 1) == 0;
        if (firstFrame)
        {
            _ = Dispatcher.InvokeAsync(() => ViewModel?.SetStatus("已接收视频画面", "ۋىدېئو كۆرۈنۈشى قوبۇل قىلىندى"));
        }

        // A render is queued only if the view is visible, no render is pending, and this is the
        // first frame or 100 ms have passed. Example: frames at 0, 40, 90 and 130 ms queue renders
        // at 0 and 130; skipped frames still refresh the buffer, so 130 shows the newest.
        long now = Environment.TickCount64;
        long lastRequest = Interlocked.Read(ref _lastVideoPreviewRequestTicks);
        if (Volatile.Read(ref _isViewVisible) != 0 &&
            (firstFrame || now - lastRequest >= 100) &&
            Interlocked.CompareExchange(ref _videoFrameRenderPending, 1, 0) == 0)
        {
            Interlocked.Exchange(ref _lastVideoPreviewRequestTicks, now);
            _ = Dispatcher.InvokeAsync(RenderLatestVideoFrame, DispatcherPriority.Render);
        }
    }

    /// <summary>
    /// Queues a render of the stored video frame, for example when the view becomes visible again,
    /// without waiting for a new frame.
    /// </summary>
    private void ScheduleVideoPreview()
    {
        if (Volatile.Read(ref _hasVideoFrame) != 0 &&
            ViewModel?.IsVideoMode == true &&
            ViewModel.HasVideo &&
            Interlocked.CompareExchange(ref _videoFrameRenderPending, 1, 0) == 0)
        {
            _ = Dispatcher.InvokeAsync(RenderLatestVideoFrame, DispatcherPriority.Render);
        }
    }

    private void VideoPreviewService_DurationReady(TimeSpan duration)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            // A floor of 1 keeps the slider range usable when the duration is zero or unknown.
            VideoProgressSlider.Maximum = Math.Max(1, duration.TotalSeconds);
            UpdateVideoProgress();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Same buffer-to-bitmap step as the camera path, followed by a conversion to Pbgra32 for
    /// display; both bitmaps are frozen.
    /// </summary>
    private void RenderLatestVideoFrame()
    {
        try
        {
            CameraAssistantViewModel? viewModel = ViewModel;
            if (viewModel?.IsVideoMode != true || !viewModel.HasVideo)
            {
                return;
            }

            BitmapSource frame;
            lock (_videoFrameSync)
            {
                frame = BitmapSource.Create(
                    VirtualCameraOutputService.Width,
                    VirtualCameraOutputService.Height,
                    96,
                    96,
                    PixelFormats.Bgr24,
                    null,
                    _latestVideoFrame,
                    VirtualCameraOutputService.Width * 3);
            }

            frame.Freeze();
            FormatConvertedBitmap renderFrame = new(frame, PixelFormats.Pbgra32, null, 0);
            renderFrame.Freeze();
            VideoPreviewImage.Source = renderFrame;
        }
        catch (Exception ex)
        {
            ViewModel?.SetStatus("画面渲染失败：" + ex.Message, "كۆرۈنۈش چىقىرىش مەغلۇپ بولدى: " + ex.Message);
        }
        finally
        {
            // Cleared in finally so later video frames can queue renders even after a failed one.
            Interlocked.Exchange(ref _videoFrameRenderPending, 0);
        }
    }

    /// <summary>
    /// Stops capture before navigating so ticks do not run against the old page, then adds a
    /// time-based wv parameter so each navigation gets a distinct URL. Example: "page#x" becomes
    /// "page?wv=123#x" and "page?a=1" becomes "page?a=1&amp;wv=123".
    /// </summary>
    private async Task NavigatePhoneReceiverAsync()
    {
        try
        {
            if (_cameraViewModel?.IsPhoneMode != true ||
                !_cameraViewModel.HasPhoneSession ||
                string.IsNullOrWhiteSpace(_cameraViewModel.PhoneDesktopUrl))
            {
                StopPhoneFrameCapture();
                return;
            }

            await EnsurePhoneWebViewAsync();
            // Handlers are attached once per WebView core; the flag stops repeated navigations
            // from adding duplicates.
            if (!_phoneWebMessageHooked)
            {
                PhonePreviewBrowser.CoreWebView2.WebMessageReceived += PhonePreviewBrowser_WebMessageReceived;
                PhonePreviewBrowser.CoreWebView2.ProcessFailed += PhonePreviewBrowser_ProcessFailed;
                _phoneWebMessageHooked = true;
            }

            StopPhoneFrameCapture();

            string url = _cameraViewModel.PhoneDesktopUrl;
            int fragmentStart = url.IndexOf('#');
            string unique = "wv=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
                .ToString(CultureInfo.InvariantCulture);
            url = fragmentStart >= 0
                ? url.Insert(fragmentStart, (url.Contains('?') ? "&" : "?") + unique)
                : url + (url.Contains('?') ? "&" : "?") + unique;

            PhonePreviewBrowser.CoreWebView2.Navigate(url);
            StartPhoneFrameCapture();
        }
        catch
        {
            // Any failure here, including WebView2 creation, marks the phone preview unavailable.
            _cameraViewModel?.SetPhonePreviewUnavailable();
        }
    }

    /// <summary>
    /// Sends "settings-hd-30" or "settings-smooth-30" through the page's window.send when it
    /// exists. JsonSerializer writes the command as a quoted JavaScript string literal, and
    /// failures are only logged.
    /// </summary>
    private async Task SendPhoneQualityCommandAsync()
    {
        try
        {
            if (PhonePreviewBrowser.CoreWebView2 == null)
            {
                return;
            }

            string mode = ViewModel?.UseHighQualityPhoneOutput == true ? "hd" : "smooth";
            string command = "settings-" + mode + "-30";
            string script =
                "typeof window.send === 'function' ? window.send(" +
                JsonSerializer.Serialize(command) + ") : null";
            await PhonePreviewBrowser.ExecuteScriptAsync(script);
        }
        catch (Exception ex)
        {
            App.LogStartup("Phone quality command failed: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Accepts only JSON objects with type "phone-session" and a state; expires_at is used only
    /// when it is an integer number. A JSON null state counts as "waiting", and any exception from
    /// reading or parsing is logged and ignored.
    /// </summary>
    private void PhonePreviewBrowser_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(e.TryGetWebMessageAsString());
            JsonElement root = document.RootElement;
            if (!root.TryGetProperty("type", out JsonElement type) ||
                type.GetString() != "phone-session")
            {
                return;
            }

            if (!root.TryGetProperty("state", out JsonElement state))
            {
                return;
            }

            long? expiresAt = null;
            if (root.TryGetProperty("expires_at", out JsonElement expires) &&
                expires.ValueKind == JsonValueKind.Number &&
                expires.TryGetInt64(out long parsedExpires))
            {
                expiresAt = parsedExpires;
            }

            string phoneState = state.GetString() ?? "waiting";
            App.LogStartup("Phone WebView state: " + phoneState);
            _cameraViewModel?.UpdatePhoneSessionStatus(phoneState, expiresAt);

            // "connected" starts capture only while visible in phone mode with a session; the four
            // listed states stop it; any other state only updates the status.
            if (phoneState == "connected" && IsVisible &&
                _cameraViewModel?.IsPhoneMode == true && _cameraViewModel.HasPhoneSession)
            {
                StartPhoneFrameCapture();
            }
            else if (phoneState is "reconnecting" or "expired" or "error" or "waiting")
            {
                StopPhoneFrameCapture();
            }
        }
        catch
        {
            App.LogStartup("Phone WebView message could not be parsed");
        }
    }

    /// <summary>
    /// Stops capture and marks the preview unavailable; the WebView handlers stay attached.
    /// </summary>
    private void PhonePreviewBrowser_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        StopPhoneFrameCapture();
        _cameraViewModel?.SetPhonePreviewUnavailable();
    }

    /// <summary>
    /// Creates the WebView core once. It first tries a custom environment with GPU browser flags in
    /// the per-user folder; on any failure it falls back to the default environment, and a fallback
    /// failure reaches the caller's catch.
    /// </summary>
    private async Task EnsurePhoneWebViewAsync()
    {
        if (PhonePreviewBrowser.CoreWebView2 != null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(PhoneWebViewUserDataFolder);
            CoreWebView2EnvironmentOptions options = new()
            {
                AdditionalBrowserArguments = string.Join(" ",
                    "--enable-gpu",
                    "--ignore-gpu-blocklist",
                    "--enable-gpu-rasterization",
                    "--enable-zero-copy",
                    "--enable-accelerated-video-decode")
            };
            _phoneWebEnvironment = await CoreWebView2Environment.CreateAsync(
                null,
                PhoneWebViewUserDataFolder,
                options);
            await PhonePreviewBrowser.EnsureCoreWebView2Async(_phoneWebEnvironment);
            App.LogStartup("Phone WebView2 initialized with hardware GPU acceleration preferences; adapter selection left to Windows");
        }
        catch (Exception ex)
        {
            App.LogStartup("Phone WebView2 GPU initialization fallback: " + ex.Message);
            _phoneWebEnvironment = null;
            await PhonePreviewBrowser.EnsureCoreWebView2Async(null);
        }
    }

    /// <summary>
    /// Needs output allowed and a phone session; the timer check makes repeated calls harmless. It
    /// starts the virtual camera if needed and resets counters so the first frame logs and marks
    /// the session connected again.
    /// </summary>
    private void StartPhoneFrameCapture()
    {
        CameraAssistantViewModel? viewModel = ViewModel;
        if (viewModel?.CanStartOutput != true || !viewModel.HasPhoneSession)
        {
            return;
        }

        if (_phoneFrameTimer != null)
        {
            return;
        }

        if (!_virtualCameraOutputService.IsRunning)
        {
            ConfigureVirtualCameraOutput();
        }

        Interlocked.Exchange(ref _phoneFrameCount, 0);
        Interlocked.Exchange(ref _phoneEmptyCaptureCount, 0);
        _phoneCaptureMarkedConnected = false;
        _lastPhoneCaptureDiagnosticUtc = DateTime.MinValue;
        App.LogStartup("Phone frame capture started");
        // 50 ms gives up to 20 capture attempts per second; ticks that arrive during a capture are
        // dropped, so the real rate can be lower.
        _phoneFrameTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _phoneFrameTimer.Tick += PhoneFrameTimer_Tick;
        _phoneFrameTimer.Start();
    }

    /// <summary>
    /// Each tick runs the page's capture function, checks the returned data URL, decodes it off the
    /// UI thread and submits the frame. The _capturingPhoneFrame guard is read and written only on
    /// the UI thread, which keeps this async void handler from overlapping itself.
    /// </summary>
    private async void PhoneFrameTimer_Tick(object? sender, EventArgs e)
    {
        CameraAssistantViewModel? viewModel = ViewModel;
        if (_capturingPhoneFrame ||
            PhonePreviewBrowser.CoreWebView2 == null ||
            viewModel?.IsPhoneMode != true ||
            !viewModel.HasPhoneSession ||
            viewModel.IsPhoneSessionExpired)
        {
            return;
        }

        _capturingPhoneFrame = true;
        try
        {
            // High quality unless the view model says false: 800x1422 at quality 0.78, otherwise
            // 640x1138 at 0.66.
            bool highQuality = ViewModel?.UseHighQualityPhoneOutput != false;
            int captureWidth = highQuality ? 800 : 640;
            int captureHeight = highQuality ? 1422 : 1138;
            double captureQuality = highQuality ? 0.78 : 0.66;
            // Invariant culture prints the quality as 0.78 rather than 0,78 in comma-decimal
            // locales, which would break the script call.
            string command = string.Format(
                CultureInfo.InvariantCulture,
                "window.__calrenixCaptureFrame ? window.__calrenixCaptureFrame({0}, {1}, {2}, '{3}') : ''",
                captureWidth,
                captureHeight,
                captureQuality,
                "jpeg");
            string raw = await PhonePreviewBrowser.ExecuteScriptAsync(command);
            string? dataUrl;
            try
            {
                // ExecuteScriptAsync returns the script result as JSON, so a string result arrives
                // quoted and is unwrapped here.
                dataUrl = JsonSerializer.Deserialize<string>(raw);
            }
            catch (JsonException ex)
            {
                LogPhoneCaptureDiagnostic("WebView2 script result is not JSON: " + ex.Message);
                return;
            }

            if (string.IsNullOrWhiteSpace(dataUrl))
            {
                // An empty result means the page has no frame or no capture function yet. It is
                // logged on the 1st attempt and every 40th, about every 2 s at full rate, and
                // still rate-limited.
                int emptyCount = Interlocked.Increment(ref _phoneEmptyCaptureCount);
                if (emptyCount == 1 || emptyCount % 40 == 0)
                {
                    LogPhoneCaptureDiagnostic("video frame is not ready yet");
                }
                return;
            }

            // Example: for "data:image/jpeg;base64,..." the comma is at index 22, the header holds
            // ";base64", and dataUrl[5..22] split at ';' gives "image/jpeg".
            int comma = dataUrl.IndexOf(',');
            if (comma <= 0 ||
                !dataUrl.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) ||
                !dataUrl.Substring(0, comma).Contains(";base64", StringComparison.OrdinalIgnoreCase))
            {
                LogPhoneCaptureDiagnostic("unexpected frame data format");
                return;
            }

            string mimeType = dataUrl[5..comma].Split(';', 2)[0];
            if (!string.Equals(mimeType, "image/jpeg", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(mimeType, "image/png", StringComparison.OrdinalIgnoreCase))
            {
                LogPhoneCaptureDiagnostic("unsupported frame format: " + mimeType);
                return;
            }

            // Base64 decoding runs here; image decoding and scaling run on a pool thread, using
            // the output size read from the service.
            byte[] imageBytes = Convert.FromBase64String(dataUrl[(comma + 1)..]);
            byte[] frame = await Task.Run(() => DecodeOutputBgr24(
                imageBytes,
                captureWidth,
                captureHeight,
                _virtualCameraOutputService.OutputWidth,
                _virtualCameraOutputService.OutputHeight));

            // A rejected frame is logged and not counted, so it neither marks the session
            // connected nor advances the frame count.
            bool submitted = await Task.Run(() => _virtualCameraOutputService.TrySubmitBgr24(frame));
            if (!submitted)
            {
                LogPhoneCaptureDiagnostic("virtual camera rejected the frame");
                return;
            }

            int frameCount = Interlocked.Increment(ref _phoneFrameCount);
            // The first accepted frame marks the session connected even if the page never sent a
            // connected message.
            if (!_phoneCaptureMarkedConnected)
            {
                _phoneCaptureMarkedConnected = true;
                _cameraViewModel?.UpdatePhoneSessionStatus("connected");
                App.LogStartup("Phone WebRTC frame is live; host message is not required");
            }

            // Logs the 1st frame and every 100th, about every 5 s at full rate.
            if (frameCount == 1 || frameCount % 100 == 0)
            {
                App.LogStartup($"Phone frame submitted: count={frameCount}, bytes={imageBytes.Length}");
            }
        }
        catch (Exception ex)
        {
            LogPhoneCaptureDiagnostic("frame capture failed: " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            // Cleared in finally so the next tick can capture even after an exception or early
            // return.
            _capturingPhoneFrame = false;
        }
    }

    /// <summary>
    /// At most one diagnostic every 2 seconds; messages inside that window are dropped, not queued.
    /// The MinValue start lets the first one through.
    /// </summary>
    private void LogPhoneCaptureDiagnostic(string message)
    {
        DateTime now = DateTime.UtcNow;
        if ((now - _lastPhoneCaptureDiagnosticUtc).TotalSeconds < 2)
        {
            return;
        }

        _lastPhoneCaptureDiagnosticUtc = now;
        App.LogStartup("Phone frame diagnostic: " + message);
    }

    /// <summary>
    /// Both DecodePixelWidth and DecodePixelHeight are set, so the decoder scales to exactly that
    /// size regardless of the source aspect. OnLoad caching reads the whole stream before EndInit
    /// returns, so the stream can be disposed afterwards. The result is scaled to the output size
    /// if needed, e.g. 640 wide to 800 gives ScaleX 1.25, and copied as tightly packed BGR24 rows.
    /// </summary>
    private static byte[] DecodeOutputBgr24(
        byte[] encodedImage,
        int decodeWidth,
        int decodeHeight,
        int outputWidth,
        int outputHeight)
    {
        using MemoryStream stream = new(encodedImage, writable: false);
        BitmapImage image = new();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = decodeWidth;
        image.DecodePixelHeight = decodeHeight;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();

        FormatConvertedBitmap converted = new(image, PixelFormats.Bgr24, null, 0);
        converted.Freeze();
        BitmapSource frame = converted;
        if (converted.PixelWidth != outputWidth || converted.PixelHeight != outputHeight)
        {
            TransformedBitmap resized = new(
                converted,
                new ScaleTransform(
                    (double)outputWidth / converted.PixelWidth,
                    (double)outputHeight / converted.PixelHeight));
            resized.Freeze();
            frame = resized;
        }

        int stride = outputWidth * 3;
        byte[] buffer = new byte[stride * outputHeight];
        frame.CopyPixels(buffer, stride, 0);
        return buffer;
    }

    /// <summary>
    /// Does nothing if capture is already stopped; unhooking Tick releases the handler. A tick
    /// already awaiting still runs to completion.
    /// </summary>
    private void StopPhoneFrameCapture()
    {
        if (_phoneFrameTimer == null)
        {
            return;
        }

        _phoneFrameTimer.Stop();
        _phoneFrameTimer.Tick -= PhoneFrameTimer_Tick;
        _phoneFrameTimer = null;
    }

    /// <summary>
    /// Needs video mode, a list and a path, plus the view model's output check. If the "cablec"
    /// render device is missing, playback is handed to EnsureCableCReadyAsync, which restarts it
    /// once the device is installed.
    /// </summary>
    private void StartSelectedVideo()
    {
        CameraAssistantViewModel? viewModel = ViewModel;
        if (viewModel?.IsVideoMode != true || !viewModel.HasVideo ||
            string.IsNullOrWhiteSpace(viewModel.SelectedVideoPath))
        {
            StopVideoPlayback();
            return;
        }

        if (!viewModel.EnsureCanStartOutput())
        {
            return;
        }

        if (!AudioDeviceHelper.RenderDeviceExists("cablec"))
        {
            viewModel.SetVideoPlaying(false);
            viewModel.SetStatus("未检测到 CABLE-C，正在打开安装提示", "CABLE-C بايقالمىدى، قاچىلاش كۆرسەتمىسى ئېچىلىۋاتىدۇ");
            _ = EnsureCableCReadyAsync(startVideoWhenReady: true);
            return;
        }

        viewModel.SetVideoPlaying(true);
        ConfigureVirtualCameraOutput();
        // Frame flags and progress UI are reset before the services start, so a frame from the
        // previous file is not shown as the new one.
        Interlocked.Exchange(ref _videoFrameSeen, 0);
        Interlocked.Exchange(ref _hasVideoFrame, 0);
        Interlocked.Exchange(ref _lastVideoPreviewRequestTicks, 0);
        VideoPreviewImage.Source = null;
        VideoProgressSlider.Value = 0;
        VideoProgressSlider.Maximum = 1;
        VideoTimeText.Text = "00:00 / 00:00";
        _videoProgressTimer.Start();
        _videoPreviewService.Start(viewModel.SelectedVideoPath);
        _videoAudioRouter.Open(viewModel.SelectedVideoPath);
        viewModel.SetStatus("正在播放：" + viewModel.VideoFileName, "قويۇلىۋاتىدۇ: " + viewModel.VideoFileName);
    }

    /// <summary>
    /// Called from Loaded only to check the device and from StartSelectedVideo to check and then
    /// start. If the device exists, a pending start runs at once; otherwise one install prompt runs
    /// at a time, and a start requested while it runs is picked up when it ends.
    /// </summary>
    private async Task EnsureCableCReadyAsync(bool startVideoWhenReady)
    {
        if (startVideoWhenReady)
        {
            _startVideoAfterCableRecovery = true;
        }

        if (AudioDeviceHelper.RenderDeviceExists("cablec"))
        {
            if (_startVideoAfterCableRecovery)
            {
                _startVideoAfterCableRecovery = false;
                StartSelectedVideo();
            }
            return;
        }

        if (Interlocked.CompareExchange(ref _cableCRecoveryActive, 1, 0) != 0)
        {
            return;
        }

        try
        {
            bool installed = await DriverInstaller.EnsureCableInstalledAsync(
                "C",
                "相机助手和视频录播",
                "كامېرا ياردەمچىسى ۋە ۋىدېئو قويۇش",
                ViewModel?.IsUyghur ?? false);
            bool startVideo = _startVideoAfterCableRecovery;
            _startVideoAfterCableRecovery = false;
            // Restarts only if video mode and a list still exist after the prompt; if the install
            // failed, a hint is shown instead.
            if (installed && startVideo && ViewModel is { IsVideoMode: true, HasVideo: true })
            {
                StartSelectedVideo();
            }
            else if (!installed)
            {
                ViewModel?.SetStatus(
                    "请安装或启用 CABLE-C 后使用音频",
                    "CABLE-C نى قاچىلاپ ياكى قوزغىتىپ ئاندىن ئاۋاز ئىشلىتىڭ");
            }
        }
        finally
        {
            Interlocked.Exchange(ref _cableCRecoveryActive, 0);
        }
    }

    /// <summary>
    /// Runs on the UI thread. With no next path, playback ends and the path is cleared; otherwise
    /// the next path is selected with auto-start suppressed and then started explicitly, so it
    /// starts once.
    /// </summary>
    private void VideoPreviewService_MediaEnded()
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            CameraAssistantViewModel? viewModel = ViewModel;
            if (viewModel?.IsVideoMode != true)
            {
                return;
            }

            string? nextVideoPath = viewModel.GetNextVideoPath();
            if (nextVideoPath is null)
            {
                _videoPreviewService.Stop(clearPath: true);
                _videoAudioRouter.Stop();
                viewModel.SetVideoPlaying(false);
                viewModel.SetStatus("播放完成", "قويۇش تاماملاندى");
                return;
            }

            _suppressVideoAutoStart = true;
            viewModel.SelectVideoPath(nextVideoPath);
            _suppressVideoAutoStart = false;
            StartSelectedVideo();
        });
    }

    /// <summary>
    /// Stops the audio and marks playback as stopped; the video service itself is not stopped here.
    /// </summary>
    private void VideoPreviewService_Failed(string message)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            _videoAudioRouter.Stop();
            ViewModel?.SetVideoPlaying(false);
            ViewModel?.SetStatus("视频播放失败：" + message, "ۋىدېئو قويۇش مەغلۇپ بولدى: " + message);
        });
    }

    /// <summary>
    /// Skipped while the user drags, so the timer does not pull the thumb away. The value is
    /// clamped to 0..Maximum.
    /// </summary>
    private void UpdateVideoProgress()
    {
        if (_isSeekingVideo || ViewModel?.IsVideoMode != true)
        {
            return;
        }

        TimeSpan duration = _videoPreviewService.Duration;
        TimeSpan position = _videoPreviewService.Position;
        if (duration <= TimeSpan.Zero)
        {
            return;
        }

        VideoProgressSlider.Maximum = Math.Max(1, duration.TotalSeconds);
        VideoProgressSlider.Value = Math.Min(VideoProgressSlider.Maximum, Math.Max(0, position.TotalSeconds));
        VideoTimeText.Text = FormatVideoTime(position) + " / " + FormatVideoTime(duration);
    }

    /// <summary>
    /// Example: 75 s gives "1:15"; 3725 s gives "1:02:05".
    /// </summary>
    private static string FormatVideoTime(TimeSpan time)
    {
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"m\:ss");
    }

    /// <summary>
    /// Pressing the slider pauses timer updates; the seek happens on release.
    /// </summary>
    private void VideoProgress_MouseDown(object sender, MouseButtonEventArgs e)
    {
        _isSeekingVideo = true;
        _videoProgressTimer.Stop();
    }

    /// <summary>
    /// Seeks video and audio to the same slider position, then resumes timer updates and refreshes
    /// at once.
    /// </summary>
    private void VideoProgress_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_videoPreviewService.Duration > TimeSpan.Zero)
        {
            TimeSpan position = TimeSpan.FromSeconds(VideoProgressSlider.Value);
            _videoPreviewService.Seek(position);
            _videoAudioRouter.Seek(position);
        }
        _isSeekingVideo = false;
        _videoProgressTimer.Start();
        UpdateVideoProgress();
    }

    /// <summary>
    /// During a drag the time text follows the thumb, before any seek happens.
    /// </summary>
    private void VideoProgress_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isSeekingVideo && _videoPreviewService.Duration > TimeSpan.Zero)
        {
            VideoTimeText.Text = FormatVideoTime(TimeSpan.FromSeconds(e.NewValue)) + " / " + FormatVideoTime(_videoPreviewService.Duration);
        }
    }

    /// <summary>
    /// Three cases: playing pauses video and audio; a loaded but paused source resumes both; with
    /// no source, playback starts from the beginning.
    /// </summary>
    private void VideoPlayPause_Click(object sender, RoutedEventArgs e)
    {
        CameraAssistantViewModel? viewModel = ViewModel;
        if (viewModel?.HasVideo != true)
        {
            return;
        }

        if (_videoPreviewService.IsPlaying)
        {
            _videoPreviewService.Pause();
            _videoAudioRouter.Pause();
            viewModel.SetVideoPlaying(false);
            viewModel.SetStatus("已暂停", "توختىتىلدى");
        }
        else if (_videoPreviewService.HasSource)
        {
            _videoPreviewService.Resume();
            _videoAudioRouter.Play();
            viewModel.SetVideoPlaying(true);
            viewModel.SetStatus("正在播放：" + viewModel.VideoFileName, "قويۇلىۋاتىدۇ: " + viewModel.VideoFileName);
        }
        else
        {
            StartSelectedVideo();
        }
    }

    private void VideoStop_Click(object sender, RoutedEventArgs e)
    {
        StopVideoPlayback();
        if (ViewModel is not null)
        {
            ViewModel.SetStatus("已停止", "توختىتىلدى");
        }
    }

    /// <summary>
    /// Stops playback before removal. Suppression keeps the selection change caused by the removal
    /// from auto-starting; if videos remain, the new selection is started explicitly.
    /// </summary>
    private void RemoveVideo_Click(object sender, RoutedEventArgs e)
    {
        CameraAssistantViewModel? viewModel = ViewModel;
        if (viewModel?.SelectedVideoItem is null)
        {
            return;
        }

        StopVideoPlayback();
        _suppressVideoAutoStart = true;
        bool removed = viewModel.RemoveSelectedVideo();
        _suppressVideoAutoStart = false;
        if (removed && viewModel.HasVideo)
        {
            StartSelectedVideo();
        }
    }

    private void VideoLoop_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            ViewModel.IsVideoLoopEnabled = !ViewModel.IsVideoLoopEnabled;
        }
    }

    /// <summary>
    /// Resets the same flags StartSelectedVideo resets, so ScheduleVideoPreview will not redraw the
    /// old frame after a stop.
    /// </summary>
    private void StopVideoPlayback()
    {
        ViewModel?.SetVideoPlaying(false);
        _videoProgressTimer.Stop();
        _videoPreviewService.Stop(clearPath: true);
        _videoAudioRouter.Stop();
        VideoPreviewImage.Source = null;
        Interlocked.Exchange(ref _videoFrameSeen, 0);
        Interlocked.Exchange(ref _hasVideoFrame, 0);
        Interlocked.Exchange(ref _lastVideoPreviewRequestTicks, 0);
    }

    private void StopPreviewPlayer(bool stopPhoneFrameCapture, bool stopVirtualCamera)
    {
        if (stopPhoneFrameCapture)
        {
            StopPhoneFrameCapture();
        }

        StopVideoPlayback();
        // Bumping the version makes an in-flight UpdateCameraPreviewAsync close the device it is
        // opening; the direct Stop closes the current one.
        Interlocked.Increment(ref _cameraPreviewChangeVersion);
        _cameraPreviewService.Stop();
        if (stopVirtualCamera)
        {
            _virtualCameraOutputService.Stop();
        }
        ExitPreviewFullscreen();
        _cameraRotation = CameraRotationMode.None;
    }

    /// <summary>
    /// The one place the camera preview image is assigned from frames.
    /// </summary>
    private void ApplyPreviewFrame(BitmapSource frame)
    {
        CameraPreviewImage.Source = frame;
    }

    private void TogglePreviewFullscreenButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isPreviewFullscreen)
        {
            ExitPreviewFullscreen();
        }
        else
        {
            EnterPreviewFullscreen();
        }
    }

    /// <summary>
    /// Escape leaves fullscreen. EnterPreviewFullscreen focuses this control so its key events
    /// reach this handler.
    /// </summary>
    private void CameraAssistantView_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && _isPreviewFullscreen)
        {
            ExitPreviewFullscreen();
            e.Handled = true;
        }
    }

    private void ResetPreviewButton_Click(object sender, RoutedEventArgs e)
    {
        SetCameraRotation(CameraRotationMode.None);
        ExitPreviewFullscreen();
    }

    /// <summary>
    /// Opens the button's context menu below it on a normal click.
    /// </summary>
    private void RotatePreviewButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu is not null)
        {
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            button.ContextMenu.IsOpen = true;
        }
    }

    private void RotateClockwiseMenuItem_Click(object sender, RoutedEventArgs e)
    {
        SetCameraRotation(CameraRotationMode.Rotate90Clockwise);
    }

    private void RotateCounterClockwiseMenuItem_Click(object sender, RoutedEventArgs e)
    {
        SetCameraRotation(CameraRotationMode.Rotate90CounterClockwise);
    }

    private void Rotate180MenuItem_Click(object sender, RoutedEventArgs e)
    {
        SetCameraRotation(CameraRotationMode.Rotate180);
    }

    /// <summary>
    /// Stores the rotation even with no camera, so the next start uses it; with a live camera, the
    /// stale image is cleared and the preview restarts rotated.
    /// </summary>
    private void SetCameraRotation(CameraRotationMode rotation)
    {
        _cameraRotation = rotation;
        if (ViewModel?.IsCameraMode != true || !ViewModel.IsCameraConnected)
        {
            return;
        }

        CameraPreviewImage.Source = null;
        UpdateCameraPreview();
    }

    /// <summary>
    /// Moves the preview Border from the inline host into the fullscreen host; it is removed first
    /// because a WPF element can have only one logical parent.
    /// </summary>
    private void EnterPreviewFullscreen()
    {
        if (_isPreviewFullscreen)
        {
            return;
        }

        _isPreviewFullscreen = true;
        Focus();

        if (PreviewFrameHost.Content is Border frame)
        {
            PreviewFrameHost.Content = null;
            PreviewFullscreenHost.Content = frame;
        }

        UpdatePreviewLayout();
    }

    /// <summary>
    /// Moves the Border back only if it is in the fullscreen host; otherwise only the flag and
    /// layout are updated.
    /// </summary>
    private void ExitPreviewFullscreen()
    {
        _isPreviewFullscreen = false;

        if (PreviewFullscreenHost.Content is Border fullscreenFrame)
        {
            PreviewFullscreenHost.Content = null;
            PreviewFrameHost.Content = fullscreenFrame;
        }

        UpdatePreviewLayout();
    }

    /// <summary>
    /// Does nothing until loaded, since the named parts are needed. Fullscreen hides the chrome and
    /// fits a 9:16 frame into the view minus 48 px. Example: 1048x748 gives 1000x700,
    /// 700*9/16=393.75 fits, so 393.75x700; 348x1048 gives 300x1000, 562.5 does not fit, so
    /// 300x533.3.
    /// </summary>
    private void UpdatePreviewLayout()
    {
        if (!IsLoaded)
        {
            return;
        }

        bool fullscreen = _isPreviewFullscreen;
        // Fullscreen is offered when some source has something to show: a connected camera, a
        // phone session or a video list.
        bool canFullscreen = ViewModel?.IsCameraConnected == true
            || (ViewModel?.IsPhoneMode == true && ViewModel.HasPhoneSession)
            || (ViewModel?.IsVideoMode == true && ViewModel.HasVideo);

        MainScrollViewer.Visibility = fullscreen ? Visibility.Collapsed : Visibility.Visible;
        PreviewFullscreenOverlay.Visibility = fullscreen ? Visibility.Visible : Visibility.Collapsed;
        HeaderChrome.Visibility = fullscreen ? Visibility.Collapsed : Visibility.Visible;
        ModeButtonsPanel.Visibility = fullscreen ? Visibility.Collapsed : Visibility.Visible;
        ControlsPanelBorder.Visibility = fullscreen ? Visibility.Collapsed : Visibility.Visible;

        MainContentStackPanel.MaxWidth = fullscreen ? double.PositiveInfinity : 820;
        MainContentStackPanel.SetCurrentValue(
            FrameworkElement.HorizontalAlignmentProperty,
            fullscreen ? HorizontalAlignment.Center : (ViewModel?.ContentAlignment ?? HorizontalAlignment.Left));
        MainScrollViewer.VerticalScrollBarVisibility = fullscreen ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
        ControlsColumnDefinition.Width = fullscreen ? new GridLength(0) : new GridLength(300);
        SeparatorColumnDefinition.Width = fullscreen ? new GridLength(0) : new GridLength(20);
        PreviewColumnDefinition.Width = fullscreen ? new GridLength(1, GridUnitType.Star) : new GridLength(288);
        // Without a view model, built-in labels are used for the button.
        CameraAssistantViewModel? contextViewModel = base.DataContext as CameraAssistantViewModel;
        ToggleFullscreenButton.Content = contextViewModel is not null
            ? (fullscreen ? contextViewModel.ExitFullscreenText : contextViewModel.FullscreenText)
            : (fullscreen ? "退出全屏" : "全屏");
        FullscreenExitOverlayButton.Visibility = fullscreen ? Visibility.Visible : Visibility.Collapsed;
        PreviewFullscreenButton.Visibility = (!fullscreen && canFullscreen) ? Visibility.Visible : Visibility.Collapsed;

        if (fullscreen)
        {
            double availableWidth = Math.Max(0, ActualWidth - 48);
            double availableHeight = Math.Max(0, ActualHeight - 48);
            if (availableWidth <= 0 || availableHeight <= 0)
            {
                return;
            }

            double fitHeightWidth = availableHeight * 9.0 / 16.0;
            double fitWidthHeight = availableWidth * 16.0 / 9.0;
            double targetHeight;
            double targetWidth;
            if (fitHeightWidth <= availableWidth)
            {
                targetWidth = fitHeightWidth;
                targetHeight = availableHeight;
            }
            else
            {
                targetWidth = availableWidth;
                targetHeight = fitWidthHeight;
            }

            if (targetHeight > availableHeight)
            {
                targetHeight = availableHeight;
                targetWidth = targetHeight * 9.0 / 16.0;
            }

            PreviewFrame.Width = targetWidth;
            PreviewFrame.Height = targetHeight;
            PreviewFrame.HorizontalAlignment = HorizontalAlignment.Center;
            PreviewFrame.VerticalAlignment = VerticalAlignment.Center;
            PreviewFrame.Margin = new Thickness(0);
            PreviewFrame.CornerRadius = new CornerRadius(18);
            return;
        }

        // Inline layout uses a fixed 288x512 frame, the same 9:16 shape as fullscreen.
        PreviewFrameHost.Width = 288;
        PreviewFrameHost.Height = 512;
        PreviewFrame.Width = 288;
        PreviewFrame.Height = 512;
        PreviewFrame.HorizontalAlignment = HorizontalAlignment.Left;
        PreviewFrame.VerticalAlignment = VerticalAlignment.Top;
        PreviewFrame.Margin = new Thickness(0);
        PreviewFrame.CornerRadius = new CornerRadius(18);
    }
}
