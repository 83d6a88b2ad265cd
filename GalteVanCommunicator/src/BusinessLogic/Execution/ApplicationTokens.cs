/*
 * Holds one cancellation source, registered as a singleton. StopAsync cancels it, and code reading
 * Stopping observes the shutdown; a repeated SetStopping does nothing more.
 */
using System.Threading;

namespace GalteVan.Communicator.BusinessLogic.Execution
{
    public class ApplicationTokens
    {
        private readonly CancellationTokenSource m_stopping;

        public CancellationToken Stopping => m_stopping.Token;

        public ApplicationTokens()
        {
            m_stopping = new CancellationTokenSource();
        }

        public void SetStopping()
        {
            m_stopping.Cancel();
        }
    }
}
