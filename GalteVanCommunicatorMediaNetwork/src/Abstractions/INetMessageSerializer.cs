namespace GalteVan.Communicator.MediaNetwork.Telephony.Abstractions;

/// <summary>
/// Serializer contract for one message type. Implementations return 0 or null on failure instead of
/// throwing.
/// </summary>
public interface INetMessageSerializer<T> where T : INetMessage, new()
{
    /// <summary>
    /// Сериализация сетевой команды (из объекта в массив байтов).
    /// </summary>
    /// <param name="command">Объект команды.</param>
    /// <param name="buffer">Массив байтов.</param>
    /// <returns>Длина массива байтов, после сериализации.</returns>
    int Serialize(T command, Span<byte> buffer);
    
    /// <summary>
    /// Десериализация сетевой команды (из массива байтов в объект).
    /// </summary>
    /// <param name="buffer">Массив байтов с идущими друг за другом параметрами команды.</param>
    /// <param name="index">Индекс последнего десериализованного байта.</param>
    /// <returns>Объект команды.</returns>
    T Deserialize(Span<byte> buffer, out int index);
    
    /// <summary>
    /// Получение расчётной длины команды в байтах.
    /// </summary>
    int GetSize(T command);
}
