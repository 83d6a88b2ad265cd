/*
 * Captures microphone audio through a WinRT AudioGraph and hands it out as 16-bit PCM bytes for
 * pull-style reads. InitInternalAsync resolves the optional device and wires a device input node
 * into a frame output node. It then subscribes ProcessFrameOutput to the graph's QuantumStarted
 * event. On each quantum that handler turns the graph's float samples into clamped shorts and
 * appends them to a circular buffer, which Read and ReadExactly drain. StartInternalAsync runs the
 * session callback before starting both nodes, and DisposeInternal detaches the handler and
 * releases the nodes and the buffer.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Sound.Abstractions;
using GalteVan.Communicator.Sound.Buffers;
using GalteVan.Communicator.Sound.Media;
using GalteVan.Communicator.Sound.Platforms.Windows.Helpers;
using Windows.Devices.Enumeration;
using Windows.Media;
using Windows.Media.Audio;
using Windows.Media.Capture;
using Windows.Media.Devices;
using Windows.Media.Effects;
using Windows.Media.MediaProperties;
using Windows.Media.Render;
using Windows.Storage.Streams;
using WinRT;

namespace GalteVan.Communicator.Sound;

#pragma warning disable CA1416

internal class SoundRecorder : BaseSoundRecorder
{
	#region Private Data ///////////////////////////////////////////////////

	private IMediaBuffer? m_mediaBuffer;

	private AudioFrameOutputNode? m_frameOutputNode;

	private AudioDeviceInputNode? m_deviceInputNode;

	private AudioGraph? m_graph;

	/// <summary>
	/// Identifier of sound recording device. Or <see langword="null"/> if default sound device.
	/// </summary>
	private readonly string m_deviceId;

	private Action m_startSession;
	#endregion

	#region Construction & Destruction /////////////////////////////////////

	public SoundRecorder(SoundOptions options, AudioGraph graph, string deviceId, Microsoft.Extensions.Logging.ILogger logger, Action startSession)
		: base(options, logger)
	{
		// The capacity argument works out to 256 * 512 = 131072.
		m_mediaBuffer = new CircularBuffer(256 * 512);
		m_graph = graph;
		m_deviceId = deviceId;
		m_startSession = startSession;
	}
	#endregion

	#region Public Methods /////////////////////////////////////////////////
	public override int Read(byte[] buffer, int count)
	{
		// If count exceeds buffer.Length, AsSpan throws ArgumentOutOfRangeException.
		return m_mediaBuffer!.Read(buffer.AsSpan(0, count));
	}

	/// <summary>
	/// Reads recorded sound into <paramref name="buffer"/> until <paramref name="count"/> is read.
	/// </summary>
	/// <param name="buffer">Container for receiving sound frame.</param>
	/// <param name="count">Size in bytes every sound frame.</param>
	/// <param name="cancellationToken">The token to monitor for cancellation requests.</param>
	/// <returns>
	/// <see langword="true"/> if read the specified number, otherwise <see langword="false"/>.
	/// </returns>
	/// <remarks>This method blocks the thread until the data is read.</remarks>
	public override bool ReadExactly(byte[] buffer, int count, CancellationToken cancellationToken)
	{
		// Returns false without touching the buffer unless the recorder is both initialized and
		// recording.
		if (!IsInitialized || !IsRecording)
		{
			return false;
		}

		bool result;
		// After disposal the buffer field is null, so this yields false.
		result = m_mediaBuffer?.ReadExactly(buffer.AsSpan(0, count), cancellationToken) ?? false;

		Logger?.LogDebug("Read from microphone: requested {0}, read is successful '{1}', {2} bytes left",
			count, result, m_mediaBuffer?.Count ?? 0);
		return result;
	}
	#endregion

	#region Methods Impl BaseSoundRecorder /////////////////////////////////
	protected override async Task<SoundInitResult> InitInternalAsync()
	{
		DeviceInformation? device = null;
		try
		{
			// A blank or whitespace id leaves device null, and AddInputDeviceAsync then uses the
			// system default capture device.
			if (!string.IsNullOrWhiteSpace(m_deviceId))
			{
				device = await DeviceInformation.CreateFromIdAsync(m_deviceId).AsTask()
					.ConfigureAwait(false);
				if (device == null)
				{
					Logger?.LogError("Device not found by id " + m_deviceId);
				}
			}
		}
		catch (Exception ex)
		{
			// Lookup failures are only logged, and initialization continues with device null,
			// which falls back to the default device.
			Logger?.LogError(ex, "Device not found by id " + m_deviceId);
		}

		try
		{
			var frameOutputNode = m_graph!.CreateFrameOutputNode(m_graph.EncodingProperties);
			// The node is created stopped, so no frames queue up before StartInternalAsync starts
			// it.
			frameOutputNode.Stop();

			// Communications is used when deep noise suppression is requested; otherwise Speech is
			// used.
			var mediaCategory = Options.UseDeepNoiseSuppression ? MediaCategory.Communications : MediaCategory.Speech;

			var result = await AddInputDeviceAsync(device, mediaCategory)
				.ConfigureAwait(false);
			// If the preferred category fails, one retry uses MediaCategory.Other. A second
			// failure makes initialization return Failed.
			if (result is null || result.Status != AudioDeviceNodeCreationStatus.Success)
			{
				result = await AddInputDeviceAsync(device, MediaCategory.Other)
					.ConfigureAwait(false);

				if (result is null || result.Status != AudioDeviceNodeCreationStatus.Success)
				{
					return SoundInitResult.Failed;
				}
			}

			result.DeviceInputNode!.Stop();
			result.DeviceInputNode.AddOutgoingConnection(frameOutputNode);

			m_deviceInputNode = result.DeviceInputNode;
			m_frameOutputNode = frameOutputNode;

			// The handler is subscribed last, so it only runs once m_deviceInputNode and
			// m_frameOutputNode are both assigned.
			m_graph!.QuantumStarted += ProcessFrameOutput;
			return SoundInitResult.Ok;
		}
		catch (Exception ex)
		{
			Logger?.LogError(ex, "Error internal initializing in sound recorder for device with id " + m_deviceId);
			return SoundInitResult.Failed;
		}
	}

	private async Task<CreateAudioDeviceInputNodeResult?> AddInputDeviceAsync(DeviceInformation? device, MediaCategory category)
	{
		try
		{
			var result = device == null
				? await m_graph!.CreateDeviceInputNodeAsync(category, m_graph.EncodingProperties)
				: await m_graph!.CreateDeviceInputNodeAsync(category, m_graph.EncodingProperties, device);

			if (result.Status != AudioDeviceNodeCreationStatus.Success)
			{
				Logger?.LogError(result.ExtendedError, $"Failed to initialize audio input device with id {m_deviceId} for category {category}, Status={result.Status}");
			}

			return result;
		}
		catch (Exception ex)
		{
			Logger?.LogError(ex, $"Failed to initialize audio input device with id {m_deviceId} for category {category}");
		}

		return null;
	}

	private unsafe void ProcessFrameOutput(AudioGraph graph, object? args)
	{
		short[]? buffer = null;

		try
		{
			using var frame = m_frameOutputNode?.GetFrame();
			using var audioBuffer = frame?.LockBuffer(AudioBufferAccessMode.Read);
			if (audioBuffer == null || audioBuffer.Length == 0)
			{
				return;
			}

			using var reference = audioBuffer.CreateReference();
			// The raw pointer stays valid only while reference and audioBuffer are undisposed, so
			// every use must stay inside this using scope.
			reference.As<IMemoryBufferByteAccess>().GetBuffer(out byte* dataInBytes, out uint capacityInBytes);

			// The exception is caught below and logged, so with any other bit depth each quantum
			// logs an error and appends nothing.
			if (Options.BitsPerSample != 16)
			{
				throw new NotImplementedException("Only Pcm16bit supported.");
			}

			// The buffer is read as 32-bit floats. For example, a capacity of 3840 bytes gives 960
			// samples.
			int size = (int)(capacityInBytes / sizeof(float));
#pragma warning disable CS9081
			var output = new Span<float>(dataInBytes, size);

			// Rent may return a longer array, but only the first size entries are filled and
			// appended.
			buffer = ArrayPool<short>.Shared.Rent(size);
			for (int i = 0; i < output.Length; i++)
			{
				// Each sample is scaled to the short range and truncated. For example, 0.5 becomes
				// 16383.5 and then 16383, and 1.2 becomes 39320.4, which is clamped to 32767.
				float val = output[i] * short.MaxValue;
				if (val > short.MaxValue)
				{
					val = short.MaxValue;
				}

				if (val < short.MinValue)
				{
					val = short.MinValue;
				}

				buffer[i] = (short)val;
			}

			fixed (short* shortPtr = buffer)
			{
				// Appends size * 2 bytes, so for 960 samples that is 1920 bytes.
				m_mediaBuffer?.Append(new ReadOnlySpan<byte>((byte*)shortPtr, size * sizeof(short)));
			}
#pragma warning restore CS9081
		}
		catch (Exception ex)
		{
			Logger?.LogError(ex, "Failed to process frame output in sound recorder");
		}
		finally
		{
			if (buffer != null)
			{
				// Returning the array in finally keeps the pool balanced even when conversion or
				// Append throws.
				ArrayPool<short>.Shared.Return(buffer);
			}
		}
	}

	protected override Task<ActionResult> StartInternalAsync()
	{
		try
		{
			// The session callback runs before the nodes start. If it throws, the nodes are not
			// started and the result is Failed.
			m_startSession();
			// Both nodes are reset before starting so that data left over from an earlier session
			// is dropped.
			m_deviceInputNode!.Reset();
			m_frameOutputNode!.Reset();
			m_deviceInputNode.Start();
			m_frameOutputNode.Start();
		}
		catch (Exception ex)
		{
			Logger?.LogError(ex, "Error internal starting in sound recorder");
			return Task.FromResult(ActionResult.Failed);
		}
		return Task.FromResult(ActionResult.Ok);
	}

	protected override Task<ActionResult> StopInternalAsync()
	{
		try
		{
			// The output node stops first, so no further frames are pulled while the input node is
			// still stopping.
			m_frameOutputNode!.Stop();
			m_deviceInputNode!.Stop();
		}
		catch (Exception ex)
		{
			Logger?.LogError(ex, "Error internal stopping in sound recorder");
			return Task.FromResult(ActionResult.Failed);
		}
		return Task.FromResult(ActionResult.Ok);
	}
	protected override void DisposeInternal(bool disposing)
	{
		// Interlocked.Exchange lets each resource be taken only once, even when disposal runs
		// twice or concurrently. The event handler is detached whether or not disposing is true.
		var graph = Interlocked.Exchange(ref m_graph, null);
		if (graph is not null)
		{
			graph.QuantumStarted -= ProcessFrameOutput;
		}

		var frameOutputNode = Interlocked.Exchange(ref m_frameOutputNode, null);
		var deviceInputNode = Interlocked.Exchange(ref m_deviceInputNode, null);
		var mediaBuffer = Interlocked.Exchange(ref m_mediaBuffer, null);

		// The nodes and the buffer are disposed only on the disposing path, and the graph itself
		// is never disposed here.
		if (disposing)
		{
			frameOutputNode?.Dispose();
			deviceInputNode?.Dispose();
			mediaBuffer?.Dispose();
		}
	}
	#endregion
}
#pragma warning restore CA1416
