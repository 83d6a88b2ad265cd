namespace GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

/// <summary>EDataFlow (mmdeviceapi.h): the direction of an audio endpoint.</summary>
internal enum EDataFlow
{
    /// <summary>eRender: a speaker (audio flows from the application to the device).</summary>
    Render = 0,

    /// <summary>eCapture: a microphone (audio flows from the device to the application).</summary>
    Capture = 1
}
