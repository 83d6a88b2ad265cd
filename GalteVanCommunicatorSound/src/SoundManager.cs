using System;
using System.Buffers;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Sound.Abstractions;
using GalteVan.Communicator.Sound.Buffers;
using GalteVan.Communicator.Sound.Codecs.Abstractions;
using GalteVan.Communicator.Sound.Media;

namespace GalteVan.Communicator.Sound
{
	/// <summary>
	/// Represents an audio device manager
	/// </summary>
	public class SoundManager : IDisposable
	{
		#region constructors

		/// <summary>
		/// Creates an instance of <see cref="SoundManager"/>
		/// </summary>
		public SoundManager(ICodecFactory codecFactory, ILoggerFactory loggerFactory)
		{
			m_codecFactory = codecFactory;
			m_loggerFactory = loggerFactory;
			m_logger = m_loggerFactory?.CreateLogger<SoundManager>();
		}

		/// <summary>
		/// Destructor
		/// </summary>
		~SoundManager()
		{
			Dispose(false);
		}

		#endregion

		#region public properties

		/// <summary>
		/// Returns the status is the SoundManager initialized
		/// </summary>
		public bool IsInitialized { get; private set; }

		/// <summary>
		/// Returns the status is the sound recording
		/// </summary>
		public bool IsRecording => m_soundRecorder?.IsRecording ?? false;

		#endregion

		#region public methods

		/// <summary>
		/// Initializes this manager
		/// </summary>
		/// <param name="options"><see cref="SoundOptions"/></param>
		/// <param name="selectedDevices">The operating system's selected audio devices</param>
		public async Task<SoundManagerInitResult> InitAsync(SoundOptions options, SelectedDevices selectedDevices)
		{
			// A second call returns early and keeps the first session, recorder and player; the
			// options and devices passed now are ignored.
			if (IsInitialized)
			{
				return SoundManagerInitResult.AlreadyInitialized;
			}

			m_options = options;

			try
			{
				// Objects created before an early failure return stay in their fields, and
				// IsInitialized stays false, so every public guard still rejects calls until
				// Dispose releases them.
				m_soundSession = !m_options.UseWasapi
					? new SoundSession(m_loggerFactory, m_options, selectedDevices)
					: new WasapiSoundSession(m_loggerFactory, m_options, selectedDevices);

				m_soundRecorder = await m_soundSession.CreateRecorder().ConfigureAwait(false);

				if (m_soundRecorder == null)
				{
					return SoundManagerInitResult.Failed;
				}

				// The recorder must initialize before the player is created, so a missing
				// microphone is reported ahead of any speaker problem.
				var soundInitResult = await (m_soundRecorder?.InitAsync() ?? Task.FromResult(SoundInitResult.Failed)).ConfigureAwait(false);
				switch (soundInitResult)
				{
					case SoundInitResult.DeviceNotFound:
						return SoundManagerInitResult.MicrophoneNotFound;
					case SoundInitResult.Failed:
					// A permission refusal is reported the same way as a generic microphone
					// failure.
					case SoundInitResult.NoPermissions:
						return SoundManagerInitResult.MicrophoneFailed;
					case SoundInitResult.Initialized:
						break;
				}

				m_soundPlayer = await m_soundSession.CreatePlayer().ConfigureAwait(false);

				if (m_soundPlayer == null)
				{
					return SoundManagerInitResult.Failed;
				}

				soundInitResult = await m_soundPlayer.InitAsync().ConfigureAwait(false);
				switch (soundInitResult)
				{
					case SoundInitResult.DeviceNotFound:
						return SoundManagerInitResult.SpeakerNotFound;
					case SoundInitResult.Failed:
						return SoundManagerInitResult.SpeakerFailed;
					case SoundInitResult.Initialized:
						break;
				}

				// Decoders are only created when this dictionary exists, so AddInputAsync and
				// Write rely on it being non-null exactly when the codec is on.
				if (m_options.UseCodec)
				{
					m_codecEncoder = m_codecFactory.CreateEncoder((int)m_options.SampleRate, (int)m_options.SampleSize);
					if (m_codecEncoder == null)
					{
						return SoundManagerInitResult.Failed;
					}

					m_codecDecoders = new System.Collections.Generic.Dictionary<string, ICodecDecoder>(10);
				}

				IsInitialized = true;
				return SoundManagerInitResult.Ok;
			}
			catch (Exception e)
			{
				m_logger?.LogError(e, "Error initializing in sound manager");
				return SoundManagerInitResult.Failed;
			}
		}

		/// <summary>
		/// Selects sound devices in the operating system at once
		/// </summary>
		/// <param name="selectedDevices">The selected microphone and speaker device identifiers</param>
		public ActionResult ChangeSelectedDevices(SelectedDevices selectedDevices)
		{
			if (!IsInitialized)
			{
				return ActionResult.NotInitialized;
			}

			try
			{
				return ActionResult.Ok;
			}
			catch (Exception e)
			{
				m_logger?.LogError(e, "Error changing selected device in sound manager");
				return ActionResult.Failed;
			}
		}

		/// <summary>
		/// Adds input sound source
		/// </summary>
		public async Task<ActionResult> AddInputAsync(string id)
		{
			if (!IsInitialized)
			{
				return ActionResult.NotInitialized;
			}

			try
			{
				if (m_codecDecoders != null)
				{
					var decoder = m_codecFactory.CreateDecoder((int)m_options.SampleRate);
					if (decoder == null)
					{
						return ActionResult.Failed;
					}
					
					// Assigning by key replaces an existing decoder for the same id without
					// disposing it.
					m_codecDecoders[id] = decoder;
				}

				// Each input gets its own 131072-byte ring buffer, which is 128 KiB.
				var result = m_soundPlayer?.AddInput(id, new CircularBuffer(131072)) ?? ActionResult.NotInitialized;
				if (result != ActionResult.Ok)
				{
					return result;
				}
				
				return ActionResult.Ok;
			}
			catch (Exception e)
			{
				m_logger?.LogError(e, "Error on adding input '{Id}' to SoundManager: {Message}", id, e.Message);
			}

			return ActionResult.Failed;
		}

		/// <summary>
		/// Removes input sound source
		/// </summary>
		public void RemoveInput(string id)
		{
			// This runs without the initialization check, so it needs a player created by
			// InitAsync.
			m_soundPlayer.RemoveInput(id);

			if (m_codecDecoders != null && m_codecDecoders.Remove(id, out var decoder))
			{
				decoder.Dispose();
			}
		}

		/// <summary>
		/// Starts playing audio.
		/// </summary>
		/// <param name="onPlayingError">Callback</param>
		public Task<ActionResult> StartPlayingAsync(Action<PlayingError> onPlayingError = null)
		{
			if (!IsInitialized)
			{
				return Task.FromResult(ActionResult.NotInitialized);
			}

			m_soundPlayer.Start(onPlayingError);
			return Task.FromResult(ActionResult.Ok);
		}

		/// <summary>
		/// Stops playing audio.
		/// </summary>
		public Task<ActionResult> StopPlayingAsync()
		{
			if (!IsInitialized)
			{
				return Task.FromResult(ActionResult.NotInitialized);
			}

			return Task.FromResult(m_soundPlayer?.Stop() ?? ActionResult.Ok);
		}

		/// <summary>
		/// Starts the capturing sound
		/// </summary>
		public async Task<ActionResult> StartRecordingAsync()
		{
			if (!IsInitialized)
			{
				return ActionResult.NotInitialized;
			}

			// Recording and playback are started independently; starting one does not start the
			// other.
			return await (m_soundRecorder?.StartAsync() ?? Task.FromResult(ActionResult.Failed)).ConfigureAwait(false);
		}

		/// <summary>
		/// Stops the capturing sound
		/// </summary>
		public async Task<ActionResult> StopRecordingAsync()
		{
			// Stopping is allowed before initialization and reports Ok when there is no recorder.
			var task = m_soundRecorder?.StopAsync();
			return task != null ? await task.ConfigureAwait(false) : ActionResult.Ok;
		}

		/// <summary>
		/// Extracts recorded sound data into a byte buffer.
		/// </summary>
		/// <param name="buffer">Buffer to read data</param>
		/// <param name="maxCount">Maximum number of bytes to read</param>
		/// <param name="onPcmRead">Callback for pcm data</param>
		/// <returns>The number of bytes read</returns>
		public int Read(byte[] buffer, int maxCount, Action<byte[], int> onPcmRead = null)
		{
			if (!IsInitialized)
			{
				return 0;
			}

			var count = m_soundRecorder?.Read(buffer, maxCount) ?? 0;
			if (count > 0)
			{
				onPcmRead?.Invoke(buffer, count);
			}

			return count;
		}

		/// <summary>
		/// Encodes and writes data to the output buffer.
		/// Encoded, if data is not empty, with a maximum size that can be obtained via the buffer length
		/// </summary>
		/// <param name="buffer">Usually an empty and preallocated byte buffer, maybe an exception</param>
		/// <param name="rawDataLength">Length of the block for extracting recording data</param>
		/// <param name="cancellationToken">Token for cancelling the operation early</param>
		/// <param name="encode">Encode the data with the codec when it is enabled</param>
		/// <param name="onPcmRead">Callback for pcm data</param>
		/// <returns>Returns the number of bytes recorded, otherwise <see langword="zero"/> if no data was recorded</returns>
		/// <exception cref="ApplicationException">Manager not initialized</exception>
		public int ReadWait(byte[] buffer, int rawDataLength, System.Threading.CancellationToken cancellationToken, bool encode = true, Action<byte[], int> onPcmRead = null)
		{
			if (!IsInitialized)
			{
				throw new ApplicationException("An instance of SoundManager must be initialized before blocking reading");
			}

			if (m_soundRecorder == null)
			{
				return 0;
			}

			// When encoding, raw PCM is read into a pooled buffer and the caller's buffer receives
			// the encoded bytes. Without encoding, PCM goes straight into the caller's buffer,
			// which must then hold rawDataLength bytes.
			var useEncoding = m_options.UseCodec && encode;
			var rentedBuffer = useEncoding
				? ArrayPool<byte>.Shared.Rent(rawDataLength)
				: buffer;

			try
			{
				// This blocks until exactly rawDataLength bytes are available; a false result, for
				// example after cancellation, yields zero bytes and no callback.
				var isRead = m_soundRecorder.ReadExactly(rentedBuffer, rawDataLength, cancellationToken);
				if (!isRead)
				{
					return 0;
				}
				
				// The callback sees raw PCM before encoding, even when the return value counts
				// encoded bytes.
				onPcmRead?.Invoke(rentedBuffer, rawDataLength);
				return useEncoding ? m_codecEncoder!.Encode(rentedBuffer.AsSpan(0, rawDataLength), buffer) : rawDataLength;
			}
			finally
			{
				if (useEncoding)
				{
					ArrayPool<byte>.Shared.Return(rentedBuffer);
				}
			}
		}

		/// <summary>
		/// Writes audio data to a speaker's input audio buffer
		/// </summary>
		/// <param name="inputId">Sound source ID</param>
		/// <param name="buffer">Audio data</param>
		/// <exception cref="ApplicationException">Manager not initialized</exception>
		/// <returns>Returns true if audio data has been written to the speaker's buffer; otherwise false</returns>
		public bool Write(string inputId, Span<byte> buffer)
		{
			// Empty input returns false before the initialization check, so it never throws.
			if (buffer.IsEmpty)
			{
				return false;
			}
			
			if (!IsInitialized)
			{
				throw new ApplicationException("An instance of SoundManager must be initialized before writing");
			}

			var input = m_soundPlayer?.GetInput(inputId);
			if (input == null)
			{
				if (m_soundPlayer != null)
				{
					m_logger?.LogError("Failed to write data to a speaker. Input not found by id '{0}'", inputId);
				}

				return false;
			}

			var bytesRead = buffer.Length;

			if (!m_options.UseCodec)
			{
				input.Append(buffer);
			}
			else if (m_codecDecoders != null)
			{
				if (!m_codecDecoders.TryGetValue(inputId, out var decoder))
				{
					m_logger?.LogError("Failed to write data to a speaker. Opus decoder not found by input id {inputId}", inputId);
					return false;
				}
				
				// The decode buffer lives on the stack, so MaxDataBytes must stay small enough for
				// the thread's stack.
				Span<byte> pcmDataBuffer = stackalloc byte[decoder.MaxDataBytes];
				bytesRead = decoder.Decode(buffer, pcmDataBuffer);
				
				if (m_codecEncoder!.Aec)
				{
					// The decoded far-end audio is given to the encoder as the echo reference. Only
					// the decoded bytes are passed.
					m_codecEncoder.AddEcho(pcmDataBuffer.Slice(0, bytesRead));
				}

				input.Append(pcmDataBuffer.Slice(0, bytesRead));
			}
			else
			{
				return false;
			}

			// Only the WASAPI player is woken explicitly when new data arrives.
			if (bytesRead > 0 && m_soundPlayer is WasapiSoundPlayer wasapiSoundPlayer)
			{
				wasapiSoundPlayer.NotifyDataAvailable();
			}

			return true;
		}

		/// <summary>
		/// Gets the latency value between writing an audio buffer and playing audio from speaker
		/// </summary>
		/// <returns>Returns delay in request</returns>
		public int GetPlayingLatency(string inputId)
		{
			var bytesRequested = m_soundPlayer?.GetInput(inputId)?.Count ?? 0;
			// SampleRate times SampleSize is used as bytes per second. For example, 48000 × 2 =
			// 96000, so 9600 buffered bytes gives 100 ms.
			var bytesPerSecond = (long)m_options.SampleRate * (long)m_options.SampleSize;
			return bytesPerSecond == 0 ? 0 : (int)(bytesRequested * 1000L / bytesPerSecond);
		}

		/// <summary>
		/// Resets audio buffers used for playing
		/// </summary>
		public void ResetPlayingBuffers()
		{
			m_soundPlayer?.ClearBuffers();
		}

		/// <summary>
		/// Releases all non-memory resources
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Releases all non-memory resources
		/// </summary>
		/// <param name="disposing">Are the resources being released?</param>
		public void Dispose(bool disposing)
		{
			if (disposing)
			{
				m_soundPlayer?.Dispose();
				m_soundRecorder?.Dispose();
				m_soundSession?.Dispose();
				m_codecEncoder?.Dispose();
			}

			// The finalizer path only clears the dictionary; decoders are disposed only when
			// disposing is true.
			if (m_codecDecoders != null)
			{
				if (disposing)
				{
					foreach (var decoder in m_codecDecoders.Values)
					{
						decoder.Dispose();
					}
				}

				m_codecDecoders.Clear();
			}

			// The fields are nulled so later calls take their null branches, but IsInitialized is
			// not reset.
			m_soundPlayer = null;
			m_soundRecorder = null;
			m_soundSession = null;
		}

		#endregion

		#region protected fields

		/// <summary>
		/// Logging interface
		/// </summary>
		protected readonly ILogger m_logger;

		#endregion

		#region private fields

		/// <summary>
		/// <see cref="ICodecFactory" />
		/// </summary>
		private readonly ICodecFactory m_codecFactory;

		/// <summary>
		/// <see cref="ILoggerFactory"/>
		/// </summary>
		private readonly ILoggerFactory m_loggerFactory;
		/// <summary>
		/// <see cref="ISoundSession" />
		/// </summary>
		private ISoundSession? m_soundSession;

		/// <summary>
		/// <see cref="SoundOptions" />
		/// </summary>
		private SoundOptions m_options = null!;

		/// <summary>
		/// <see cref="ISoundPlayer" />
		/// </summary>
		private ISoundPlayer? m_soundPlayer;

		/// <summary>
		/// <see cref="ISoundRecorder" />
		/// </summary>
		private ISoundRecorder? m_soundRecorder;

		/// <summary>
		/// <see cref="ICodecEncoder" />
		/// </summary>
		private ICodecEncoder? m_codecEncoder;

		/// <summary>
		/// Codec decoders by input identifier
		/// </summary>
		private System.Collections.Generic.Dictionary<string, ICodecDecoder>? m_codecDecoders;

		#endregion
	}
}
