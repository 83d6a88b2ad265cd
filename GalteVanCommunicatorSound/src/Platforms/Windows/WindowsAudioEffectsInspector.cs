/*
 * Queries a WASAPI audio client for optional COM services and logs what they report. When AEC is
 * requested, it gets the echo cancellation control, points it at the render endpoint if an id is
 * given, and logs the outcome. It then gets the effects manager, reads its effect array and logs
 * each effect's name and state. Every COM object obtained is released in a finally block, and the
 * effect array is freed with FreeCoTaskMem.
 */
using Microsoft.Extensions.Logging;

using System;
using System.Runtime.InteropServices;

using GalteVan.Communicator.Sound.Platforms.Windows.Mmdeviceapi;

namespace GalteVan.Communicator.Sound.Platforms.Windows;

/// <summary>
/// Логирует фиксированные эффекты, которые Windows уже применила к capture-потоку.
/// Эта диагностика не изменяет состояние WASAPI client.
/// </summary>
internal static class WindowsAudioEffectsInspector
{
    /// <summary>
    /// Never throws: any exception from the inspection, including an offset overflow, is logged as
    /// a warning and capture continues.
    /// </summary>
    public static void Inspect(IAudioClient2 client, bool useAec, string? renderEndpointId, ILogger? logger)
    {
        try
        {
            InspectAvailableEffects(client, useAec, renderEndpointId, logger);
        }
        catch (Exception e)
        {
            logger?.LogWarning(e, "WASAPI capture effects inspection failed without stopping capture");
        }
    }

    private static void InspectAvailableEffects(IAudioClient2 client, bool useAec, string? renderEndpointId, ILogger? logger)
    {
        if (useAec)
        {
            var aecControlId = typeof(IAcousticEchoCancellationControl).GUID;
            // GetService returns an HRESULT, where negative values mean failure; the returned
            // object must also cast to the expected COM interface.
            int aecControlResult = client.GetService(ref aecControlId,
                out object? aecControlInterface);
            if (aecControlResult >= 0 &&
                aecControlInterface is IAcousticEchoCancellationControl aecControl)
            {
                try
                {
                    bool endpointConfigured = false;
                    int endpointResult = 0;
                    // Without a render endpoint id nothing is set, and the log shows
                    // configured=false with result 0.
                    if (!string.IsNullOrEmpty(renderEndpointId))
                    {
                        endpointResult = aecControl.SetEchoCancellationRenderEndpoint(renderEndpointId);
                        endpointConfigured = endpointResult >= 0;
                    }

                    logger?.LogInformation(
                        "WASAPI AEC endpoint control available=true configured={Configured} renderEndpoint={EndpointId} result={HResult:X8}",
                        endpointConfigured,
                        renderEndpointId,
                        endpointResult);
                }
                finally
                {
                    // Released in finally so the COM reference is dropped even if logging throws.
                    Marshal.ReleaseComObject(aecControl);
                }
            }
            else
            {
                logger?.LogInformation(
                    "WASAPI AEC endpoint control available=false HRESULT={HResult:X8}",
                    aecControlResult);
            }
        }

        var serviceId = typeof(IAudioEffectsManager).GUID;
        int serviceResult = client.GetService(ref serviceId, out object? serviceInterface);
        // A missing effects manager ends the inspection after logging; the AEC step above has
        // already run by then.
        if (serviceResult < 0 ||
            serviceInterface is not IAudioEffectsManager effectsManager)
        {
            logger?.LogInformation(
                "WASAPI capture effects inspection unavailable HRESULT={HResult:X8}",
                serviceResult);
            return;
        }

        try
        {
            // On success, effects points to a native array of count AudioEffect structs, which
            // this code must free.
            int effectsResult = effectsManager.GetAudioEffects(out nint effects, out uint count);
            if (effectsResult < 0)
            {
                logger?.LogInformation(
                    "WASAPI capture effects inspection failed HRESULT={HResult:X8}",
                    effectsResult);
                return;
            }

            try
            {
                int itemSize = Marshal.SizeOf<AudioEffect>();
                for (uint index = 0; index < count; index++)
                {
                    // Each item sits at effects + index * itemSize; checked makes an offset that
                    // is too large throw instead of wrapping.
                    nint item = IntPtr.Add(effects, checked((int)index * itemSize));
                    AudioEffect effect = Marshal.PtrToStructure<AudioEffect>(item);
                    logger?.LogInformation(
                        "WASAPI capture effect={Effect} state={State}",
                        GetName(effect.Id),
                        effect.State);
                }

                if (count == 0)
                {
                    logger?.LogInformation("WASAPI capture effects: none reported");
                }
            }
            finally
            {
                // The array is freed only when one was returned.
                if (effects != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(effects);
                }
            }
        }
        finally
        {
            Marshal.ReleaseComObject(effectsManager);
        }
    }

    private static string GetName(Guid id)
    {
        if (id == AcousticEchoCancellation)
        {
            return "Acoustic Echo Cancellation";
        }

        if (id == NoiseSuppression)
        {
            return "Noise Suppression";
        }

        if (id == DeepNoiseSuppression)
        {
            return "Deep Noise Suppression";
        }

        if (id == AutomaticGainControl)
        {
            return "Automatic Gain Control";
        }

        // Effect ids that match none of the known ones are logged as their GUID text.
        return id.ToString();
    }

    private static readonly Guid AcousticEchoCancellation =
        new("6f64adbe-8211-11e2-8c70-2c27d7f001fa");
    private static readonly Guid NoiseSuppression =
        new("6f64adbf-8211-11e2-8c70-2c27d7f001fa");
    private static readonly Guid AutomaticGainControl =
        new("6f64adc0-8211-11e2-8c70-2c27d7f001fa");
    private static readonly Guid DeepNoiseSuppression =
        new("6f64add0-8211-11e2-8c70-2c27d7f001fa");
}
