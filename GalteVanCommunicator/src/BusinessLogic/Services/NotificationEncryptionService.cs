/*
 * Decrypts notification payloads: the key and the content arrive as hex strings, and the content
 * is decrypted with AES in ECB mode with zero padding. GetNotificationIdentifier joins a module id
 * and a record id, so 19 and 42 give "19_42".
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace GalteVan.Communicator.BusinessLogic.Services;

public class NotificationEncryptionService
{
    public const string REMOTE_NOTIFICATIONS_ENCRYPTION_KEY = nameof(REMOTE_NOTIFICATIONS_ENCRYPTION_KEY);

    /// <summary>
    /// Data identificator.
    /// </summary>
    public string GetNotificationIdentifier(int moduleId, long recordId) => $"{moduleId}_{recordId}";

    public byte[] DecryptData(string key, string content)
    {
        byte[] keyBytes = Convert.FromHexString(key);
        return DecryptData(keyBytes, content);
    }

    public byte[] DecryptData(byte[] keyBytes, string content)
    {
        byte[] encryptedBytes = Convert.FromHexString(content);
        using Aes aes = Aes.Create();
        // The key must decode to 16, 24 or 32 bytes, or this assignment throws.
        aes.Key = keyBytes;
        aes.Mode = CipherMode.ECB;
        aes.Padding = PaddingMode.Zeros;

        // Zero padding is not stripped on decryption, so the output is as long as the ciphertext
        // and may end in zero bytes. The content must be a whole number of 16-byte blocks.
        return aes.CreateDecryptor().TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
    }
}
