/*
 * Deterministic generator that hashes the decimal text of the previous output with MD5 and reads
 * the first eight hex digits as the next 32-bit value. The first draw hashes the seed's own text.
 * Because it depends only on string hashing, the same seed gives the same sequence on every
 * platform.
 */
using System;
using System.Globalization;
using Tornelia.Stone.Logging;

namespace Tornelia.Stone.Utils
{
    public class CrossPlatformRand
    {
        private readonly int _baseSeed;
        private string _nextSeed;

        public CrossPlatformRand(int seed)
        {
            _baseSeed = seed;
            _nextSeed = _baseSeed.ToString();
        }

        public int GetBaseSeed()
        {
            return _baseSeed;
        }

        public uint Next()
        {
            uint nextRand =
                uint.Parse(Crypto.GenerateMD5(_nextSeed).Substring(0, 8), NumberStyles.HexNumber);
            _nextSeed = nextRand.ToString();
            return nextRand;
        }


        /// <summary>
        /// Both ends are inclusive, and reversed bounds are swapped. For example, min 1 and max 6
        /// give diff 6, so a raw value of 20 maps to 1 + 20 % 6 = 3.
        /// </summary>
        public int NextRange(int min, int max)
        {
            var rand = Next();
            Log.Message(MessageType.Info, "CrossPlatformRand:", rand);

            if (min > max)
            {
                var tmp = min;
                min = max;
                max = tmp;
            }

            var diff = 1 + max - min;


            return min + (int)(rand % diff);
        }

        public bool ChancePercent(float chancePercent)
        {
            // Draws 0 to 10000 and scales the draw to 0.00 to 100.00, so a chance of 25 succeeds
            // for draws 0 through 2500.
            float chance = NextRange(0, 10000) / (float)100;
            // Rounding to two decimals matches the 0.01 step of the scaled draw.
            chancePercent = (float)Math.Round(chancePercent, 2, MidpointRounding.AwayFromZero);
            return (chance <= chancePercent);
        }
    }
}
