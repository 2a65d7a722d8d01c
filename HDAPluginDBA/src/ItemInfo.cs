/*
 * One registered item: its id, the client's handle, the id again in FileName until it is released,
 * and an untyped Tag.
 */
using System;

namespace HDAPluginDBA
{
    public class ItemInfo
    {
        public String Name;
        public Int32 ClientHandle;
        public String FileName;
        public object Tag;

        public void Lock()
        {
            mtx.WaitOne();
        }

        public void Unlock()
        {
            mtx.ReleaseMutex();
        }

        private System.Threading.Mutex mtx = new System.Threading.Mutex();
    }
}
