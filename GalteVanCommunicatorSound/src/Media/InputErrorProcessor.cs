/*
 * Counts consecutive read failures for one audio input and stops the input once the count reaches
 * the limit. Every failure is passed to the callback, and Success resets the count.
 */
using System;

using GalteVan.Communicator.Sound.Abstractions;

namespace GalteVan.Communicator.Sound.Media;

internal class InputErrorProcessor(ISoundAudioInput input, Action<AudioInputReadError>? onFailure = null, byte maxConsecutiveErrorCount = 5)
    : IInputErrorProcessor
{
    private readonly ISoundAudioInput m_input = input;
    private readonly byte m_maxConsecutiveErrorCount = maxConsecutiveErrorCount;
    private Action<AudioInputReadError>? m_onFailure = onFailure;
    private byte m_consecutiveErrorCount;

    public void Failure(Exception e, string? message = null, bool isStopped = false)
    {
        if (string.IsNullOrEmpty(message))
        {
            message = e.Message;
        }

        m_consecutiveErrorCount++;
        // With the default limit, the fifth failure in a row triggers Stop. Only a successful stop
        // resets the count and marks the report as stopped. No stop is tried when the caller
        // already reports the input as stopped.
        if (!isStopped && m_consecutiveErrorCount >= m_maxConsecutiveErrorCount && m_input.Stop() == ActionResult.Ok)
        {
            isStopped = true;
            m_consecutiveErrorCount = 0;
        }

        m_onFailure?.Invoke(new AudioInputReadError(e, message, isStopped, m_input));
    }

    public void Success()
    {
        m_consecutiveErrorCount = 0;
    }
}
