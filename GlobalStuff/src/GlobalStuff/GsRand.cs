using System;

namespace GlobalStuff
{
    /// <summary>
    /// Random numbers (e.g. the first delay of the update timer); one shared, locked generator so
    /// instances created close together do not repeat the same value.
    /// </summary>
    public class GsRand
    {
        private static readonly Random Rnd = new Random();

        /// <summary>
        /// A value in [minValue, maxValue).
        /// </summary>
        public int Next(int minValue, int maxValue)
        {
            lock (Rnd) return Rnd.Next(minValue, maxValue);
        }
    }
}
