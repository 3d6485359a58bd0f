/*
 * Gives checked access to native DSP routines: a downmix, a two-output pipeline and an
 * eight-channel combiner. Every public member first calls Initialize. Initialize confirms that the
 * library file exists, compares ten native constants with the values kept here, and runs
 * RunSelfCheck under a lock before marking the class ready. Each routine then checks span lengths,
 * skips the native call when there is nothing to process, and pins the spans only for that call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Localization;

namespace App.Audio
{
	/// <summary>
	/// 原生 DSP（<c>draderex_core.dll</c>）。
	/// 参数镜像原生侧（<c>draderex_const</c>），并于首次 DSP 调用时核对 —— 不一致拒绝加载。
	/// </summary>
	internal static partial class Pipeline
	{
		/// <summary>与原生侧核对过的直流偏移参数。</summary>
		public static double DcOffset
		{
			get
			{
				// The returned 0.095 matches expected[2], which Initialize has confirmed the
				// native side reports.
				Pipeline.Initialize();
				return 0.095;
			}
		}

		public static void Initialize()
		{
			// The flag is read again inside the lock, so concurrent first callers run the checks
			// only once.
			if (!Pipeline.initialized)
			{
				lock (Pipeline.SyncRoot)
				{
					if (!Pipeline.initialized)
					{
						string libraryPath = Path.Combine(AppContext.BaseDirectory, StringTable.NativeCoreLibraryFileName());
						if (!File.Exists(libraryPath))
						{
							throw new FileNotFoundException(StringTable.NativeCoreLibraryMissing(), libraryPath);
						}
						double[] expected = new double[]
						{
							44100.0, 1024.0, 0.095, 8.0, 0.05, 0.45, 0.98, 0.85, 0.0, 2.0
						};
						int index = 0;
						while (index < expected.Length)
						{
							double value = Pipeline.NativeCore.draderex_const(index);
							// Each constant must be finite and within 1e-9 of its expected value,
							// and the thrown message carries the failing index. Because
							// initialized stays false on failure, the whole check repeats on the
							// next call.
							if (!double.IsFinite(value) || Math.Abs(value - expected[index]) > 1E-09)
							{
								throw new InvalidDataException(string.Format("{0}{1}", StringTable.PipelineParameterCheckFailedPrefix(), index));
							}
							index++;
						}
						Pipeline.RunSelfCheck();
						Pipeline.initialized = true;
					}
				}
			}
		}

		public unsafe static void Downmix(ReadOnlySpan<float> stereo, Span<float> mono)
		{
			Pipeline.Initialize();
			// Each mono frame needs two floats, so 512 mono samples require at least 1024 stereo
			// floats; any extra input is ignored.
			if (stereo.Length < mono.Length * 2)
			{
				throw new ArgumentException(StringTable.PipelineStereoInputTooShort(), StringTable.PipelineStereoParamName());
			}
			if (!mono.IsEmpty)
			{
				fixed (float* stereoPtr = &stereo.GetPinnableReference())
				{
					fixed (float* monoPtr = &mono.GetPinnableReference())
					{
						Pipeline.NativeCore.draderex_downmix(stereoPtr, mono.Length, 2, monoPtr);
					}
				}
			}
		}

		public unsafe static void RunPipeline(ReadOnlySpan<float> input, Span<float> outputA, Span<float> outputB)
		{
			Pipeline.Initialize();
			if (outputA.Length < input.Length || outputB.Length < input.Length)
			{
				throw new ArgumentException(StringTable.PipelineOutputBufferTooShort());
			}
			if (!input.IsEmpty)
			{
				fixed (float* inputPtr = &input.GetPinnableReference())
				{
					fixed (float* outputAPtr = &outputA.GetPinnableReference())
					{
						fixed (float* outputBPtr = &outputB.GetPinnableReference())
						{
							// input.Length is passed as the capacity of both outputs, which the
							// check above guarantees, along with the same 0.095 that DcOffset
							// returns. A nonzero result becomes an exception that carries the
							// code.
							int result = Pipeline.NativeCore.draderex_pipeline_go(inputPtr, input.Length, outputAPtr, outputBPtr, input.Length, 0.095);
							if (result != 0)
							{
								throw new InvalidOperationException(string.Format("{0}{1}{2}", StringTable.PipelineFailedCodePrefix(), result, StringTable.NativeErrorCodeSuffix()));
							}
						}
					}
				}
			}
		}

		public unsafe static void ProcessEightChannel(ReadOnlySpan<float> front, ReadOnlySpan<float> rear, ReadOnlySpan<float> liveLeft, ReadOnlySpan<float> liveRight, Span<float> output)
		{
			Pipeline.Initialize();
			// front sets the frame count, and the other inputs may be longer but not shorter.
			// Output needs eight floats per frame, so 256 frames need 2048.
			int length = front.Length;
			if (rear.Length < length || liveLeft.Length < length || liveRight.Length < length)
			{
				throw new ArgumentException(StringTable.PipelineQuadInputLengthMismatch());
			}
			if (output.Length < length * 8)
			{
				throw new ArgumentException(StringTable.PipelineEightChannelOutputTooSmall(), StringTable.PipelineOutputParamName());
			}
			// With zero frames nothing is pinned or written.
			if (length != 0)
			{
				fixed (float* frontPtr = &front.GetPinnableReference())
				{
					fixed (float* rearPtr = &rear.GetPinnableReference())
					{
						fixed (float* liveLeftPtr = &liveLeft.GetPinnableReference())
						{
							fixed (float* liveRightPtr = &liveRight.GetPinnableReference())
							{
								fixed (float* outputPtr = &output.GetPinnableReference())
								{
									Pipeline.NativeCore.draderex_bt8(frontPtr, rearPtr, liveLeftPtr, liveRightPtr, outputPtr, length);
								}
							}
						}
					}
				}
			}
		}

		private static readonly object SyncRoot = new object();

		private static bool initialized;

		private static class NativeCore
		{
			[DllImport("draderex_core.dll", EntryPoint = "draderex_const", CallingConvention = CallingConvention.Cdecl)]
			internal static extern double draderex_const(int index);

			[DllImport("draderex_core.dll", EntryPoint = "draderex_downmix", CallingConvention = CallingConvention.Cdecl)]
			internal unsafe static extern void draderex_downmix(float* interleaved, int frames, int channels, float* mono);

			[DllImport("draderex_core.dll", EntryPoint = "draderex_pipeline_go", CallingConvention = CallingConvention.Cdecl)]
			internal unsafe static extern int draderex_pipeline_go(float* input, int length, float* outputA, float* outputB, int outputCapacity, double dcOffset);

			[DllImport("draderex_core.dll", EntryPoint = "draderex_bt8", CallingConvention = CallingConvention.Cdecl)]
			internal unsafe static extern void draderex_bt8(float* front, float* rear, float* liveLeft, float* liveRight, float* out8, int frames);
		}
	}
}
