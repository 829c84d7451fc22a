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
            // The WaitOne result is dropped, so after the timeout (100 ms by default) the caller
            // goes on without owning the mutex.
            mutex.WaitOne(milisec);        
        }

        public void Unlock()
        {
            // ReleaseMutex throws if the calling thread does not own the mutex, e.g. after a
            // timed-out Lock.
            mutex.ReleaseMutex();
        }
    }
}
