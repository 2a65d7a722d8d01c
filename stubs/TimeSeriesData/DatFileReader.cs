// Stand-in for the .dat reader library (tellano.timeSeriesData), which is not to be had here.
// It decodes the layout that the connection library's readers parse: a 78-byte header (30-byte
// id, strategy byte, six little-endian 16-bit start fields, 16-bit rate in tenths of a second,
// 15-byte measurand, 10-byte unit, float32 range, float32 offset), then the samples: strategy 3
// four bytes (max, min, mean, standard deviation), 8 and 10 one signed 16-bit value scaled by
// 32766, any other one byte scaled by 254. 255, 32767 and 16255 mark a missing sample.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace tellano.timeSeriesData
{
    /// <summary>
    /// The strategy byte. Its callers name the statistical strategy, the one whose records hold
    /// four values, both EVERY and RAW_WPT.
    /// </summary>
    public enum Dat_Strategy
    {
        EVERY = 3,
        RAW_WPT = 3,
    }

    public class DatHeader
    {
        public string Id;
        public Dat_Strategy Strategy;
        public DateTime Start;
        /// <summary>
        /// Tenths of a second between samples.
        /// </summary>
        public int Rate;
        public string Measurand;
        public string Unit;
        public float Range;
        public float Offset;

        public int SampleSize
        {
            get { return (int)Strategy == 3 ? 4 : ((int)Strategy == 8 || (int)Strategy == 10 ? 2 : 1); }
        }

        public TimeSpan Interval
        {
            get { return TimeSpan.FromMilliseconds(100.0 * Rate); }
        }
    }

    public interface IDataRecord
    {
        DateTime ReadTime { get; }

        /// <summary>
        /// The scaled values of the sample (four for EVERY, else one), or null when it is missing.
        /// </summary>
        double[] Values { get; }
    }

    public class DataRecord : IDataRecord
    {
        public DataRecord(DateTime readTime, double[] values)
        {
            ReadTime = readTime;
            Values = values;
        }

        public DateTime ReadTime { get; private set; }
        public double[] Values { get; private set; }
    }

    public class DataRecordCollection : List<IDataRecord>
    {
    }

    public class DatContents
    {
        private readonly byte[] samples;

        internal DatContents(DatHeader header, byte[] samples)
        {
            Header = header;
            this.samples = samples;
        }

        public DatHeader Header { get; private set; }

        public int Count
        {
            get { return samples.Length / Header.SampleSize; }
        }

        /// <summary>
        /// Time of the last whole sample in the file.
        /// </summary>
        public DateTime GetLastReadTime()
        {
            return Header.Start + TimeSpan.FromTicks(Header.Interval.Ticks * (Count - 1));
        }

        /// <summary>
        /// The records whose times fall from start to end, both included.
        /// </summary>
        public DataRecordCollection GetData(DateTime start, DateTime end)
        {
            DataRecordCollection records = new DataRecordCollection();
            for (int i = 0; i < Count; i++)
            {
                DateTime time = Header.Start + TimeSpan.FromTicks(Header.Interval.Ticks * i);
                if (time >= start && time <= end)
                {
                    records.Add(new DataRecord(time, Decode(i)));
                }
            }
            return records;
        }

        private double[] Decode(int index)
        {
            int at = index * Header.SampleSize;
            if (Header.SampleSize == 4)
            {
                double[] values = new double[4];
                for (int i = 0; i < 4; i++)
                {
                    if (samples[at + i] == 255)
                    {
                        return null;
                    }
                    values[i] = samples[at + i] * Header.Range / 254.0 + Header.Offset;
                }
                return values;
            }
            if (Header.SampleSize == 2)
            {
                short value = BitConverter.ToInt16(samples, at);
                return value == 32767 || value == 16255 ? null : new[] { value * Header.Range / 32766.0 + Header.Offset };
            }
            return samples[at] == 255 ? null : new[] { samples[at] * Header.Range / 254.0 + Header.Offset };
        }
    }

    public class DatFileReader
    {
        public DatFileReader(string path)
        {
            byte[] file = File.ReadAllBytes(path);
            byte[] samples = new byte[file.Length - 78];
            Array.Copy(file, 78, samples, 0, samples.Length);
            Contents = new DatContents(Parse(file), samples);
        }

        public DatContents Contents { get; private set; }

        public static DatHeader ReadHeader(string path)
        {
            byte[] header = new byte[78];
            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (stream.Read(header, 0, 78) < 78)
                {
                    throw new InvalidDataException("Short .dat header: " + path);
                }
            }
            return Parse(header);
        }

        private static DatHeader Parse(byte[] file)
        {
            Func<int, int> field = at => BitConverter.ToUInt16(file, at);
            return new DatHeader
            {
                Id = Text(file, 0, 30),
                Strategy = (Dat_Strategy)file[30],
                Start = new DateTime(field(31), field(33), field(35), field(37), field(39), field(41)),
                Rate = field(43),
                Measurand = Text(file, 45, 15),
                Unit = Text(file, 60, 10),
                Range = BitConverter.ToSingle(file, 70),
                Offset = BitConverter.ToSingle(file, 74),
            };
        }

        private static string Text(byte[] file, int at, int length)
        {
            return Encoding.ASCII.GetString(file, at, length).TrimEnd('\0');
        }
    }
}
