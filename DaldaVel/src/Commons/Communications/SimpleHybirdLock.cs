using System.Threading;

namespace DaldaVel.Commons.Communications
{
    /// <summary>
    /// A lock that one thread enters and the same or another thread leaves; it does not nest.
    /// </summary>
    public class SimpleHybirdLock
    {
        private readonly SemaphoreSlim _semaphore = new SemaphoreSlim(1, 1);

        public void Enter()
        {
            _semaphore.Wait();
        }

        public void Leave()
        {
            _semaphore.Release();
        }
    }
}
