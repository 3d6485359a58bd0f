using System;
using System.Runtime.InteropServices;
using Localization;
using Microsoft.Win32.SafeHandles;

namespace App.Audio
{
	/// <summary>
	/// Wrapper around the native file processor in draderex_audio_core. Owns a native handle; dispose to free.
	/// </summary>
	internal sealed class FileProcessor : IDisposable
	{
		private readonly FileProcessor.FileHandle nativeHandle;

		public FileProcessor(int sampleRate)
		{
			AudioProcessor.EnsureLoaded();
			this.nativeHandle = FileProcessor.NativeFile.draderex_file_create(sampleRate);
			bool flag = this.nativeHandle.IsInvalid;
			if (flag)
			{
				throw new InvalidOperationException(StringTable.aCb());
			}
		}

		public unsafe void Process(ReadOnlySpan<float> input, Span<float> output)
		{
			bool flag = (input.Length & 1) != 0 || output.Length < input.Length;
			if (flag)
			{
				throw new ArgumentException(StringTable.aCC(), StringTable.aCc());
			}
			bool isEmpty = input.IsEmpty;
			if (!isEmpty)
			{
				fixed (float* ptr = &input.GetPinnableReference())
				{
					float* ptr2 = ptr;
					fixed (float* ptr3 = &output.GetPinnableReference())
					{
						float* ptr4 = ptr3;
						int num = FileProcessor.NativeFile.draderex_file_process(this.nativeHandle, ptr2, input.Length / 2, ptr4, output.Length);
						bool flag2 = num != 0;
						if (flag2)
						{
							throw new InvalidOperationException(string.Format("{0}{1}{2}", StringTable.aCD(), num, StringTable.abu()));
						}
					}
				}
			}
		}

		public void Dispose()
		{
			this.nativeHandle.Dispose();
		}

		private sealed class FileHandle : SafeHandleZeroOrMinusOneIsInvalid
		{
			public FileHandle() : base(true)
			{
			}

			protected override bool ReleaseHandle()
			{
				FileProcessor.NativeFile.draderex_file_destroy(this.handle);
				return true;
			}
		}

		private static class NativeFile
		{
			[DllImport("draderex_audio_core.dll", EntryPoint = "draderex_file_create", CallingConvention = CallingConvention.Cdecl)]
			internal static extern FileProcessor.FileHandle draderex_file_create(int p0);

			[DllImport("draderex_audio_core.dll", EntryPoint = "draderex_file_process", CallingConvention = CallingConvention.Cdecl)]
			internal unsafe static extern int draderex_file_process(FileProcessor.FileHandle handle, float* p1, int p2, float* p3, int p4);

			[DllImport("draderex_audio_core.dll", EntryPoint = "draderex_file_destroy", CallingConvention = CallingConvention.Cdecl)]
			internal static extern void draderex_file_destroy(nint p0);
		}
	}
}
