using System;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.Logging;
using GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

namespace GalteVan.Communicator.Sound.Platforms.Windows;

/// <summary>
/// The steps WasapiRenderStream and WasapiCaptureStream share: finding the endpoint of a device
/// id, activating IAudioClient2 on it and initializing a shared, event-driven PCM stream. Every
/// failed HRESULT is logged here with the step that returned it.
/// </summary>
internal static class WasapiEndpoint
{
    /// <summary>REFERENCE_TIME units (100 ns) in one millisecond.</summary>
    private const long ReferenceTimePerMillisecond = 10_000;

    /// <summary>
    /// The ids given to the streams are WinRT DeviceInformation ids
    /// ("\\?\SWD#MMDEVAPI#{0.0.0.00000000}.{guid}#{interface class}"), which wrap the endpoint id that
    /// IMMDevice::GetId returns. An endpoint id is opened directly; otherwise the active endpoint whose
    /// id the given id contains is taken, the rule VolumeService uses. An empty id means the default
    /// endpoint of <paramref name="role"/>. Returns null when nothing matches.
    /// </summary>
    public static IMMDevice? Resolve(IMMDeviceEnumerator enumerator, string? deviceId, EDataFlow dataFlow, ERole role, ILogger? logger)
    {
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            int defaultResult = enumerator.GetDefaultAudioEndpoint(dataFlow, role, out IMMDevice defaultDevice);
            if (defaultResult < 0 || defaultDevice == null)
            {
                logger?.LogError(
                    "WASAPI default {DataFlow} endpoint for role {Role} not found HRESULT={HResult:X8}",
                    dataFlow, role, defaultResult);
                return null;
            }

            return defaultDevice;
        }

        if (enumerator.GetDevice(deviceId, out IMMDevice device) >= 0 && device != null)
        {
            return device;
        }

        int enumResult = enumerator.EnumAudioEndpoints(dataFlow, DeviceState.Active, out IMMDeviceCollection devices);
        if (enumResult < 0 || devices == null)
        {
            logger?.LogError("WASAPI {DataFlow} endpoints enumeration failed HRESULT={HResult:X8}", dataFlow, enumResult);
            return null;
        }

        try
        {
            devices.GetCount(out int count);
            for (int i = 0; i < count; i++)
            {
                if (devices.Item(i, out IMMDevice candidate) < 0 || candidate == null)
                {
                    continue;
                }

                string? id = GetId(candidate);
                if (!string.IsNullOrEmpty(id) && deviceId.Contains(id, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }

                Release(candidate);
            }
        }
        finally
        {
            Release(devices);
        }

        logger?.LogError("WASAPI {DataFlow} endpoint not found for device id {DeviceId}", dataFlow, deviceId);
        return null;
    }

    /// <summary>The endpoint id of <paramref name="device"/>, or null when GetId fails.</summary>
    public static string? GetId(IMMDevice device)
    {
        return device.GetId(out string id) >= 0 ? id : null;
    }

    public static IAudioClient2? Activate(IMMDevice device, string? endpointId, ILogger? logger)
    {
        int result = device.Activate(typeof(IAudioClient2).GUID, ClsCtx.All, IntPtr.Zero, out object clientObject);
        if (result < 0 || clientObject is not IAudioClient2 client)
        {
            logger?.LogError(
                "WASAPI IAudioClient2 activation failed endpoint={EndpointId} HRESULT={HResult:X8}",
                endpointId, result);
            Release(clientObject);
            return null;
        }

        return client;
    }

    /// <summary>
    /// Sets the stream category, then initializes a shared event-driven stream in the caller's PCM
    /// format (the engine converts to and from its mix format) and hands it the event to signal.
    /// </summary>
    public static bool InitializeShared(
        IAudioClient2 client,
        WasapiAudioFormat format,
        AudioStreamCategory category,
        int bufferMilliseconds,
        EventWaitHandle bufferEvent,
        string? endpointId,
        ILogger? logger,
        out uint bufferFrames)
    {
        bufferFrames = 0;

        var properties = new AudioClientProperties
        {
            Size = (uint)Marshal.SizeOf<AudioClientProperties>(),
            IsOffload = 0,
            Category = category,
            Options = 0
        };
        if (!Succeeded(client.SetClientProperties(ref properties), "SetClientProperties", endpointId, logger))
        {
            return false;
        }

        WaveFormatEx waveFormat = format.Native;
        const AudioClientStreamFlags flags = AudioClientStreamFlags.EventCallback
            | AudioClientStreamFlags.AutoConvertPcm
            | AudioClientStreamFlags.SrcDefaultQuality;
        // Shared event-driven streams must pass a periodicity of 0; the engine uses its own period.
        int initializeResult = client.Initialize(
            AudioClientShareMode.Shared,
            flags,
            bufferMilliseconds * ReferenceTimePerMillisecond,
            0,
            ref waveFormat,
            IntPtr.Zero);
        if (!Succeeded(initializeResult, "Initialize", endpointId, logger))
        {
            return false;
        }

        if (!Succeeded(client.GetBufferSize(out bufferFrames), "GetBufferSize", endpointId, logger))
        {
            return false;
        }

        return Succeeded(
            client.SetEventHandle(bufferEvent.SafeWaitHandle.DangerousGetHandle()),
            "SetEventHandle",
            endpointId,
            logger);
    }

    /// <summary>An interface of the initialized stream (IAudioRenderClient, IAudioCaptureClient...), or null.</summary>
    public static T? GetService<T>(IAudioClient2 client, string? endpointId, ILogger? logger) where T : class
    {
        Guid serviceId = typeof(T).GUID;
        int result = client.GetService(ref serviceId, out object? service);
        if (result < 0 || service is not T typed)
        {
            logger?.LogError(
                "WASAPI GetService {Service} failed endpoint={EndpointId} HRESULT={HResult:X8}",
                typeof(T).Name, endpointId, result);
            Release(service);
            return null;
        }

        return typed;
    }

    /// <summary>Logs a failed HRESULT with its step; S_FALSE and other success codes pass.</summary>
    public static bool Succeeded(int result, string operation, string? endpointId, ILogger? logger)
    {
        if (result >= 0)
        {
            return true;
        }

        logger?.LogError(
            "WASAPI {Operation} failed endpoint={EndpointId} HRESULT={HResult:X8}",
            operation, endpointId, result);
        return false;
    }

    /// <summary>Releases a COM object's RCW; errors are ignored so cleanup always finishes.</summary>
    public static void Release(object? comObject)
    {
        if (comObject == null || !Marshal.IsComObject(comObject))
        {
            return;
        }

        try
        {
            Marshal.ReleaseComObject(comObject);
        }
        catch (Exception)
        {
            // Nothing more can be done with an object that cannot be released.
        }
    }
}
