/*
 * A list of ItemInfo entries whose indices serve as server handles, with a mutex guarding Add and
 * Find.
 */
using System.Threading;
using System.Collections;


namespace HDAPluginDBA
{
    public class HandleList : System.Collections.ArrayList
    {
        /// <summary>
        /// The mutex belongs to a thread: Unlock must run on the thread that called Lock, and that
        /// thread may lock again, which lets it call Add or Find while it already holds the lock.
        /// </summary>
        public void Lock()
        {
            mtx.WaitOne();
        }

        public void Unlock()
        {
            mtx.ReleaseMutex();
        }

        public int Add(ItemInfo def)
        {
            this.Lock();
            int rtc = base.Add(def);
            this.Unlock();

            return rtc;
        }


        /// <summary>
        /// Finds an item by id/hnd
        /// </summary>
        public int Find(
            string id,
            int hnd)
        {
            // Returns the first index whose name and client handle both match, or -1.
            int rtc = -1;

            this.Lock();

            for (int ii = 0; ii < this.Count; ii++)
            {
                ItemInfo itemInfo = (ItemInfo)this[ii];

                if ((itemInfo.Name == id) && (itemInfo.ClientHandle == hnd))
                {
                    rtc = ii;
                    break;
                }
            }

            this.Unlock();

            return rtc;
        }



        /// <summary>
        /// Only Add and Find take this mutex themselves; the indexer, Count and enumeration
        /// inherited from ArrayList do not.
        /// </summary>
        private System.Threading.Mutex mtx = new System.Threading.Mutex();
    }
}
