/*
 * Suppresses noise in a 16-bit mono stream that is pulled through a byte-reading delegate.
 * StreamSampleProvider turns bytes into floats, and a resampler lifts them to 48 kHz.
 * DenoiseFrameProvider then denoises whole 480-sample frames, and a second resampler returns them
 * to the caller's rate. Both inner providers always fill the full requested count, so the chain
 * never reports end of stream. The outer class owns the Denoiser and disposes it.
 */
using System;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using RNNoise.NET;

namespace App.Audio
{
	/// <summary>
	/// RNNoise noise suppression for a 16-bit mono capture stream.
	/// The stream is resampled to 48 kHz, denoised in 480-sample frames (10 ms), and resampled back to its own rate.
	/// </summary>
	internal sealed class DenoisingSampleProvider : ISampleProvider, IDisposable
	{
		private sealed class StreamSampleProvider : ISampleProvider
		{
			private Func<byte[], int, int, int> readBytes;

			private byte[] byteBuffer;

			private readonly WaveFormat waveFormat;

			public WaveFormat WaveFormat
			{
				get
				{
					return this.waveFormat;
				}
			}

			public StreamSampleProvider(Func<byte[], int, int, int> readBytes, int sampleRate)
			{
				this.readBytes = readBytes;
				this.byteBuffer = Array.Empty<byte>();
				this.waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);
			}

			/// <summary>
			/// Each sample takes two bytes, and a short read is padded with zeros. For example,
			/// count 100 with 150 bytes returned gives 75 samples and 25 zeros, and an odd byte
			/// count drops the trailing half sample.
			/// </summary>
			public int Read(float[] buffer, int offset, int count)
			{
				if (this.byteBuffer.Length < count * 2)
				{
					this.byteBuffer = new byte[count * 2];
				}
				int samplesRead = this.readBytes(this.byteBuffer, 0, count * 2) / 2;
				for (int i = 0; i < samplesRead; i++)
				{
					// Dividing by 32768 maps -32768 to -1.0 and 32767 to just under 1.0.
					buffer[offset + i] = (float)BitConverter.ToInt16(this.byteBuffer, i * 2) / 32768f;
				}
				Array.Clear(buffer, offset + samplesRead, count - samplesRead);
				return count;
			}
		}

		private sealed class DenoiseFrameProvider : ISampleProvider
		{
			private ISampleProvider source;

			private Denoiser denoiser;

			private readonly float[] frame;

			private int position;

			private readonly WaveFormat waveFormat;

			public WaveFormat WaveFormat
			{
				get
				{
					return this.waveFormat;
				}
			}

			public DenoiseFrameProvider(ISampleProvider source, Denoiser denoiser)
			{
				this.source = source;
				this.denoiser = denoiser;
				this.frame = new float[480];
				// Starting at the frame length makes the first Read fill and denoise a frame
				// before copying anything.
				this.position = 480;
				this.waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 1);
			}

			public int Read(float[] buffer, int offset, int count)
			{
				int written = 0;
				while (written < count)
				{
					// When the frame is used up, it is refilled from the source until it is full
					// or a read returns zero, padded with zeros, and then denoised in place.
					if (this.position == this.frame.Length)
					{
						int i = 0;
						while (i < this.frame.Length)
						{
							int read = this.source.Read(this.frame, i, this.frame.Length - i);
							if (read == 0)
							{
								break;
							}
							i += read;
						}
						Array.Clear(this.frame, i, this.frame.Length - i);
						this.denoiser.Denoise(this.frame, false);
						this.position = 0;
					}
					// Frames carry over between calls: with count 1000 this copies 480, then 480,
					// then 40, leaving position at 40 for the next Read.
					int toCopy = Math.Min(count - written, this.frame.Length - this.position);
					Array.Copy(this.frame, this.position, buffer, offset + written, toCopy);
					this.position += toCopy;
					written += toCopy;
				}
				return written;
			}
		}

		private readonly Denoiser denoiser;

		private readonly ISampleProvider output;

		public WaveFormat WaveFormat
		{
			get
			{
				return this.output.WaveFormat;
			}
		}

		public DenoisingSampleProvider(Func<byte[], int, int, int> readBytes, int sampleRate)
		{
			this.denoiser = new Denoiser();
			try
			{
				WdlResamplingSampleProvider upsampled = new WdlResamplingSampleProvider(new DenoisingSampleProvider.StreamSampleProvider(readBytes, sampleRate), 48000);
				this.output = new WdlResamplingSampleProvider(new DenoisingSampleProvider.DenoiseFrameProvider(upsampled, this.denoiser), sampleRate);
				// One silent frame goes through the denoiser before the constructor returns; if
				// any step throws, the denoiser is disposed and the exception is rethrown.
				this.denoiser.Denoise(new float[480], false);
			}
			catch
			{
				this.denoiser.Dispose();
				throw;
			}
		}

		public int Read(float[] buffer, int offset, int count)
		{
			return this.output.Read(buffer, offset, count);
		}

		public void Dispose()
		{
			this.denoiser.Dispose();
		}
	}
}
