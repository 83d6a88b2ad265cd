/*
 * Contract for a device-bound player, started asynchronously by play type and stopped.
 */
using System;
using System.Threading.Tasks;

namespace GalteVan.Communicator.Sound
{
    public interface IWavePlayer : IDisposable
    {
        public string DeviceId { get; }

        Task PlayAsync(WavePlayType type);

        void Stop();
    }
}
