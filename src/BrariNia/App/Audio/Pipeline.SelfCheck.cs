/*
 * Feeds fixed inputs through three native DSP entry points and compares each result with values
 * computed here. RunSelfCheck drives the three checks, Matches compares the arrays element by
 * element, and Expect turns a failed check into an InvalidDataException that carries the check
 * number 1, 2 or 3.
 */
using System;
using System.IO;
using Localization;

namespace App.Audio
{
	internal static partial class Pipeline
	{
		/// <summary>
		/// 在固定数据上运行三个原生 DSP 调用，与托管侧预期核对：立体声缩混取平均、
		/// 八声道排布（0/1 = 现场音频左右，2/3 = 前 / 后路，4-7 = 静音）、饱和级（后路 = 前路反相，0 仍为 0）。
		/// 不符即拒绝加载。
		/// </summary>
		private unsafe static void RunSelfCheck()
		{
			// Four stereo frames; for example (0.5 + −0.25) / 2 = 0.125. For the last pair, the
			// expected 0.25 requires the NaN sample to count as zero.
			float[] stereo = { 0.5f, -0.25f, 1f, 1f, -1f, 0.5f, float.NaN, 0.5f };
			float[] mono = new float[4];
			fixed (float* source = stereo)
			fixed (float* destination = mono)
			{
				Pipeline.NativeCore.draderex_downmix(source, mono.Length, 2, destination);
			}
			Pipeline.Expect(Pipeline.Matches(mono, new float[] { 0.125f, 1f, -0.25f, 0.25f }), 1);

			float[] front = { 0.1f, 0.2f }, rear = { -0.1f, -0.2f }, liveLeft = { 0.3f, 0.4f }, liveRight = { 0.5f, 0.6f };
			float[] eight = new float[16];
			fixed (float* a = front)
			fixed (float* b = rear)
			fixed (float* c = liveLeft)
			fixed (float* d = liveRight)
			fixed (float* output = eight)
			{
				Pipeline.NativeCore.draderex_bt8(a, b, c, d, output, 2);
			}
			// Two frames of eight interleaved channels: frame 0 must read 0.3, 0.5, 0.1, −0.1,
			// then four zeros.
			Pipeline.Expect(Pipeline.Matches(eight, new float[] { 0.3f, 0.5f, 0.1f, -0.1f, 0f, 0f, 0f, 0f, 0.4f, 0.6f, 0.2f, -0.2f, 0f, 0f, 0f, 0f }), 2);

			float[] input = { 0f, 0.5f, -0.5f };
			float[] outputA = new float[3], outputB = new float[3];
			int result;
			fixed (float* source = input)
			fixed (float* a = outputA)
			fixed (float* b = outputB)
			{
				result = Pipeline.NativeCore.draderex_pipeline_go(source, input.Length, a, b, input.Length, 0.095);
			}
			float[] expected = new float[3];
			for (int i = 0; i < input.Length; i++)
			{
				// The expected value is tanh(x + 0.095) − tanh(0.095), so input 0 yields exactly
				// 0; outputB must be the negation of outputA, and the native call must return 0.
				expected[i] = (float)(Math.Tanh(input[i] + 0.095) - Math.Tanh(0.095));
			}
			Pipeline.Expect(result == 0 && Pipeline.Matches(outputA, expected) && Pipeline.Matches(outputB, Array.ConvertAll(expected, x => -x)), 3);
		}

		private static bool Matches(float[] actual, float[] expected)
		{
			// Only the first expected.Length entries are checked, so actual must be at least that
			// long. Any NaN or infinity fails, and each difference may be at most 1e-5.
			for (int i = 0; i < expected.Length; i++)
			{
				if (!float.IsFinite(actual[i]) || Math.Abs(actual[i] - expected[i]) > 1E-05f)
				{
					return false;
				}
			}
			return true;
		}

		private static void Expect(bool passed, int check)
		{
			if (!passed)
			{
				throw new InvalidDataException(string.Format("{0}{1}", StringTable.PipelineSelfCheckFailed(), check));
			}
		}
	}
}
