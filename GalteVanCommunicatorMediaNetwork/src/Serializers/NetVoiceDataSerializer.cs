using Microsoft.Extensions.Logging;

using GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;
using GalteVan.Communicator.MediaNetwork.Telephony.NetMessages;

namespace GalteVan.Communicator.MediaNetwork.Telephony.Serializers;

/// <summary>
/// Serializer for voice packets: the connection info header comes first, and the voice payload
/// fills the rest of the frame.
/// </summary>
internal class NetVoiceDataSerializer(ILogger<NetVoiceDataSerializer> logger) : INetMessageSerializer<NetVoiceData>
{
    private readonly ILogger m_logger = logger;

    /// <summary>
    /// Десериализация сетевой команды (из массива байтов в объект).
    /// </summary>
    /// <param name="buffer">Массив байтов с идущими друг за другом параметрами команды.</param>
    /// <param name="index">Индекс последнего десериализованного байта.</param>
    /// <returns>Объект команды или null, если ошибка при десериализации.</returns>
    public NetVoiceData? Deserialize(Span<byte> buffer, out int index)
    {
        // Callers get index 0 on every failure path, so they can tell a rejected frame from a
        // parsed one.
        index = 0;

        try
        {
            NetVoiceData netVoiceData = new();

            Deserializer deserializer = new(buffer);

            // The header is read before the payload, so the payload's slice starts wherever the
            // header read stopped.
            netVoiceData.ConnectionInfo = deserializer.GetConnectionInfo();
            // Everything after the header is taken as payload, because the frame carries no length
            // field for it. The Data setter copies these bytes into a pooled array, so the message
            // does not keep a reference to the caller's buffer.
            netVoiceData.Data = buffer[deserializer.Index..];

            // The message is returned only when the reader reports its reads as valid; otherwise
            // the method falls through and returns null.
            if (deserializer.IsValid)
            {
                index = deserializer.Index;
                return netVoiceData;
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged and swallowed, so a malformed packet yields null instead of an
            // exception.
            m_logger?.LogError(ex, "Failed deserialization of NetVoiceData");
        }
        index = 0;
        return null;
    }

    /// <summary>
    /// Получение расчётной длины команды в байтах.
    /// </summary>
    public int GetSize(NetVoiceData message)
    {
        // 16 is the connection info header: two 8-byte longs, CallId and ConnectionId. For
        // example, a 160-byte payload gives 176 bytes.
        return 16 +
               message.Data.Length;
    }

    /// <summary>
    /// Сериализация сетевой команды (из объекта в массив байтов).
    /// </summary>
    /// <param name="message">Объект команды.</param>
    /// <param name="buffer">Массив байтов.</param>
    public int Serialize(NetVoiceData message, Span<byte> buffer)
    {
        try
        {
            // Each Write returns a copy of this ref struct, so the chain's result must be used to
            // read the final index.
            Serializer netVoiceDataSerializer = new(buffer);

            Serializer mainSerializer = netVoiceDataSerializer
                .Write(message.ConnectionInfo)
                .Write(message.Data);

            // Index is 0 if any write overflowed the buffer or got an empty payload, so a 0 return
            // means nothing usable was written.
            return mainSerializer.Index;
        }
        catch (Exception ex)
        {
            m_logger?.LogError(ex, "Failed serialization of NetVoiceData");
        }
        // 0 here keeps the same meaning as a failed write: no bytes are usable.
        return 0;
    }
}
