/*
 * Immutable record pairing an exception with a device id, a stopped flag and an optional message.
 */
using System;

namespace GalteVan.Communicator.Sound
{
    public record PlayingError(Exception InnerException, string InputDeviceId, bool IsStopped, string Message = null);
}
