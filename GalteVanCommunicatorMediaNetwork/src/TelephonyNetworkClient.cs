using System;
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.MediaNetwork.Telephony
{
	public class TelephonyNetworkClient : IDisposable
	{
		private const int LINE_MAX_LENGTH = 200;

		private readonly SemaphoreSlim m_sendingSemaphore;
		private readonly ILogger m_logger;
		private readonly TcpClient m_tcpClient;
		private readonly CancellationTokenSource m_cancellationTokenSource;
		private readonly NetPacketBuffer m_netPacketBuffer;
		private readonly TelephonyOptions m_options;
		private readonly byte[] m_endOfLineBuffer;

		private SslStream m_sslStream;
		private bool m_isConnectionReady;

		public TelephonyNetworkClient(ILogger<TelephonyNetworkClient> logger, TelephonyOptions telephonyOptions)
		{
			m_endOfLineBuffer = new byte[2];

			m_logger = logger;
			m_options = telephonyOptions;

			m_netPacketBuffer = new NetPacketBuffer();
			m_sendingSemaphore = new SemaphoreSlim(initialCount: 1);
			m_cancellationTokenSource = new CancellationTokenSource();
			m_tcpClient = new TcpClient { NoDelay = true };

			SocketId = m_tcpClient.Client?.Handle ?? 0;
		}

		public long SocketId { get; }

		public async Task<bool> ConnectAsync(string host, CancellationToken cancellationToken)
		{
			var localCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, m_cancellationTokenSource.Token).Token;

			try
			{
				m_logger?.LogInformation($"Connecting to GalteVan Telephony (port:'{m_options.Port}'), (socket #{SocketId})");

				if (await InitializeTcpAsync(host, m_options.Port, localCancellationToken).ConfigureAwait(continueOnCapturedContext: false) &&
					await InitializeSslStreamAsync(host, localCancellationToken).ConfigureAwait(continueOnCapturedContext: false) &&
					await SendInitialPostAsync(host, localCancellationToken).ConfigureAwait(continueOnCapturedContext: false))
				{
					_ = ReadingFromNetworkProcess(localCancellationToken);

					if (await ReadResponseHeaderAsync(localCancellationToken).ConfigureAwait(continueOnCapturedContext: false))
					{
						m_isConnectionReady = true;
						return true;
					}
				}
			}
			catch (OperationCanceledException)
			{
				m_logger?.LogWarning($"Connection to Galtevan Telephony (port:'{m_options.Port}') was canceled, (socket #{SocketId}).");
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Failed to connect to GalteVan Telephony (port:'{m_options.Port}'): {exception.Message}, (socket #{SocketId})");
			}

			Dispose();
			return false;
		}

		public async Task<int> ReadChunkAsync(byte[] chunkBuffer, CancellationToken cancellationToken)
		{
			if (!m_isConnectionReady)
				return 0;

			using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, m_cancellationTokenSource.Token);
			var localCancellationToken = linkedCancellation.Token;

			try
			{
				while (!localCancellationToken.IsCancellationRequested)
				{
					var chunkHeader = await ReadLineAsync(localCancellationToken).ConfigureAwait(continueOnCapturedContext: false);
					if (localCancellationToken.IsCancellationRequested)
						break;

					if (string.IsNullOrEmpty(chunkHeader))
					{
						m_logger?.LogError($"Received unexpected chunk header: '{chunkHeader}', (socket #{SocketId})");
						break;
					}

					if (chunkHeader == "0")
					{
						m_logger?.LogInformation($"POST-request is finished by server, (socket #{SocketId})");
						break;
					}

					if (!int.TryParse(chunkHeader, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int chunkLength))
					{
						m_logger?.LogError($"Chunk length can't be parsed: {chunkHeader}, (socket #{SocketId})");
						break;
					}

					if (chunkLength < 0 || chunkBuffer == null || chunkLength > chunkBuffer.Length)
					{
						m_logger?.LogError($"Chunk length '{chunkLength}' does not fit into the chunk buffer of {chunkBuffer?.Length ?? 0} bytes, (socket #{SocketId})");
						break;
					}

					var readCount = await m_netPacketBuffer.ReadAsync(chunkBuffer, chunkLength, localCancellationToken).ConfigureAwait(continueOnCapturedContext: false);
					if (readCount < chunkLength)
					{
						m_logger.LogError($"Length of the line after the chunk header is '{readCount}' and less than value in chunk header '{chunkLength}', (socket #{SocketId})");
						break;
					}

					if (await m_netPacketBuffer.ReadAsync(m_endOfLineBuffer, m_endOfLineBuffer.Length, localCancellationToken).ConfigureAwait(continueOnCapturedContext: false) != 2 ||
						m_endOfLineBuffer[0] != '\r' || m_endOfLineBuffer[1] != '\n')
					{
						m_logger.LogError($"Length of the line after chunk header is longer than value in the chunk header '{chunkLength}', (socket #{SocketId})");
						break;
					}

					return readCount;
				}
			}
			catch (OperationCanceledException)
			{
				m_logger?.LogTrace("Cancelled chunks reading, (socket #{0})", SocketId);
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Error while reading chunks, (socket #{SocketId})");
			}

			Dispose();
			return 0;
		}

		public async Task<bool> SendBytesAsync(ReadOnlyMemory<byte> data, CancellationToken cancellationToken, long sendId = 0, bool shouldLog = true)
		{
			long started = Stopwatch.GetTimestamp();
			long waitStarted = 0;
			long acquired = 0;
			long writeStarted = 0;
			long written = 0;
			long flushed = 0;
			long finished = 0;
			string stage = "not_ready";
			bool success = false;
			bool cancelled = false;

			try
			{
				if (!m_isConnectionReady)
					return false;

				stage = "prepare_send";
				using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
					cancellationToken,
					m_cancellationTokenSource.Token);

				var localCancellationToken = linkedCancellation.Token;
				stage = "wait_lock";
				waitStarted = Stopwatch.GetTimestamp();
				await m_sendingSemaphore.WaitAsync(localCancellationToken).ConfigureAwait(continueOnCapturedContext: false);
				acquired = Stopwatch.GetTimestamp();

				byte[] chunkBuffer = null;
				try
				{
					stage = "prepare_chunk";
					chunkBuffer = ArrayPool<byte>.Shared.Rent(data.Length + 12);

					var length = WriteChunk(chunkBuffer, data);

					stage = "write";
					writeStarted = Stopwatch.GetTimestamp();
					await m_sslStream
						.WriteAsync(chunkBuffer.AsMemory(0, length), localCancellationToken)
						.ConfigureAwait(continueOnCapturedContext: false);
					written = Stopwatch.GetTimestamp();

					stage = "flush";
					await m_sslStream.FlushAsync(localCancellationToken).ConfigureAwait(continueOnCapturedContext: false);
					flushed = finished = Stopwatch.GetTimestamp();
					stage = "completed";
					success = true;
					return true;
				}
				finally
				{
					m_sendingSemaphore.Release();

					if (chunkBuffer != null)
						ArrayPool<byte>.Shared.Return(chunkBuffer);
				}
			}
			catch (OperationCanceledException)
			{
				finished = Stopwatch.GetTimestamp();
				cancelled = true;
				m_logger?.LogTrace("Sending bytes to sslStream was cancelled, (socket #{0})", SocketId);
			}
			catch (Exception exception)
			{
				finished = Stopwatch.GetTimestamp();
				m_logger?.LogError(
					exception,
					"Failed to send {Bytes} bytes to the server, (socket #{SocketId}), send_id={SendId}, stage={Stage}",
					data.Length,
					SocketId,
					sendId,
					stage);
			}
			finally
			{
				if (finished == 0)
					finished = Stopwatch.GetTimestamp();

				double ticksToMilliseconds = 1000.0 / Stopwatch.Frequency;
				double totalMilliseconds = (finished - started) * ticksToMilliseconds;
				bool isSlow = totalMilliseconds >= 20.0;
				if (shouldLog || !success || isSlow)
				{
					m_logger?.Log(
						success && !isSlow ? LogLevel.Information : LogLevel.Warning,
						"[TelephonySend] transport: socket_id={SocketId}, send_id={SendId}, bytes={Bytes}, success={Success}, cancelled={Cancelled}, stage={Stage}, start_clock_ms={StartMs:F3}, wait_start_clock_ms={WaitStartMs:F3}, lock_clock_ms={LockMs:F3}, write_start_clock_ms={WriteStartMs:F3}, write_end_clock_ms={WriteEndMs:F3}, flush_end_clock_ms={FlushEndMs:F3}, end_clock_ms={EndMs:F3}, lock_wait_ms={WaitMs:F3}, prepare_ms={PrepareMs:F3}, write_ms={WriteMs:F3}, flush_ms={FlushMs:F3}, total_ms={TotalMs:F3}",
						SocketId,
						sendId,
						data.Length,
						success,
						cancelled,
						stage,
						started * ticksToMilliseconds,
						waitStarted * ticksToMilliseconds,
						acquired * ticksToMilliseconds,
						writeStarted * ticksToMilliseconds,
						written * ticksToMilliseconds,
						flushed * ticksToMilliseconds,
						finished * ticksToMilliseconds,
						waitStarted == 0 ? -1 : ((acquired == 0 ? finished : acquired) - waitStarted) * ticksToMilliseconds,
						acquired == 0 ? -1 : ((writeStarted == 0 ? finished : writeStarted) - acquired) * ticksToMilliseconds,
						writeStarted == 0 ? -1 : ((written == 0 ? finished : written) - writeStarted) * ticksToMilliseconds,
						written == 0 ? -1 : ((flushed == 0 ? finished : flushed) - written) * ticksToMilliseconds,
						totalMilliseconds);
				}
			}

			return false;
		}

		public void Dispose()
		{
			try
			{
				m_cancellationTokenSource.Cancel(throwOnFirstException: false);
				m_sslStream?.Dispose();
				m_tcpClient?.Dispose();
				m_netPacketBuffer?.Dispose();
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Error while disposing GalteVan client, (socket #{SocketId})");
			}
		}

		private int WriteChunk(byte[] chunkBuffer, ReadOnlyMemory<byte> data)
		{
			var chunkSizeHex = data.Length.ToString("x");

            var span = chunkBuffer.AsSpan();
			var length = Encoding.UTF8.GetBytes(chunkSizeHex.AsSpan(), span);
			Encoding.UTF8.GetBytes("\r\n".AsSpan(), span.Slice(length));
			length += "\r\n".Length;
			data.Span.CopyTo(span.Slice(length));
			length += data.Length;
			Encoding.UTF8.GetBytes("\r\n".AsSpan(), span.Slice(length));
			length += "\r\n".Length;

			return length;
		}

		private async Task<bool> InitializeTcpAsync(string host, int port, CancellationToken cancellationToken)
		{
			IPAddress[] addresses = null;
			var dnsStartedAt = Stopwatch.GetTimestamp();
			try
			{
				if (host == "devlocal.example")
				{
					addresses = [IPAddress.Parse("192.168.19.124")];
				}
				else
				{
					m_logger?.LogDebug("Telephony DNS started, (socket #{SocketId})", SocketId);
					addresses = await Dns.GetHostAddressesAsync(host, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
					m_logger?.LogDebug(
						"Telephony DNS finished in {ElapsedMs:F1}ms, addresses=[{Addresses}], (socket #{SocketId})",
						Stopwatch.GetElapsedTime(dnsStartedAt).TotalMilliseconds,
						string.Join(",", addresses?.Select(address => address.ToString()) ?? Enumerable.Empty<string>()),
						SocketId);
				}
			}
			catch (OperationCanceledException)
			{
				m_logger?.LogWarning(
					"Request DNS for GalteVan Telephony was canceled after {ElapsedMs:F1}ms, (socket #{SocketId})",
					Stopwatch.GetElapsedTime(dnsStartedAt).TotalMilliseconds,
					SocketId);
				return false;
			}
			catch (Exception exception)
			{
				m_logger?.LogError(
					exception,
					"Failed to request DNS for GalteVan Telephony after {ElapsedMs:F1}ms, socketError={SocketError}, nativeError={NativeError}, (socket #{SocketId})",
					Stopwatch.GetElapsedTime(dnsStartedAt).TotalMilliseconds,
					(exception as SocketException)?.SocketErrorCode,
					(exception as SocketException)?.NativeErrorCode,
					SocketId);
				return false;
			}

			if (addresses == null || addresses.Length == 0)
			{
				m_logger?.LogError($"Failed to request DNS for GalteVan Telephony, (socket #{SocketId})");
				return false;
			}

			var address = addresses.First();
			m_logger?.LogTrace($"Select IP address '{address}' for GalteVan Telephony, (socket #{SocketId})");

			try
			{
				await m_tcpClient.ConnectAsync(address, port, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			}
			catch (OperationCanceledException)
			{
				m_logger?.LogWarning($"Connection to Galtevan Telephony was canceled, (socket #{SocketId})");
				return false;
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Failed to connect to Galtevan Telephony, (socket #{SocketId})");
				return false;
			}

			m_logger?.LogInformation(
				"Connected to GalteVan Telephony, (socket #{SocketId}), local_endpoint={LocalEndpoint}, remote_endpoint={RemoteEndpoint}, no_delay={NoDelay}",
				SocketId,
				m_tcpClient.Client.LocalEndPoint,
				m_tcpClient.Client.RemoteEndPoint,
				m_tcpClient.NoDelay);

			return true;
		}

		private async Task<bool> InitializeSslStreamAsync(string host, CancellationToken cancellationToken)
		{
			try
			{
				m_sslStream = new SslStream(m_tcpClient.GetStream(), leaveInnerStreamOpen: false, ValidateServerCertificate);
				var sslClientAuthenticationOptions = new SslClientAuthenticationOptions
				{
					TargetHost = host
				};

				await m_sslStream.AuthenticateAsClientAsync(sslClientAuthenticationOptions, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
				m_logger?.LogTrace($"Network stream is open, (socket #{SocketId})");
				return true;
			}
			catch (OperationCanceledException)
			{
				m_logger?.LogTrace($"Initialization of ssl connection was cancelled, (socket #{SocketId})");
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Failed to open Network stream to GalteVan Telephony, (socket #{SocketId})");
			}

			return false;
		}

		private async Task<bool> SendInitialPostAsync(string host, CancellationToken cancellationToken)
		{
			try
			{
				var initialPost = $"POST /telephony/gateway HTTP/1.1\r\nHost: {host}\r\nContent-Type: application/octet-stream\r\nTransfer-Encoding: chunked\r\n\r\n";

				var messageAsByteArray = Encoding.UTF8.GetBytes(initialPost);
				await m_sslStream.WriteAsync(messageAsByteArray, 0, messageAsByteArray.Length, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
				await m_sslStream.FlushAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
				m_logger?.LogTrace("Initial POST request was sent, (socket #{0})", SocketId);
				return true;
			}
			catch (OperationCanceledException)
			{
				m_logger?.LogTrace($"Sending initial POST request was cancelled, (socket #{SocketId})");
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Failed to send initial POST request, (socket #{SocketId})");
			}

			return false;
		}

		private async Task ReadingFromNetworkProcess(CancellationToken cancellationToken)
		{
			var buffer = ArrayPool<byte>.Shared.Rent((int)m_options.MaxPacketLength);

			try
			{
				while (!cancellationToken.IsCancellationRequested)
				{
					var packetLength = 0;
					try
					{
						packetLength = await m_sslStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
					}
					catch (OperationCanceledException)
					{
						m_logger?.LogTrace($"Reading from network was cancelled, (socket #{SocketId})");
						break;
					}
					catch (System.IO.IOException exception)
					{
						if (!m_tcpClient.Connected)
						{
							m_logger?.LogInformation($"Galtevan telephony server has closed the connection, (socket #{SocketId})");
						}
						else
						{
							m_logger?.LogError(exception, $"Failed to read from the network stream, (socket #{SocketId})");
						}
						break;
					}

					if (packetLength == 0)
					{
						m_logger?.LogInformation($"Galtevan telephony server has closed the connection, (socket #{SocketId})");
						break;
					}

					var packet = NetPacket.Create(packetLength);
					packet.CopyFrom(buffer.AsSpan(0, packetLength));

					m_netPacketBuffer.Append(packet);
					Array.Clear(buffer, 0, packetLength);
				}
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Failed to read from the network stream, (socket #{SocketId})");
			}
			finally
			{
				ArrayPool<byte>.Shared.Return(buffer);
			}

			Dispose();
		}

		private async Task<bool> ReadResponseHeaderAsync(CancellationToken cancellationToken)
		{
			var serverResponse = await ReadLineAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
			if (string.IsNullOrEmpty(serverResponse))
				return false;

			m_logger?.LogTrace("Received HTTP response from the server: '{0}', (socket #{1})", serverResponse, SocketId);
			if (!serverResponse.StartsWith("HTTP/1.0 200 ") && !serverResponse.StartsWith("HTTP/1.1 200 "))
			{
				m_logger?.LogError($"Received unexpected HTTP response '{serverResponse}', (socket #{SocketId})");
				return false;
			}

			do
			{
				serverResponse = await ReadLineAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
				if (serverResponse == null)
					return false;

				m_logger?.LogTrace("Received HTTP header '{0}' from the server, (socket #{1})", serverResponse, SocketId);
			}
			while (serverResponse != string.Empty);

			return true;
		}

		private async Task<string> ReadLineAsync(CancellationToken cancellationToken)
		{
			var lineBuffer = ArrayPool<byte>.Shared.Rent(LINE_MAX_LENGTH);
			var charBuffer = new byte[1];
			var index = 0;

			try
			{
				while (index < LINE_MAX_LENGTH && !cancellationToken.IsCancellationRequested)
				{
					if (await m_netPacketBuffer.ReadAsync(charBuffer, 1, cancellationToken).ConfigureAwait(continueOnCapturedContext: false) == 0)
						return null;

					charBuffer.CopyTo(lineBuffer.AsSpan(index, 1));
					index++;

					if (index >= 2 && lineBuffer[index - 2] == '\r' && lineBuffer[index - 1] == '\n')
						return Encoding.UTF8.GetString(lineBuffer.AsSpan(0, index - 2)); //ignore \r\n at the end
				}

				if (index >= LINE_MAX_LENGTH)
					m_logger?.LogError($"Received an unexpectedly long line from the server, length is greater than {LINE_MAX_LENGTH} bytes, (socket #{SocketId})");
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Error while reading line, (socket #{SocketId})");
			}

			return null;
		}

		private bool ValidateServerCertificate(
			object sender,
			System.Security.Cryptography.X509Certificates.X509Certificate certificate,
			System.Security.Cryptography.X509Certificates.X509Chain chain,
			SslPolicyErrors sslPolicyErrors)
		{
			try
			{
				var remoteAddress = (m_tcpClient?.Client?.RemoteEndPoint as IPEndPoint)?.Address;
				var remoteHost = remoteAddress is { AddressFamily: AddressFamily.InterNetworkV6, IsIPv4MappedToIPv6: true }
					? remoteAddress.MapToIPv4().ToString()
					: remoteAddress?.ToString();
#if DEBUG
				if (remoteHost == "test-server.example" ||
					remoteHost == "192.168.19.124")
				{
					return true;
				}
#endif
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, $"Failed to validate server certificate for telephony, (socket #{SocketId})");
			}

			return sslPolicyErrors == SslPolicyErrors.None;
		}
	}
}
