/*
 * Runs the processing commands: a batch loop over BatchFiles and a single-file run. Both pass an
 * authorization gate (EnsureToolsAsync) and a tool-path lookup, then set up a shared
 * cancellationSource that their finally blocks dispose and null along with ffmpegProcess. Each
 * file's output path goes through BuildOutputFilePath, and the path returned by
 * SettleAndProcessAsync then replaces it. VerifyOutputAsync probes a finished file, parses the
 * JSON result, adds loudness and segment measurements, and checks every value against fixed
 * ranges. Neither command starts while IsProcessing or IsBatchProcessing is set.
 */
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Text.Json;
using App.Audio;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BrariNia.ViewModels;

public partial class VideoProcessViewModel : ObservableObject
{
    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task BatchProcessAsync()
    {
        // The busy or empty case returns without setting any error text, unlike the single-file
        // command.
        if (IsProcessing || IsBatchProcessing || BatchFiles.Count == 0) return;

        if (!await EnsureToolsAsync())
        {
            BatchStatusText = ErrorText;
            return;
        }

        string? ffmpegPath = FindToolPath();
        if (ffmpegPath == null)
        {
            BatchStatusText = Localize("未找到视频处理组件，请确认 VP.exe 与主程序在同一目录", "Video processing component (VP.exe) not found. Please verify VP.exe is in the same folder as the app.");
            return;
        }

        // All batch counters are reset before the try block, so the finally block always clears
        // IsBatchProcessing, even if a later step throws.
        IsBatchProcessing = true;
        stopRequested = false;
        cancellationSource = new CancellationTokenSource();
        BatchSuccess = 0;
        BatchFailed = 0;
        BatchProgress = 0;
        BatchProgressText = "";
        BatchEta = "";
        batchStartedAt = DateTime.Now;

        try
        {
            // 重置所有项状态为 Pending
            foreach (var item in BatchFiles)
            {
                // Items already marked Success keep their status, so running the batch again skips
                // them. Failed and cancelled items go back to Pending.
                if (item.Status != BatchStatus.Success)
                {
                    item.Status = BatchStatus.Pending;
                    item.StatusText = Localize("等待处理", "Waiting...");
                }
            }

            int processed = 0;
            foreach (var item in BatchFiles)
            {
                // The stop flag is checked before each item. Only the current item is relabelled
                // as cancelled, and later items keep the Pending state from the reset loop.
                if (stopRequested) { item.Status = BatchStatus.Pending; item.StatusText = Localize("已取消", "Cancelled"); break; }
                // Skipped successes still count toward processed so progress stays aligned with
                // the list. For example, with 5 files and 2 already done, the first new item
                // starts at processed = 2.
                if (item.Status == BatchStatus.Success) { processed++; continue; }

                // 处理前重新验证授权
                if (!await EnsureToolsAsync())
                {
                    // If authorization fails in the middle of a batch, the whole run stops, and
                    // the item shows the error text that EnsureToolsAsync set.
                    stopRequested = true;
                    item.Status = BatchStatus.Pending;
                    item.StatusText = ErrorText;
                    break;
                }

                item.Status = BatchStatus.Processing;
                item.StatusText = Localize("正在处理...", "Processing...");
                SelectedFile = item;
                // batchIndex is the number of items finished before this one, including skipped
                // successes.
                batchIndex = processed;
                UpdateBatchStatusText(); UpdateBatchProgress(processed);

                try
                {
                    item.OutputPath = BuildOutputFilePath(item.OutputPath);

                    // The path returned by processing overwrites the planned path, so the item
                    // records where the output actually ended up.
                    item.OutputPath = await SettleAndProcessAsync(ffmpegPath, item.FilePath, item.OutputPath);

                    item.Status = BatchStatus.Success;
                    item.StatusText = Localize("完成", "Done");
                    BatchSuccess++;
                }
                catch (Exception ex)
                {
                    // Once a stop has been requested, an exception is shown as a cancellation and
                    // is not counted in BatchFailed.
                    if (stopRequested)
                    {
                        item.Status = BatchStatus.Pending;
                        item.StatusText = Localize("已取消", "Cancelled");
                    }
                    else
                    {
                        item.Status = BatchStatus.Failed;
                        item.StatusText = ex is ValidationException ? ex.Message : Localize("失败", "Failed");
                        BatchFailed++;
                        // A ValidationException shows its own message and aborts the batch. Other
                        // exceptions mark only this item as failed, and the loop continues. The
                        // break skips processed++, so the failing item is not counted.
                        if (ex is ValidationException)
                        {
                            stopRequested = true;
                            break;
                        }
                    }
                }

                processed++;
                UpdateBatchProgress(processed);
                UpdateBatchStatusText();
            }

            // A stopped run reports the share of items it got through. For example, 2 processed of
            // 5 gives 40. A finished run reports 100, and a BatchTotal of 0 gives 0 instead of
            // dividing by zero.
            BatchProgress = stopRequested ? (BatchTotal > 0 ? (double)processed / BatchTotal * 100 : 0) : 100;
            BatchProgressText = stopRequested ? Localize("已停止", "Stopped")
                : Localize("批处理完成", "Batch complete");
            BatchEta = "";
        }
        catch (Exception)
        {
            // Catches failures outside the per-item handler, such as an exception thrown by a
            // status update.
            HasError = true; ErrorText = Localize("处理时出错", "An error occurred");
            BatchProgressText = Localize("已停止", "Stopped");
        }
        finally
        {
            // The null-conditional dispose covers exits where cancellationSource was never
            // replaced.
            IsBatchProcessing = false; ffmpegProcess = null;
            cancellationSource?.Dispose(); cancellationSource = null;
            UpdateBatchStatusText();
        }
    }

    // ==================== 单文件处理 ====================

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartProcessingAsync()
    {
        if (!HasInput || !HasOutput || IsProcessing || IsBatchProcessing)
        {
            // The message names the first unmet precondition, checked in this order: input, then
            // output, then a running task.
            var gate = !HasInput ? Localize("请先选择输入文件", "Please select input file(s) first")
                     : !HasOutput ? Localize("请选择输出目录", "Please select output folder first")
                     : Localize("已有任务在处理中", "A task is already running");
            HasError = true; ErrorText = isRightToLeft ? $"前置：{gate}" : $"Pre-check: {gate}";
            return;
        }

        // 授权+同步门禁（每次处理前）
        if (!CanAccess)
        {
            // CanAccess is checked locally before the remote session check. The message
            // distinguishes "no signed-in user" from any other refusal.
            HasError = true;
            ErrorText = User == null ? Localize("未登录 — 请先登录授权码", "Not signed in — please sign in with your activation code first") : Localize("授权不可用", "Authorization unavailable");
            ShowErrorAlert();
            return;
        }
        if (!await EnsureToolsAsync()) return;

        string? ffmpegPath = FindToolPath();
        if (ffmpegPath == null)
        {
            HasError = true;
            ErrorText = Localize("视频处理组件不可用", "Video processing component (VP.exe) not found. Please verify VP.exe is in the same folder as the app.");
            return;
        }

        OutputPath = BuildOutputFilePath(OutputPath);
        // HasOutput is recomputed because the built path may come back blank.
        HasOutput = !string.IsNullOrWhiteSpace(OutputPath);
        cancellationSource = new CancellationTokenSource();
        IsProcessing = true; IsComplete = false; HasError = false;
        ErrorText = ""; Progress = 0; ProgressText = ""
        ; StatusText = Localize("处理中…", "Processing...")
        ; Logs.Clear();
        AppendLog(Localize("已通过授权与服务器同步校验", "Authorization and server sync verified"));
        AppendLog(Localize("开始处理", "Starting processing"));

        try
        {
            OutputPath = await SettleAndProcessAsync(ffmpegPath, InputPath, OutputPath);

            IsComplete = true;
            StatusText = Localize("处理完成", "Processing complete");
            AppendLog(Localize("处理完成", "Processing complete"))
            ;
        }
        catch (Exception ex)
        {
            HasError = true;
            // Only ValidationException messages reach the user. Any other exception shows a
            // generic failure text.
            ErrorText = ex is ValidationException ? ex.Message : Localize("处理失败", "Processing failed");
            StatusText = Localize("处理失败", "Processing failed");
            AppendLog(Localize("处理失败", "Processing failed"));
        }
        finally
        {
            // cancellationSource is disposed here without a null check; it was assigned before the
            // try block.
            IsProcessing = false; ffmpegProcess = null; cancellationSource.Dispose(); cancellationSource = null;
        }
    }

    /// <summary>
    /// 首页门禁：授权会话 → 访问许可。返回 false 已设错误状态。
    /// </summary>
    private async Task<bool> EnsureToolsAsync()
    {
        // Returns false after setting HasError, ErrorText and showing an alert. True means both
        // the active session and CanAccess passed.
        var (ok, message, code) = await authService.RequireActiveSessionAsync("请先在「视频处理」页面登录授权码");
        if (!ok)
        {
            HasError = true;
            ErrorText = message;
            ShowErrorAlert();
            // Revoked or invalid sessions also log the user out. Other failure codes keep the
            // session.
            if (code == "session_revoked" || code == "session_invalid")
            {
                authService.Logout();
            }
            return false;
        }
        if (CanAccess)
        {
            return true;
        }
        HasError = true;
        // The session is valid but access is denied, so GateReason becomes the visible error.
        ErrorText = GateReason;
        ShowErrorAlert();
        return false;
    }

    // V2 核验目标（交给测量工具的参数与期望的音频格式）
    private const string ClockBudgetMs = "30000", LoudnessTargetLufs = "-6.9", PeakTargetDbTp = "-0.35",
        BatchAlacCodec = "alac", BatchPcmInitialMode = "pcm", BatchMonoLayout = "mono", BatchStereoLayout = "stereo";

    private async Task<V2OutputVerification> VerifyOutputAsync(
        string ffmpegPath,
        string outputPath)
    {
        // Looks for ffprobe.exe next to the processing tool, and falls back to the bare name
        // "ffprobe" when that file is missing.
        string probePath = Path.Combine(Path.GetDirectoryName(ffmpegPath) ?? "", "ffprobe.exe");
        if (!File.Exists(probePath))
        {
            probePath = "ffprobe";
        }

        ProcessCaptureResult measurement = await RunCaptureAsync(probePath, [
            "--preview-only", "--json", "--clock", ClockBudgetMs,
            "--target", LoudnessTargetLufs,
            "--tp", PeakTargetDbTp,
            outputPath
        ]);
        if (measurement.ExitCode != 0)
            throw new InvalidOperationException(Localize("视频核验探测失败", "Video verification probe failed"));

        using JsonDocument document = JsonDocument.Parse(measurement.Stdout);
        // The JSON must contain a non-empty "items" array. Only its first entry is read.
        if (!document.RootElement.TryGetProperty("items", out JsonElement items) ||
            items.GetArrayLength() == 0)
            throw new InvalidOperationException(Localize("视频响度核验缺少测量结果", "Video loudness verification is missing a measurement result"));

        JsonElement file = items[0];
        string codec = GetJsonString(file, "audio_codec");
        string initialMode = GetJsonString(file, "initial_mode");
        int sampleRate = GetJsonInt(file, "sample_rate");
        int channels = GetJsonInt(file, "channels");
        string channelLayout = GetJsonString(file, "channel_layout");
        long durationMs = GetJsonLong(file, "duration_ms");
        (double? measuredLufs, double? measuredLra, double? measuredTp) =
            await MeasureLoudnessAsync(ffmpegPath, outputPath);
        Dictionary<int, double> segmentDeviations = await AnalyzeSegmentsAsync(ffmpegPath, outputPath);

        // Every condition must hold: ALAC codec, pcm initial mode, 88200 Hz, 2 channels, a mono or
        // stereo layout, 300–340 s of duration, loudness and peak in range, and segment offsets 3,
        // 4, 5 and 6 each with a deviation from -0.5 to 1. A null measurement fails its pattern,
        // so a missing value fails the check. For example, -6.9 LUFS passes and -7.3 fails.
        bool verified = string.Equals(codec, BatchAlacCodec, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(initialMode, BatchPcmInitialMode, StringComparison.OrdinalIgnoreCase) &&
            sampleRate == 88200 &&
            channels == 2 &&
            (string.Equals(channelLayout, BatchMonoLayout, StringComparison.OrdinalIgnoreCase) ||
             string.Equals(channelLayout, BatchStereoLayout, StringComparison.OrdinalIgnoreCase)) &&
            durationMs >= 300_000 && durationMs <= 340_000 &&
            measuredLufs is >= -7.2 and <= -6.6 &&
            measuredLra is >= 1.5 and <= 2.1 &&
            measuredTp is >= -0.7 and <= 0 &&
            Enumerable.Range(3, 4).All(offset =>
                segmentDeviations.TryGetValue(offset, out double deviation) &&
                deviation is >= -0.5 and <= 1);

        string status = verified ? "已验证" : "失败";
        // Invariant culture keeps a dot as the decimal separator in any locale. A missing
        // measurement is shown as N/A.
        string displayedLufs = measuredLufs?.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) ?? "N/A";
        string displayedLra = measuredLra?.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) ?? "N/A";
        string displayedTp = measuredTp?.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) ?? "N/A";
        // Integer division truncates the duration, so 325900 ms shows as 325 seconds. A rate of
        // 88200 shows as 88.2 kHz.
        string chinese = $"实测核验 {status}：{durationMs / 1000} 秒，" +
            $"{sampleRate / 1000.0:0.0} kHz, " +
            $"{channelLayout}，目标 {displayedLufs} LUFS / {displayedLra} LRA / {displayedTp}";
        string english = $"Measured verification {(verified ? "passed" : "failed")}: {durationMs / 1000} seconds, " +
            $"{sampleRate / 1000.0:0.0} kHz, " +
            $"{channelLayout}, target {displayedLufs} LUFS / {displayedLra} LRA / {displayedTp}";
        return new V2OutputVerification(verified, chinese, english);
    }
}

/// <summary>
/// Carries the pass flag and two summaries. VerifyOutputAsync passes its English text as SummaryUg.
/// </summary>
public record V2OutputVerification(bool Passed, string SummaryZh, string SummaryUg);
