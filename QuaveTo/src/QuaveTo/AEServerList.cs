using System.Collections.Generic;

namespace QuaveTo
{
    /// <summary>
    /// The alarm-and-events servers the host has registered, safe to use from several threads.
    /// </summary>
    public class AEServerList
    {
        private readonly List<AlarmEventServer> servers = new List<AlarmEventServer>();

        public void Add(AlarmEventServer server)
        {
            lock (servers)
            {
                servers.Add(server);
            }
        }

        public void Remove(AlarmEventServer server)
        {
            lock (servers)
            {
                servers.Remove(server);
            }
        }

        public AlarmEventServer[] GetAll()
        {
            lock (servers)
            {
                return servers.ToArray();
            }
        }
    }
}
