/*
 * Runs a challenge check with a shared session key given as a hex string. On the client side,
 * GetNetSessionAuthorize stores the key bytes and fills a 16-byte challenge with random data. The
 * server side checks the request and AES-encrypts the received challenge with its stored key. The
 * client then decrypts the reply and compares it with its own challenge. CreateAes uses the key
 * kept in m_sessionKeyBytes, which is set only by GetNetSessionAuthorize. So
 * GetNetSessionAuthorize must run first on this instance, and its challenge must stay unchanged
 * until the reply is checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages.Enums;

namespace GalteVan.Communicator.MediaNetwork.Telephony
{
	public class TelephonySessionAuthenticator
	{
		private readonly ILogger m_logger;
		private readonly ITelephonySessionKeyAccessor m_sessionKeyAccessor;
		private readonly TelephonyOptions m_options;
		/// <summary>
		/// The challenge sent in the request; ProcessSessionAuthorizeResponse compares the
		/// decrypted reply with it, so it must not change in between.
		/// </summary>
		private readonly byte[] m_testData;
		/// <summary>
		/// Written by GetNetSessionAuthorize and read by every CreateAes call.
		/// </summary>
		private byte[] m_sessionKeyBytes;

		public TelephonySessionAuthenticator(ILogger<TelephonySessionAuthenticator> logger, ITelephonySessionKeyAccessor sessionKeyAccessor, TelephonyOptions options)
		{
			m_logger = logger;
			m_options = options;
			m_sessionKeyAccessor = sessionKeyAccessor;
			m_testData = new byte[16];
		}

		#region Client related

		public async Task<NetSessionAuthorize> GetNetSessionAuthorize(long currentUserId, ushort communicatorVersion, CancellationToken cancellationToken)
		{
			try
			{
				string telephonySessionKey = await m_sessionKeyAccessor.GetTelephonySessionKeyAsync(cancellationToken).ConfigureAwait(false);
				// A null or empty key ends the handshake before any state changes.
				if (string.IsNullOrEmpty(telephonySessionKey))
				{
					return null;
				}

				m_sessionKeyBytes = HexStringToByteArray(telephonySessionKey);

				var sessionAuthorize = new NetSessionAuthorize();
				sessionAuthorize.ProtocolVersion = m_options.ProtocolVersion;
				sessionAuthorize.UserId = currentUserId;
				sessionAuthorize.CommunicatorVersion = communicatorVersion;
				sessionAuthorize.OperationSystem = GetOperationSystemId();
				// A new random challenge for each request replaces the previous one, so only a
				// reply to the latest request can match.
				RandomNumberGenerator.Fill(m_testData);
				m_testData.CopyTo(sessionAuthorize.Test, 0);
				return sessionAuthorize;
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, "Error while initializing NetSessionAuthorize: " + exception.Message);
			}

			return null;
		}

		private byte GetOperationSystemId()
		{
			// Always reports 0, both in requests and in responses.
			return 0;
		}

		#endregion

		#region Server related

		public NetSessionAuthorizeResponse ProcessSessionAuthorize(NetSessionAuthorize sessionAuthorize, ushort communicatorVersion, string host)
		{
			try
			{
				if (sessionAuthorize.ProtocolVersion != m_options.ProtocolVersion)
				{
					m_logger?.LogError($"Received message 'SESSION AUTHORIZE' from GalteVan Telephony connection with invalid network protocol version: {sessionAuthorize.ProtocolVersion}, current: {m_options.ProtocolVersion}");
					return null;
				}

				// The request must carry a zero UserId; any other value drops it with null.
				if (sessionAuthorize.UserId != 0)
				{
					m_logger?.LogError($"Received message 'SESSION AUTHORIZE' from GalteVan Telephony connection, dropped, user id is not empty:{sessionAuthorize.UserId}");
					return null;
				}

				m_logger?.LogInformation("Received message 'SESSION AUTHORIZE' from GalteVan Telephony connection");

				var sessionAuthorizeResponse = new NetSessionAuthorizeResponse();
				sessionAuthorizeResponse.CommunicatorVersion = communicatorVersion;
				sessionAuthorizeResponse.IpAddresses = GetIpList();
				sessionAuthorizeResponse.OperationSystem = GetOperationSystemId();

				using var aes = CreateAes();

				// The challenge is 16 bytes, exactly one AES block, so ECB with zero padding makes
				// a 16-byte result with no extra padding.
				aes.CreateEncryptor().TransformFinalBlock(sessionAuthorize.Test, 0, sessionAuthorize.Test.Length).CopyTo(sessionAuthorizeResponse.TestEncrypted, 0);
				return sessionAuthorizeResponse;
			}
			catch (Exception ex)
			{
				m_logger?.LogError(ex, "Error in ProcessSessionAuthorize: " + ex.Message);
			}

			return null;
		}

		public bool ProcessSessionAuthorizeResponse(NetSessionAuthorizeServerResponse sessionAuthorizeServerResponse, string host)
		{
			try
			{
				if (sessionAuthorizeServerResponse.ResultCode == NetResult.SessionNotFound)
				{
					m_logger?.LogError($"Received message 'SESSION AUTHORIZE RESPONSE' from GalteVan Telephony connection with result SESSION_NOT_FOUND, need to request session again");
					return false;
				}

				if (sessionAuthorizeServerResponse.ResultCode != NetResult.Ok)
				{
					m_logger?.LogError($"Received message 'SESSION AUTHORIZE RESPONSE' from GalteVan Telephony connection with result error #{sessionAuthorizeServerResponse.ResultCode}");
					return false;
				}

				using var aes = CreateAes();
				var dataCrypted = sessionAuthorizeServerResponse.TestCrypted;
				// Zero padding is not removed on decryption, so a 16-byte challenge comes back
				// only from a 16-byte reply; any other length fails the comparison below.
				var dataDecrypted = aes.CreateDecryptor().TransformFinalBlock(dataCrypted, 0, dataCrypted.Length);
				if (!m_testData.SequenceEqual(dataDecrypted))
				{
					m_logger?.LogError("Received message 'SESSION AUTHORIZE RESPONSE' from GalteVan Telephony connection - WARNING!!! Hacking attempt, invalid test key");
					return false;
				}

				m_logger?.LogInformation("Received message 'SESSION AUTHORIZE RESPONSE' from GalteVan Telephony connection");
				return true;
			}
			catch (Exception exception)
			{
				m_logger?.LogError(exception, "Error in NetSessionAuthorizeServerResponse: " + exception.Message);
			}

			return false;
		}

		private Aes CreateAes()
		{
			var aes = Aes.Create();
			// The key length is half the hex length: 32 hex characters give an AES-128 key and 64
			// give AES-256. Other lengths make the Key setter throw, which the callers catch and
			// log.
			aes.Key = m_sessionKeyBytes;
			aes.Mode = CipherMode.ECB;
			aes.Padding = PaddingMode.Zeros;
			return aes;
		}

		private List<NetIpAddress> GetIpList()
		{
			var adapters = NetworkInterface.GetAllNetworkInterfaces();
			var addrInfoList = new List<NetIpAddress>();
			foreach (var adapter in adapters)
			{
				if (adapter.Supports(NetworkInterfaceComponent.IPv4) && adapter.OperationalStatus == OperationalStatus.Up)
				{
					foreach (var unicastIpAddressInformation in adapter.GetIPProperties().UnicastAddresses)
					{
						if (unicastIpAddressInformation.Address.AddressFamily == AddressFamily.InterNetwork)
						{
							// GetAddressBytes returns network order; reading those bytes in host
							// order and then converting back puts the first octet of a.b.c.d in
							// the highest byte of Ip.
							var ipAddressInt = BitConverter.ToInt32(unicastIpAddressInformation.Address.GetAddressBytes());

							addrInfoList.Add(new NetIpAddress() {
								Ip = unchecked((uint) IPAddress.NetworkToHostOrder(ipAddressInt)),
								Port = unchecked((uint) m_options.Port)
							});
						}
					}
				}
			}

			return addrInfoList;
		}

		private static byte[] HexStringToByteArray(string hex)
		{
			// An odd-length string drops its last character; for example, 5 characters give 2
			// bytes. A character that is not hex makes byte.Parse throw.
			var NumberChars = hex.Length / 2;
			var bytes = new byte[NumberChars];

			for (var i = 0; i < bytes.Length; i++)
			{
				bytes[i] = byte.Parse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
			}

			return bytes;
		}

		#endregion
	}
}
