namespace nbasic
{
    /// <summary>
    /// Named system mutex, so it can be shared across processes by name.
    /// </summary>
    public class Mutex
    {
        System.Threading.Mutex mutex;

        public Mutex(string name)
        {
            mutex = new global::System.Threading.Mutex(false, name);
        }

        public void Lock(int milisec=100)
        {
            // When the mutex is not gained within the timeout (100 ms by default), Lock throws,
            // so the caller does not go on without owning it.
            if (!mutex.WaitOne(milisec))
            {
                throw new System.TimeoutException();
            }
        }

        public void Unlock()
        {
            // ReleaseMutex throws if the calling thread does not own the mutex.
            mutex.ReleaseMutex();
        }
    }
}
