using System.Runtime.InteropServices;
using GalteVan.Communicator.Platforms.Windows.WinApi;

namespace GalteVan.Communicator.Platforms.Windows.VirtualWindows;

/// <summary>
/// Класс для работы с сообщениями окон Windows.
/// </summary>
public static class WindowMessageHelper
{
    /// <summary>
    /// Tag in dwData so the receiver can tell argument messages apart.
    /// </summary>
    public const nint DATA_ARGUMENT = 0x100;

    /// <summary>
    /// Приводит строку в двоичный массив и передает его в дескриптор окна.
    /// </summary>
    /// <param name="windowHandle">Дескриптор окна, куда необходимо передать сообщение.</param>
    /// <param name="value">Сообщение.</param>
    public static void SendArgument(nint windowHandle, string value)
    {
        // Empty strings are not sent.
        if (string.IsNullOrEmpty(value))
            return;

        COPYDATASTRUCT cds = new COPYDATASTRUCT
        {
            dwData = DATA_ARGUMENT,
            cbData = value.Length + 1, //  +1 под конец строки
            lpData = Marshal.StringToHGlobalAnsi(value)
        };

        const uint WM_COPYDATA = 0x004A;
        // SendMessage blocks until the target processes WM_COPYDATA, which lets the system copy
        // the buffer across processes.
        User32.SendMessage(windowHandle, WM_COPYDATA, nint.Zero, ref cds);
    }
}
