// Stand-in for the Vegas Pro Timecode (ScriptPortal.Vegas): a time in nanos, units of 100 ns.
using System;
using System.Globalization;

namespace ScriptPortal.Vegas
{
    public enum RulerFormat { Time, Seconds, Frames }

    public class Timecode : IComparable<Timecode>
    {
        /// <summary>
        /// Frames are counted at this rate; the stand-in has no project rate to ask.
        /// </summary>
        private const double framesPerSecond = 30.0;

        public Timecode()
        {
        }

        public Timecode(long nanos)
        {
            Nanos = nanos;
        }

        public long Nanos { get; private set; }

        public double ToMilliseconds() => Nanos / 10000.0;

        public static Timecode FromMilliseconds(double milliseconds) => new Timecode((long)Math.Round(milliseconds * 10000.0));

        public static Timecode FromSeconds(double seconds) => FromMilliseconds(seconds * 1000.0);

        public static Timecode FromFrames(long frames) => FromMilliseconds(frames * 1000.0 / framesPerSecond);

        public string ToString(RulerFormat format)
        {
            switch (format)
            {
                case RulerFormat.Seconds:
                    return (ToMilliseconds() / 1000.0).ToString("F3", CultureInfo.InvariantCulture);
                case RulerFormat.Frames:
                    return Math.Round(ToMilliseconds() * framesPerSecond / 1000.0).ToString(CultureInfo.InvariantCulture);
                default:
                    return TimeSpan.FromTicks(Nanos).ToString(@"hh\:mm\:ss\.fff", CultureInfo.InvariantCulture);
            }
        }

        public int CompareTo(Timecode other) => Nanos.CompareTo(other.Nanos);

        public static Timecode operator +(Timecode a, Timecode b) => new Timecode(a.Nanos + b.Nanos);
        public static Timecode operator -(Timecode a, Timecode b) => new Timecode(a.Nanos - b.Nanos);
        public static bool operator <(Timecode a, Timecode b) => a.Nanos < b.Nanos;
        public static bool operator >(Timecode a, Timecode b) => a.Nanos > b.Nanos;
    }
}
