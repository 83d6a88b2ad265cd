/*
 * Mixes PCM16 sources by summing their samples in an int accumulator. Begin zeroes it, Accumulate
 * runs once per source, and Complete clamps each sum to the 16-bit range and writes it out as
 * bytes.
 */
using System;
using System.Runtime.InteropServices;
using GalteVan.Communicator.Sound.Buffers;

namespace GalteVan.Communicator.Sound.Platforms.Windows;

internal static class Pcm16Mixer
{
	public static void Begin(Span<int> accumulation)
	{
		accumulation.Clear();
	}

	public static int Accumulate(IMediaBuffer source, Span<int> accumulation, Span<byte> scratch)
	{
		// Scratch must hold one 16-bit sample per accumulator slot, and checked throws if the byte
		// count overflows.
		var requiredBytes = checked(accumulation.Length * sizeof(short));
		if (scratch.Length < requiredBytes)
		{
			throw new ArgumentException("Mixer scratch buffer is too small", nameof(scratch));
		}

		var read = source.Read(scratch[..requiredBytes]);
		// Odd, negative or oversized counts are rejected. A short read adds only the samples it
		// returned.
		if (read is < 0 || read > requiredBytes || read % sizeof(short) != 0)
		{
			throw new InvalidOperationException("PCM16 input returned an invalid byte count");
		}

		var samples = MemoryMarshal.Cast<byte, short>(scratch[..read]);
		for (var i = 0; i < samples.Length; i++)
		{
			accumulation[i] += samples[i];
		}

		return read;
	}

	public static void Complete(ReadOnlySpan<int> accumulation, Span<byte> destination)
	{
		if (destination.Length != accumulation.Length * sizeof(short))
		{
			throw new ArgumentException("PCM16 output length does not match the accumulator", nameof(destination));
		}

		var output = MemoryMarshal.Cast<byte, short>(destination);
		for (var i = 0; i < output.Length; i++)
		{
			// For example, sums of 40000 and -40000 become 32767 and -32768.
			output[i] = (short)Math.Clamp(accumulation[i], short.MinValue, short.MaxValue);
		}
	}
}
