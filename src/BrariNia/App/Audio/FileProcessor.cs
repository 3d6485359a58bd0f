/*
 * Wraps a native processor created for a given sample rate, passing it float buffers and turning
 * nonzero return codes into exceptions. The constructor calls AudioProcessor.EnsureLoaded before
 * creating the handle. FileHandle calls draderex_file_destroy when the processor is disposed.
 */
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
			// The handle type treats 0 and -1 as invalid, so either value returned from create
			// counts as failure.
			if (this.nativeHandle.IsInvalid)
			{
				throw new InvalidOperationException(StringTable.FileProcessorCreateFailed());
			}
		}

		public unsafe void Process(ReadOnlySpan<float> input, Span<float> output)
		{
			// Input must have an even length and is passed as half its length in frames, so 960
			// floats become 480 frames. Output must be at least as long as input, and its full
			// length is passed as the capacity.
			if ((input.Length & 1) != 0 || output.Length < input.Length)
			{
				throw new ArgumentException(StringTable.FileProcessorInvalidBuffers(), StringTable.FileProcessorInputParamName());
			}
			// Empty input makes no native call and leaves output untouched.
			if (!input.IsEmpty)
			{
				fixed (float* inputPtr = &input.GetPinnableReference())
				{
					fixed (float* outputPtr = &output.GetPinnableReference())
					{
						int result = FileProcessor.NativeFile.draderex_file_process(this.nativeHandle, inputPtr, input.Length / 2, outputPtr, output.Length);
						if (result != 0)
						{
							throw new InvalidOperationException(string.Format("{0}{1}{2}", StringTable.FileProcessorFailedCodePrefix(), result, StringTable.NativeErrorCodeSuffix()));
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
			internal static extern FileProcessor.FileHandle draderex_file_create(int sampleRate);

			[DllImport("draderex_audio_core.dll", EntryPoint = "draderex_file_process", CallingConvention = CallingConvention.Cdecl)]
			internal unsafe static extern int draderex_file_process(FileProcessor.FileHandle handle, float* input, int frames, float* output, int outputCapacity);

			[DllImport("draderex_audio_core.dll", EntryPoint = "draderex_file_destroy", CallingConvention = CallingConvention.Cdecl)]
			internal static extern void draderex_file_destroy(nint handle);
		}
	}
}
