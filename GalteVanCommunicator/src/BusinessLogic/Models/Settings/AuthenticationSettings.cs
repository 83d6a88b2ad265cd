using System;
using System.Buffers.Binary;
using System.Text;

namespace GalteVan.Communicator.BusinessLogic.Models.Settings;

/// <summary>
/// Stores sign-in data; ToBytes and FromBytes must keep the same field order, or saved data is read
/// into the wrong fields.
/// </summary>
public readonly record struct AuthenticationSettings()
{
	public string GaltevanHost { get; init; } = null!;

	public string Name { get; init; } = null!;

	public long PhotoId { get; init; }

	public string Login { get; init; } = null!;

	public string Password { get; init; } = null!;

	public string AuthCookie { get; init; } = null!;

	public long UserId { get; init; }

	/// <summary>
	/// Сериализация. Формат:
	/// 8 байт - MagicNumber
	/// 4 байта - длина имени GaltevanHost, N - имя 
	/// 4 байта - длина имени Login, M - логин 
	/// 4 байта - длина пароля Password, P - пароль
	/// 4 байта - длина отображаемого имени Name, S - имя 
	/// 8 байт - PhotoId 
	/// 4 байта - длина AuthCookie, A - AuthCookie
	/// 8 байт - UserId
	/// </summary>
	public byte[] ToBytes()
	{
		// Byte counts are taken first so the buffer is sized exactly; UTF-8 may use several bytes
		// per character, so string length is not enough.
		var hostLength = String.IsNullOrEmpty(GaltevanHost)
            ? 0
            : m_encoding.GetByteCount(GaltevanHost);
        var loginLength = String.IsNullOrEmpty(Login)
            ? 0
            : m_encoding.GetByteCount(Login);
		var passwordLength = String.IsNullOrEmpty(Password)
            ? 0
            : m_encoding.GetByteCount(Password);
		var nameLength = String.IsNullOrEmpty(Name)
            ? 0
            : m_encoding.GetByteCount(Name);
		var authCookieLength = String.IsNullOrEmpty(AuthCookie)
            ? 0
            : m_encoding.GetByteCount(AuthCookie);
		// Example: host "ab", other strings empty gives 8 + 4+2 + 4 + 4 + 4 + 8 + 4 + 8 = 46
		// bytes.
		var rawData = new byte[m_magicNumber.Length
                               + 4 // длина GaltevanHost
                               + hostLength // GaltevanHost
                               + 4 // длина Login
                               + loginLength // Login
                               + 4 // длина Password
                               + passwordLength // Password
                               + 4 // длина Name
                               + nameLength // Name
                               + 8 // PhotoId
                               + 4 // длина AuthCookie
                               + authCookieLength // AuthCookie
                               + 8]; // UserId

		m_magicNumber.CopyTo(rawData, 0);
		var offset = m_magicNumber.Length;
		var n = 0;
		// A negative result means the string did not fit or failed to encode; the whole save then
		// yields an empty array, never partial data.
		n = AddString(rawData.AsSpan(offset), hostLength, GaltevanHost);
		if (n < 0)
		{
			return [];
		}
		offset += n;
		n = AddString(rawData.AsSpan(offset), loginLength, Login);
		if (n < 0)
		{
			return [];
		}
		offset += n;
		n = AddString(rawData.AsSpan(offset), passwordLength, Password);
		if (n < 0)
		{
			return [];
		}
		offset += n;
		n = AddString(rawData.AsSpan(offset), nameLength, Name);
		if (n < 0)
		{
			return [];
		}
		offset += n;
		// BitConverter uses the machine's byte order, while length prefixes are always
		// little-endian.
		BitConverter.TryWriteBytes(rawData.AsSpan(offset, 8), PhotoId);
		offset += 8;
		n = AddString(rawData.AsSpan(offset), authCookieLength, AuthCookie);
		if (n < 0)
		{
			return [];
		}
		offset += n;
		BitConverter.TryWriteBytes(rawData.AsSpan(offset, 8), UserId);
		offset += 8;

		return rawData;
    }

    /// <summary>
    /// Десериализация
    /// </summary>
    public static AuthenticationSettings FromBytes(ReadOnlySpan<byte> data)
    {
	    // Data holding only the header, or less, carries no fields and gives default.
	    if (data.Length <= m_magicNumber.Length)
	    {
		    return default;
	    }

	    if (!data.Slice(0, m_magicNumber.Length)
	              .SequenceEqual(m_magicNumber))
	    {
		    return default;
	    }

	    data = data.Slice(m_magicNumber.Length);

	    // An empty host returns 4, so n is never 0 here and only negative results are rejected; a
	    // missing host length makes the whole read fail.
	    var n = GetString(data, out var host);
	    if (n <= 0)
	    {
		    return default;
	    }

	    data = data.Slice(n);

	    n = GetString(data, out var login);
	    if (n < 0)
	    {
		    return default;
	    }

	    data = data.Slice(n);

	    n = GetString(data, out var password);
	    if (n < 0)
	    {
		    return default;
	    }

	    data = data.Slice(n);

	    // From the display name onward, missing or broken fields fall back to empty or zero, so
	    // shorter data still loads what it has.
	    n = GetString(data, out var displayname);
	    if (n <= 0)
	    {
		    displayname = "";
	    }
	    else
	    {
		    data = data.Slice(n);
	    }

	    long photoId;
	    if (data.Length >= 8)
	    {
		    photoId = BitConverter.ToInt64(data.Slice(0, 8));
		    data = data.Slice(8);
	    }
	    else
	    {
		    photoId = 0;
		    data = [];
	    }

	    // A zero-length cookie returns 4 and goes to the else branch, so its 4-byte prefix is
	    // skipped as expected.
	    n = GetString(data, out var authCookie);
        if (n <= 0)
        {
	        authCookie = "";
        }
        else
        {
	        data = data.Slice(n);
        }

	    long userId;
        if (data.Length >= 8)
        {
	        userId = BitConverter.ToInt64(data.Slice(0, 8));
	        data = data.Slice(8);
        }
        else
        {
	        userId = 0;
	        data = [];
        }

        return new AuthenticationSettings
        {
	        GaltevanHost = host,
            AuthCookie = authCookie,
            Login = login,
            Password = password,
            Name = displayname,
	        PhotoId = photoId,
            UserId = userId
        };
    }

    /// <summary>
    /// Добавляет строку к span.
    /// </summary>
    /// <param name="span">
    /// Массив данных.
    /// </param>
    /// <param name="valueLengthInBytes">
    /// Длина добавляемой строки (value.Length) в байтах.
    /// </param>
    /// <param name="value">
    /// Строка для добавления.
    /// </param>
    /// <returns>
    /// Возвращает количество добавленных байтов
    /// Формат добавляемых байтов:
    /// 4 байта length: длина строки N в байтах
    /// N байт data: данные строки, если N равен 0, то данных не будет
    /// </returns>
    private static int AddString(Span<byte> span, int valueLengthInBytes, string value)
    {
        // Checks room for the 4-byte length prefix plus the precomputed byte count.
        if (span.Length < 4 + valueLengthInBytes)
        {
            return -1;
        }

        if (String.IsNullOrEmpty(value))
        {
	        BinaryPrimitives.WriteInt32LittleEndian(span, 0);
            return 4;
        }

        try
        {
            // The string bytes go after the prefix first, and the prefix is written with the count
            // actually produced.
            var n = m_encoding.GetBytes(value.AsSpan(), span[4..]);
            BinaryPrimitives.WriteInt32LittleEndian(span, n);
            return 4 + n;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Получает строку из span.
    /// </summary>
    /// <param name="span">
    /// Массив данных.
    /// </param>
    /// <param name="value">
    /// Строка (может быть String.Empty)
    /// </param>
    /// <returns>
    /// Количество считанных байтов (со строкой и её длиной), либо -1 в случае ошибки
    /// </returns>
    private static int GetString(ReadOnlySpan<byte> span, out string value)
    {
        if (span.Length < 4)
        {
	        value = String.Empty;
            return -1;
        }

	    // A negative length cannot come from AddString and is treated as damaged data.
	    var length = BinaryPrimitives.ReadInt32LittleEndian(span);
        if (length < 0)
        {
	        value = String.Empty;
            return -1;
        }
        if (length == 0)
        {
	        value = String.Empty;
            return 4;
        }

        span = span[4..];
        // A length longer than the remaining data is rejected instead of reading past the end.
        if (span.Length < length)
        {
	        value = String.Empty;
            return -1;
        }

        span = span[..length];
	    value = m_encoding.GetString(span);
        return 4 + length;
    }

    /// <summary>
    /// Fixed header that marks data written by ToBytes; FromBytes rejects anything not starting
    /// with it.
    /// </summary>
    private static readonly Byte[] m_magicNumber = [
        0x57, 0x1F,
        0x30, 0xBB,
        0x60, 0xF4,
        0xD5, 0x0F ];

    private static readonly Encoding m_encoding = Encoding.UTF8;
}
