using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.BusinessLogic.Helpers;

namespace GalteVan.Communicator.BusinessLogic.Services;

public class CryptoService(IServiceProvider serviceProvider, ILogger<CryptoService> logger)
{
    public const int BLOCK_SIZE = 16;
    private byte[] m_aesKey = null!;
    private readonly byte[] m_defaultAesIV = [0xae, 0xab, 0x6d, 0x3d, 0x02, 0xb0, 0x25, 0xe9, 0x93, 0xb2, 0x84, 0x3a, 0xeb, 0x45, 0xf8, 0x41];
    private readonly IServiceProvider m_serviceProvider = serviceProvider;
    private readonly ILogger m_logger = logger;

    public void Initialize()
    {
        var keySalt = GetKeySalt();
        m_aesKey = SHA256.HashData(keySalt);
        m_logger?.LogInformation("Initialized crypto service");
    }

    public byte[]? Encrypt(ReadOnlySpan<byte> data, PaddingMode paddingMode = PaddingMode.PKCS7)
    {
        try
        {
            using var aes = Aes.Create();
            aes.Key = m_aesKey;
            return aes.EncryptCbc(data, m_defaultAesIV, paddingMode);

        }
        catch (Exception ex)
        {
            m_logger.LogError("Failed to encrypt. " + ex.Message);
            return null;
        }
    }

    public int Encrypt(ReadOnlySpan<byte> data, ReadOnlySpan<byte> iv, Span<byte> destination, PaddingMode paddingMode = PaddingMode.PKCS7)
    {
        try
        {
            using var aes = Aes.Create();
            aes.Key = m_aesKey;
            return aes.EncryptCbc(data, iv, destination, paddingMode);

        }
        catch (Exception ex)
        {
            m_logger.LogError("Failed to encrypt. " + ex.Message);
            return 0;
        }
    }

    public int Encrypt(ReadOnlySpan<byte> data, Span<byte> destination, PaddingMode paddingMode = PaddingMode.PKCS7)
    {
        return Encrypt(data, m_defaultAesIV, destination, paddingMode);
    }

    public byte[]? Decrypt(ReadOnlySpan<byte> data, PaddingMode paddingMode = PaddingMode.PKCS7)
    {
        try
        {
            using var aes = Aes.Create();
            aes.Key = m_aesKey;
            return aes.DecryptCbc(data, m_defaultAesIV, paddingMode);
        }
        catch (Exception ex)
        {
            m_logger.LogError("Failed to decrypt. " + ex.Message);
            return null;
        }
    }

    public int Decrypt(ReadOnlySpan<byte> data, ReadOnlySpan<byte> iv, Span<byte> destination, PaddingMode paddingMode = PaddingMode.PKCS7)
    {
        try
        {
            using var aes = Aes.Create();
            aes.Key = m_aesKey;
            return aes.DecryptCbc(data, iv, destination, paddingMode);
        }
        catch (Exception ex)
        {
            m_logger.LogError("Failed to decrypt. " + ex.Message);
            return 0;
        }
    }

    public int Decrypt(ReadOnlySpan<byte> data, Span<byte> destination, PaddingMode paddingMode = PaddingMode.PKCS7)
    {
            return Decrypt(data, m_defaultAesIV, destination, paddingMode);
    }

    private byte[] GetKeySalt()
    {
        var initialSalt = System.Text.Encoding.UTF8.GetBytes(DirectoryHelper.AppDataDirectory);
        var sid = Array.Empty<byte>();
#if WINDOWS
        var systemProductName = Array.Empty<byte>();
        var systemManufacturer = Array.Empty<byte>();

        var currentUserSid = System.Security.Principal.WindowsIdentity.GetCurrent()?.User;
        if (currentUserSid != null && currentUserSid.BinaryLength > 0)
        {
            sid = new byte[currentUserSid.BinaryLength];
            currentUserSid.GetBinaryForm(sid, 0);
        }

        Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation deviceInformation;
        try
        {
            deviceInformation = new Windows.Security.ExchangeActiveSyncProvisioning.EasClientDeviceInformation();
        }
        catch
        {
            m_logger?.LogError("Failed to generate the device identification.");
            return [.. sid, .. initialSalt];
        }

        try { systemProductName = string.IsNullOrEmpty(deviceInformation.SystemProductName) ? [] : System.Text.Encoding.UTF8.GetBytes(deviceInformation.SystemProductName); }
        catch { m_logger?.LogError("Failed to get the device product name"); }

        try { systemManufacturer = string.IsNullOrEmpty(deviceInformation.SystemManufacturer) ? [] : System.Text.Encoding.UTF8.GetBytes(deviceInformation.SystemManufacturer); }
        catch { m_logger?.LogError("Failed to get the device manufacturer"); }

        return [.. sid, .. systemProductName, .. systemManufacturer, .. initialSalt];
#else
        // The user SID and the device information exist only on Windows.
        return [.. sid, .. initialSalt];
#endif
    }
}
