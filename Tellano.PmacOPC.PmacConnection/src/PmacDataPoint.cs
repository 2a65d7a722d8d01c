/*
 * Immutable pair of a timestamp and a single-precision value, set once through the constructor.
 */
using System;

namespace Tellano.PmacOPC.PmacConnection
{
    public class PmacDataPoint
    {
        public PmacDataPoint(DateTime timestamp, float value)
        {
            Timestamp = timestamp;
            Value = value;
        }

        public float Value { get; private set; }
        public DateTime Timestamp { get; private set; }
    }
}
