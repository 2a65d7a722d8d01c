// Stand-in for the site configuration of the PMAC library (tellano.PMAC): the data members whose
// numbers are the item function ids that PmacEventSource.Load gives the value (1), timestamp (8)
// and last-read-time (16) items of a channel.
namespace tellano.PMAC
{
    public class PMACSiteConfiguration
    {
        public enum DataMember
        {
            Chl = 1,
            RdTim = 8,
            RdSecs = 16,
        }
    }
}
