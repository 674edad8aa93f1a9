/*
 * Scoped mutex holder: the constructor waits for the mutex, either with no limit or up to a
 * timeout, and Dispose releases it only if that wait succeeded, so a using block marks the
 * critical section.
 */
using System;
using System.Threading;

namespace RFS_Service
{
    public class Lock : IDisposable
    {
        private Mutex mut;
        private bool owned;

        public Lock(Mutex mut)
        {
            this.mut = mut;
            mut.WaitOne();
            owned = true;
        }

        public Lock(Mutex mut, int timeOut)
        {
            this.mut = mut;
            // On timeout WaitOne returns false, so owned stays false and Dispose releases nothing.
            owned = mut.WaitOne(timeOut, false);
        }

        public void Dispose()
        {
            if (owned)
            {
                owned = false;
                mut.ReleaseMutex();
            }
            GC.SuppressFinalize(this);
        }

        ~Lock()
        {
            Dispose();
        }
    }
}
