/*
 * Plays an IWaveProvider through a shared-mode WasapiOut on a render device found by name, and
 * rebuilds that output when playback stops unexpectedly. Start, Pause and Stop record what the
 * caller wants in playRequested and paused. OnPlaybackStopped and TryRecover hand the current
 * output to BeginRecovery, which starts RecoverAsync on the thread pool. Shared fields are guarded
 * by syncRoot, and output teardown runs outside the lock. A generation counter, raised by Start,
 * Stop and each recovery, lets a running recovery see that it has been superseded and stop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Localization;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace App.Audio
{
	/// <summary>
	/// Shared-mode WASAPI player: a dedicated render output with automatic recovery on device loss.
	/// A WasapiOut can be left with a dead COM audio client once its endpoint goes away;
	/// the client then stops delivering callbacks without raising exceptions.
	/// We treat PlaybackStopped(null), stalls reported by the caller, and other render errors as recoverable:
	/// dispose the wedged client, wait with a growing delay, recreate it against the named render device,
	/// and continue playback.
	/// </summary>
	internal sealed class ResilientPlayer : IDisposable
	{
		private readonly string deviceName;

		private readonly IWaveProvider source;

		private readonly int latencyMs;

		private readonly int retryDelayMs;

		private readonly object syncRoot = new object();

		private readonly Func<bool>? isEndOfStream;

		private WasapiOut? output;

		private MMDevice? device;

		/// <summary>
		/// Non-null while a recovery is pending; BeginRecovery refuses to start another while it is
		/// set.
		/// </summary>
		private CancellationTokenSource? recoveryCts;

		private bool playRequested;

		private bool paused;

		private bool disposed;

		/// <summary>
		/// Each recovery captures this value, and any later change makes that recovery end before
		/// it creates an output.
		/// </summary>
		private int generation;

		public event Action<string>? LogOutput;

		public event Action? Recovering;

		public event Action<Exception>? RecoveryFailed;

		public event Action? Recovered;

		public PlaybackState PlaybackState
		{
			get
			{
				PlaybackState result;
				lock (this.syncRoot)
				{
					result = this.output?.PlaybackState ?? PlaybackState.Stopped;
				}
				return result;
			}
		}

		public ResilientPlayer(string deviceName, IWaveProvider source, int latencyMs, int retryDelayMs = 500, Func<bool>? isEndOfStream = null)
		{
			this.deviceName = deviceName;
			this.source = source;
			// Latency is at least 10 ms, and the base retry delay is held between 50 and 2000 ms.
			this.latencyMs = Math.Max(10, latencyMs);
			this.retryDelayMs = Math.Clamp(retryDelayMs, 50, 2000);
			this.isEndOfStream = isEndOfStream;
		}

		public bool TryGetPeakLevel(out float peak)
		{
			peak = 0f;
			MMDevice? mmDevice;
			// The device is copied under the lock and the meter is read outside it. Any failure
			// while reading returns false with peak left at 0.
			lock (this.syncRoot)
			{
				mmDevice = this.device;
			}
			if (mmDevice == null)
			{
				return false;
			}
			try
			{
				peak = Math.Clamp(mmDevice!.AudioMeterInformation.MasterPeakValue, 0f, 1f);
				return true;
			}
			catch
			{
				return false;
			}
		}

		public void Start()
		{
			lock (this.syncRoot)
			{
				this.ThrowIfDisposed();
				this.playRequested = true;
				this.paused = false;
				// Raising the generation and cancelling the token abandons any pending recovery;
				// an existing output is reused if there is one.
				this.generation++;
				this.recoveryCts?.Cancel();
				this.recoveryCts?.Dispose();
				this.recoveryCts = null;
				if (this.output == null)
				{
					this.CreateOutput();
				}
				this.output!.Play();
			}
		}

		public void Pause()
		{
			lock (this.syncRoot)
			{
				// playRequested stays true, so a recovery during a pause rebuilds the output
				// without calling Play.
				this.playRequested = true;
				this.paused = true;
				try
				{
					this.output?.Pause();
				}
				catch
				{
				}
			}
		}

		public void Stop()
		{
			WasapiOut? wasapiOut;
			MMDevice? mmDevice;
			lock (this.syncRoot)
			{
				this.playRequested = false;
				this.paused = false;
				this.generation++;
				this.recoveryCts?.Cancel();
				this.recoveryCts?.Dispose();
				this.recoveryCts = null;
				wasapiOut = this.output;
				mmDevice = this.device;
				this.output = null;
				this.device = null;
			}
			// The output is released outside the lock. Its handler stays attached, but a later
			// PlaybackStopped from it cannot start a recovery, because output no longer matches it
			// and playRequested is false.
			ResilientPlayer.ReleaseOutput(wasapiOut, mmDevice);
		}

		/// <summary>
		/// Called with syncRoot held, from Start and RecoverAsync. On any failure the fields are
		/// cleared, the partial output and the device are disposed, and the exception is rethrown.
		/// </summary>
		private void CreateOutput()
		{
			MMDevice mmDevice = AudioDeviceHelper.FindRenderDeviceByName(this.deviceName) ?? throw new InvalidOperationException(StringTable.OutputDeviceNotFoundPrefix() + this.deviceName.ToUpperInvariant() + StringTable.OutputDeviceNotFoundSuffix());
			WasapiOut? wasapiOut = null;
			try
			{
				wasapiOut = new WasapiOut(mmDevice, AudioClientShareMode.Shared, true, this.latencyMs);
				wasapiOut.Init(this.source);
				wasapiOut.PlaybackStopped += this.OnPlaybackStopped;
				this.device = mmDevice;
				this.output = wasapiOut;
				WaveFormat waveFormat = this.source.WaveFormat;
				WaveFormat mixFormat = mmDevice.AudioClient.MixFormat;
				Action<string>? action = this.LogOutput;
				if (action != null)
				{
					action(string.Format("{0}{1}{2}{3}{4}{5}", new object[]
					{
						StringTable.OutputCreatedLogPrefix(),
						mmDevice.FriendlyName,
						StringTable.OutputCreatedLogSourceFormat(),
						ResilientPlayer.Describe(waveFormat),
						StringTable.OutputCreatedLogMixFormat(),
						ResilientPlayer.Describe(mixFormat)
					}));
				}
			}
			catch
			{
				this.output = null;
				this.device = null;
				if (wasapiOut != null)
				{
					wasapiOut!.PlaybackStopped -= this.OnPlaybackStopped;
				}
				try
				{
					if (wasapiOut != null)
					{
						wasapiOut.Dispose();
					}
				}
				catch
				{
				}
				mmDevice.Dispose();
				throw;
			}
		}

		private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
		{
			WasapiOut? wasapiOut = sender as WasapiOut;
			if (wasapiOut != null)
			{
				if (e.Exception == null)
				{
					// A clean stop at the reported end of stream is logged and not treated as
					// device loss.
					if (this.isEndOfStream != null && this.isEndOfStream())
					{
						this.LogOutput?.Invoke(StringTable.OutputEndOfStream());
						return;
					}
				}
				// Errors that IsFatalError recognises raise RecoveryFailed directly. Everything
				// else, including a clean stop when isEndOfStream is absent or false, goes to
				// BeginRecovery.
				if (ResilientPlayer.IsFatalError(e.Exception))
				{
					this.LogOutput?.Invoke(StringTable.OutputFatalError());
					this.RecoveryFailed?.Invoke(e.Exception!);
				}
				else
				{
					string reason = (e.Exception == null) ? StringTable.OutputStoppedUnexpectedly() : (StringTable.OutputErrorReasonPrefix() + e.Exception.GetBaseException().GetType().Name);
					this.BeginRecovery(wasapiOut!, reason);
				}
			}
		}

		public bool TryRecover(string reason = "playback callback stalled")
		{
			WasapiOut? wasapiOut;
			lock (this.syncRoot)
			{
				wasapiOut = this.output;
			}
			return wasapiOut != null && this.BeginRecovery(wasapiOut, reason);
		}

		private bool BeginRecovery(WasapiOut stale, string reason)
		{
			int recoveryGeneration;
			CancellationToken token;
			lock (this.syncRoot)
			{
				// Declines after disposal or Stop, while a recovery is pending, or when stale has
				// already been replaced. As a result, repeated stop events for one output start at
				// most one recovery.
				if (this.disposed || !this.playRequested || this.recoveryCts != null || this.output != stale)
				{
					return false;
				}
				recoveryGeneration = ++this.generation;
				this.recoveryCts?.Cancel();
				this.recoveryCts?.Dispose();
				this.recoveryCts = new CancellationTokenSource();
				token = this.recoveryCts.Token;
			}
			this.LogOutput?.Invoke(StringTable.OutputRecoveringReasonPrefix() + reason);
			this.Recovering?.Invoke();
			// The events run on the calling thread before the task is queued. If the token is
			// cancelled before the task starts, Task.Run does not run it.
			Task.Run(() => this.RecoverAsync(stale, recoveryGeneration, token), token);
			return true;
		}

		private async Task RecoverAsync(WasapiOut stale, int expectedGeneration, CancellationToken token)
		{
			MMDevice? staleDevice = null;
			lock (this.syncRoot)
			{
				// The stale output is detached only if it is still current, so an output created
				// meanwhile is left in place.
				if (this.output == stale)
				{
					staleDevice = this.device;
					this.output = null;
					this.device = null;
				}
			}
			stale.PlaybackStopped -= this.OnPlaybackStopped;
			ResilientPlayer.ReleaseOutput(stale, staleDevice);
			Exception? lastError = null;
			for (int attempt = 1; attempt <= 12; attempt++)
			{
				try
				{
					// Delays grow linearly and cap at 2000 ms. With a 500 ms base they are 500,
					// 1000 and 1500, then 2000 for the remaining nine attempts, about 21 s in
					// total.
					await Task.Delay(TimeSpan.FromMilliseconds((double)Math.Min(this.retryDelayMs * attempt, 2000)), token);
					lock (this.syncRoot)
					{
						// Stop, Start or a newer recovery changes the generation, and this attempt
						// then ends without creating an output.
						if (this.disposed || !this.playRequested || expectedGeneration != this.generation)
						{
							return;
						}
						this.CreateOutput();
						if (!this.paused)
						{
							this.output!.Play();
						}
						this.recoveryCts?.Dispose();
						this.recoveryCts = null;
					}
					this.LogOutput?.Invoke(string.Format("{0}{1}", StringTable.OutputRecoveredAttemptPrefix(), attempt));
					this.Recovered?.Invoke();
					return;
				}
				catch (OperationCanceledException)
				{
					return;
				}
				catch (Exception ex)
				{
					lastError = ex;
					WasapiOut? failedOutput = null;
					MMDevice? failedDevice = null;
					lock (this.syncRoot)
					{
						// If Play threw after CreateOutput succeeded, the new output is still set.
						// It is detached and released here, but only while this recovery still
						// owns the generation.
						if (expectedGeneration == this.generation && !this.disposed && this.playRequested)
						{
							failedOutput = this.output;
							failedDevice = this.device;
							this.output = null;
							this.device = null;
						}
					}
					if (failedOutput != null)
					{
						failedOutput.PlaybackStopped -= this.OnPlaybackStopped;
						ResilientPlayer.ReleaseOutput(failedOutput, failedDevice);
					}
					this.LogOutput?.Invoke(string.Format("{0}{1}{2}{3}{4}", new object[]
					{
						StringTable.OutputRecoveryAttemptFailedPrefix(),
						attempt,
						StringTable.OutputRecoveryAttemptFailedMiddle(),
						ex.GetBaseException().Message,
						StringTable.DoubleQuote()
					}));
				}
			}
			lock (this.syncRoot)
			{
				// After twelve failures the pending marker is cleared only if no Start, Stop or
				// newer recovery has run, and RecoveryFailed then reports the last error.
				if (expectedGeneration == this.generation)
				{
					this.recoveryCts?.Dispose();
					this.recoveryCts = null;
				}
			}
			if (lastError != null)
			{
				this.RecoveryFailed?.Invoke(lastError);
			}
		}

		private static void ReleaseOutput(WasapiOut? wasapiOut, MMDevice? mmDevice)
		{
			// Each step has its own try, so a failing Stop or Dispose does not skip disposing the
			// device; null arguments are skipped.
			try
			{
				if (wasapiOut != null)
				{
					wasapiOut.Stop();
				}
			}
			catch
			{
			}
			try
			{
				if (wasapiOut != null)
				{
					wasapiOut.Dispose();
				}
			}
			catch
			{
			}
			try
			{
				if (mmDevice != null)
				{
					mmDevice.Dispose();
				}
			}
			catch
			{
			}
		}

		private static bool IsFatalError(Exception? exception)
		{
			bool result;
			if (exception == null)
			{
				result = false;
			}
			else
			{
				string message = exception!.GetBaseException().Message;
				// Compares the base exception's message, ignoring case, against three strings from
				// StringTable; a null exception is never fatal.
				result = (message.Contains(StringTable.FatalHresultUnsupportedFormat(), StringComparison.OrdinalIgnoreCase) || message.Contains(StringTable.FatalHresultServiceNotRunning(), StringComparison.OrdinalIgnoreCase) || message.Contains(StringTable.FatalHresultAccessDenied(), StringComparison.OrdinalIgnoreCase));
			}
			return result;
		}

		private static string Describe(WaveFormat format)
		{
			return string.Format("{0}{1}{2}{3}{4}{5}{6}", new object[]
			{
				format.SampleRate,
				StringTable.AudioFormatHzSuffix(),
				format.BitsPerSample,
				StringTable.AudioFormatBitsSuffix(),
				format.Channels,
				StringTable.AudioFormatChannelsSuffix(),
				format.Encoding
			});
		}

		private void ThrowIfDisposed()
		{
			ObjectDisposedException.ThrowIf(this.disposed, this);
		}

		public void Dispose()
		{
			lock (this.syncRoot)
			{
				// Only the first call marks the player disposed and runs Stop; later calls return
				// at once.
				if (this.disposed)
				{
					return;
				}
				this.disposed = true;
			}
			this.Stop();
		}
	}
}
