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
				Pipeline.Initialize();
				return 0.095;
			}
		}

		public static void Initialize()
		{
			bool flag = Pipeline.initialized;
			if (!flag)
			{
				object obj = Pipeline.SyncRoot;
				lock (obj)
				{
					bool flag2 = Pipeline.initialized;
					if (!flag2)
					{
						string text = Path.Combine(AppContext.BaseDirectory, StringTable.aCd());
						bool flag3 = !File.Exists(text);
						if (flag3)
						{
							throw new FileNotFoundException(StringTable.aCE(), text);
						}
						double[] array = new double[]
						{
							44100.0, 1024.0, 0.095, 8.0, 0.05, 0.45, 0.98, 0.85, 0.0, 2.0
						};
						int num = 0;
						while (num < array.Length)
						{
							double num2 = Pipeline.NativeCore.draderex_const(num);
							bool flag4 = !double.IsFinite(num2) || Math.Abs(num2 - array[num]) > 1E-09;
							if (flag4)
							{
								throw new InvalidDataException(string.Format("{0}{1}", StringTable.aCe(), num));
							}
							num++;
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
			bool flag = stereo.Length < mono.Length * 2;
			if (flag)
			{
				throw new ArgumentException(StringTable.aCG(), StringTable.aCg());
			}
			bool isEmpty = mono.IsEmpty;
			if (!isEmpty)
			{
				fixed (float* ptr = &stereo.GetPinnableReference())
				{
					float* ptr2 = ptr;
					fixed (float* ptr3 = &mono.GetPinnableReference())
					{
						float* ptr4 = ptr3;
						Pipeline.NativeCore.draderex_downmix(ptr2, mono.Length, 2, ptr4);
					}
				}
			}
		}

		public unsafe static void RunPipeline(ReadOnlySpan<float> input, Span<float> outputA, Span<float> outputB)
		{
			Pipeline.Initialize();
			bool flag = outputA.Length < input.Length || outputB.Length < input.Length;
			if (flag)
			{
				throw new ArgumentException(StringTable.aCH());
			}
			bool isEmpty = input.IsEmpty;
			if (!isEmpty)
			{
				fixed (float* ptr = &input.GetPinnableReference())
				{
					float* ptr2 = ptr;
					fixed (float* ptr3 = &outputA.GetPinnableReference())
					{
						float* ptr4 = ptr3;
						fixed (float* ptr5 = &outputB.GetPinnableReference())
						{
							float* ptr6 = ptr5;
							int num = Pipeline.NativeCore.draderex_pipeline_go(ptr2, input.Length, ptr4, ptr6, input.Length, 0.095);
							bool flag2 = num != 0;
							if (flag2)
							{
								throw new InvalidOperationException(string.Format("{0}{1}{2}", StringTable.aCh(), num, StringTable.abu()));
							}
						}
					}
				}
			}
		}

		public unsafe static void ProcessEightChannel(ReadOnlySpan<float> input1, ReadOnlySpan<float> input2, ReadOnlySpan<float> input3, ReadOnlySpan<float> input4, Span<float> output)
		{
			Pipeline.Initialize();
			int length = input1.Length;
			bool flag = input2.Length < length || input3.Length < length || input4.Length < length;
			if (flag)
			{
				throw new ArgumentException(StringTable.aCI());
			}
			bool flag2 = output.Length < length * 8;
			if (flag2)
			{
				throw new ArgumentException(StringTable.aCi(), StringTable.tv());
			}
			bool flag3 = length == 0;
			if (!flag3)
			{
				fixed (float* ptr = &input1.GetPinnableReference())
				{
					float* ptr2 = ptr;
					fixed (float* ptr3 = &input2.GetPinnableReference())
					{
						float* ptr4 = ptr3;
						fixed (float* ptr5 = &input3.GetPinnableReference())
						{
							float* ptr6 = ptr5;
							fixed (float* ptr7 = &input4.GetPinnableReference())
							{
								float* ptr8 = ptr7;
								fixed (float* ptr9 = &output.GetPinnableReference())
								{
									float* ptr10 = ptr9;
									Pipeline.NativeCore.draderex_bt8(ptr2, ptr4, ptr6, ptr8, ptr10, length);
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
			internal static extern double draderex_const(int p0);

			[DllImport("draderex_core.dll", EntryPoint = "draderex_downmix", CallingConvention = CallingConvention.Cdecl)]
			internal unsafe static extern void draderex_downmix(float* p0, int p1, int p2, float* p3);

			[DllImport("draderex_core.dll", EntryPoint = "draderex_pipeline_go", CallingConvention = CallingConvention.Cdecl)]
			internal unsafe static extern int draderex_pipeline_go(float* p0, int p1, float* p2, float* p3, int p4, double p5);

			[DllImport("draderex_core.dll", EntryPoint = "draderex_bt8", CallingConvention = CallingConvention.Cdecl)]
			internal unsafe static extern void draderex_bt8(float* p0, float* p1, float* p2, float* p3, float* p4, int p5);
		}
	}
}
