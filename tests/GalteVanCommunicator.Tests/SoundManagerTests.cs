using System.Buffers.Binary;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using GalteVan.Communicator.Sound;
using GalteVan.Communicator.Sound.Buffers;
using GalteVan.Communicator.Sound.Codecs;
using GalteVan.Communicator.Sound.Codecs.Abstractions;
using GalteVan.Communicator.Sound.Media;
using SoundActionResult = GalteVan.Communicator.Sound.Abstractions.ActionResult;
using Xunit;

namespace GalteVan.Communicator.Tests;

/// <summary>
/// A call's sound path on the stand-in devices: microphone WAV → recorder → Speex encoder →
/// decoder → player → speaker WAV, driven through SoundManager as CallSoundProcessor drives it.
/// </summary>
public class SoundManagerTests
{
    [Fact]
    public void ABufferOutrunByTheMicrophoneKeepsItsNewestBytesInOrder()
    {
        using var buffer = new CircularBuffer(8);
        buffer.Append([1, 2, 3, 4, 5, 6]);
        buffer.Append([7, 8, 9, 10]);
        var read = new byte[8];
        Assert.Equal(8, buffer.Read(read));
        Assert.Equal(new byte[] { 3, 4, 5, 6, 7, 8, 9, 10 }, read);
    }

    [Fact]
    public async Task ToneRecordedFromMicrophoneFileIsPlayedToSpeakerFileThroughSpeex()
    {
        var folder = Directory.CreateTempSubdirectory("galtevan-sound-").FullName;
        try
        {
            var options = SoundOptions.Default;
            var frameSize = (int)options.FrameSize;
            var microphone = Path.Combine(folder, "tone.wav");
            var speaker = Path.Combine(folder, "speaker.wav");

            // One second of a 1 kHz tone at a third of full scale.
            var tone = new byte[options.SampleRate * options.SampleSize];
            for (int i = 0; i < tone.Length / 2; i++)
            {
                BinaryPrimitives.WriteInt16LittleEndian(tone.AsSpan(i * 2), (short)(10000 * Math.Sin(2 * Math.PI * 1000 * i / options.SampleRate)));
            }
            var header = WaveHeader.Create(options.SampleRate, (ushort)options.ChannelsCount, (ushort)options.BitsPerSample, (uint)tone.Length);
            await File.WriteAllBytesAsync(microphone, [.. MemoryMarshal.AsBytes(new ReadOnlySpan<WaveHeader>(ref header)), .. tone]);

            var loggerFactory = NullLoggerFactory.Instance;
            using (var soundManager = new SoundManager(new SpeexCodecFactory(loggerFactory.CreateLogger<SpeexCodecFactory>()), loggerFactory))
            {
                var devices = new SelectedDevices { MicrophoneId = microphone, SpeakerId = speaker };
                Assert.Equal(SoundManagerInitResult.OK, await soundManager.InitAsync(options, devices));
                Assert.Equal(SoundActionResult.OK, await soundManager.AddInputAsync("call"));
                Assert.Equal(SoundActionResult.OK, await soundManager.StartPlayingAsync(null!));
                Assert.Equal(SoundActionResult.OK, await soundManager.StartRecordingAsync());

                // Each 20 ms frame of the microphone is encoded, and the packet is decoded into the
                // speaker's input, as the recording loop and the voice packets of a call do.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var packet = new byte[frameSize];
                for (int frame = 0; frame < tone.Length / frameSize; frame++)
                {
                    var encoded = soundManager.ReadWait(packet, frameSize, timeout.Token, encode: true);
                    Assert.InRange(encoded, 1, frameSize / 4);
                    Assert.True(soundManager.Write("call", packet.AsSpan(0, encoded)));
                }

                await Task.Delay(200);
            }

            // The speaker's file is complete once the manager is disposed.
            var output = await File.ReadAllBytesAsync(Assert.Single(Directory.GetFiles(Path.Combine(folder, "speaker"), "*.wav")));
            Assert.Equal((uint)(output.Length - WaveHeader.Size), BinaryPrimitives.ReadUInt32LittleEndian(output.AsSpan(40)));
            var samples = new double[(output.Length - WaveHeader.Size) / 2];
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = BinaryPrimitives.ReadInt16LittleEndian(output.AsSpan(WaveHeader.Size + i * 2));
            }

            Assert.True(samples.Length >= tone.Length / 2, $"{samples.Length} samples played");
            var tonePower = Goertzel(samples, 1000, options.SampleRate);
            foreach (var otherFrequency in new[] { 250, 500, 1500, 2000, 3000, 5000 })
            {
                var otherPower = Goertzel(samples, otherFrequency, options.SampleRate);
                Assert.True(tonePower > 100 * otherPower, $"1000 Hz: {tonePower:E2}, {otherFrequency} Hz: {otherPower:E2}");
            }

            // The whole tone would give (samples × amplitude / 2). The app's encoder denoises and
            // its VAD with DTX takes a steady tone for silence after about half a second, so about
            // a fifth of that is heard (0.18 here).
            var toneAmplitude = Math.Sqrt(tonePower) / (tone.Length / 2 * 10000 / 2.0);
            Assert.True(toneAmplitude > 0.05, $"1000 Hz amplitude: {toneAmplitude:F3} of the microphone's");
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Power of one frequency in the samples.
    /// </summary>
    private static double Goertzel(double[] samples, double frequency, double sampleRate)
    {
        var coefficient = 2 * Math.Cos(2 * Math.PI * frequency / sampleRate);
        double previous = 0, beforePrevious = 0;
        foreach (var sample in samples)
        {
            var current = sample + coefficient * previous - beforePrevious;
            beforePrevious = previous;
            previous = current;
        }

        return previous * previous + beforePrevious * beforePrevious - coefficient * previous * beforePrevious;
    }

    /// <summary>
    /// Creates the codecs exactly as the application's SpeexCodecFactory does.
    /// </summary>
    private sealed class SpeexCodecFactory(ILogger logger) : ICodecFactory
    {
        public ICodecDecoder CreateDecoder(int samplingRate)
        {
            var decoder = new SpeexDecoder();
            Assert.True(decoder.Initialize(samplingRate.ToSpeexMode()));
            return decoder;
        }

        public ICodecEncoder CreateEncoder(int samplingRate, int bytesPerSample)
        {
            var encoder = new SpeexEncoder(logger);
            Assert.True(encoder.Initialize(samplingRate.ToSpeexMode(), true, false, bytesPerSample * samplingRate));
            encoder.SetQuality(10);
            encoder.SetComplexity(5);
            return encoder;
        }
    }
}
