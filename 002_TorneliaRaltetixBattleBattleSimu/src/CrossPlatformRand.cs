/*
 * Produces a deterministic random sequence from an integer seed. Each value is the first 8 hex
 * digits of the MD5 of the previous value's decimal text, starting from the seed's own text. The
 * sequence therefore depends only on the seed and the number of draws, and storeSeed and
 * restoreSeed snapshot and rewind the position.
 */
using System;
using System.Security.Cryptography;
using System.Text;


namespace Tornelia.Raltetix.Battle.BattleSimulator
{
	public class CrossPlatformRand
	{
		public CrossPlatformRand(int seed)
		{
			_baseSeed = seed;
			_storedSeed = (_nextSeed = _baseSeed.ToString());
		}

		public int GetBaseSeed()
		{
			return _baseSeed;
		}

		public void storeSeed()
		{
			_storedSeed = _nextSeed;
		}

		public void restoreSeed()
		{
			_nextSeed = _storedSeed;
		}

		public uint Next()
		{
			// For example, a hash starting "1a2b3c4d" yields 0x1a2b3c4d, and that number's decimal
			// text seeds the next draw.
			uint result = uint.Parse(CrossPlatformRand.GenerateMD5(_nextSeed).Substring(0, 8), System.Globalization.NumberStyles.HexNumber);
			_nextSeed = result.ToString();
			return result;
		}

		public int NextRange(int min, int max)
		{
			uint rand = Next();
			if (min > max)
			{
				int tmp = min;
				min = max;
				max = tmp;
			}
			// The range is inclusive: NextRange(1, 2) gives 1 + rand % 2, which is 1 or 2.
			int diff = 1 + max - min;
			return min + (int)(rand % diff);
		}

		public bool ChancePercent(float chancePercent)
		{
			// Rolls 0.00 to 100.00 in steps of 0.01 and succeeds when the roll is at most the
			// rounded chance. A chance of 50 succeeds on 5001 of 10001 rolls, and a chance of 0
			// still succeeds on a roll of 0.
			float chance = NextRange(0, 10000) / 100f;
			chancePercent = (float)Math.Round(chancePercent, 2, MidpointRounding.AwayFromZero);
			return chance <= chancePercent;
		}

		/// <summary>
		/// Returns the 32-character lowercase hex of the MD5 of the ASCII bytes; null input is
		/// hashed as empty text.
		/// </summary>
		public static string GenerateMD5(string input)
		{
			if (input == null)
			{
				input = "";
			}
			byte[] bytes = Encoding.ASCII.GetBytes(input);
			byte[] hash;
			using (MD5CryptoServiceProvider md5CryptoServiceProvider = new MD5CryptoServiceProvider())
			{
				hash = md5CryptoServiceProvider.ComputeHash(bytes, 0, bytes.Length);
			}
			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < hash.Length; i++)
			{
				stringBuilder.Append(hash[i].ToString("x2"));
			}
			return stringBuilder.ToString();
		}

		private readonly int _baseSeed;

		private string _nextSeed;

		private string _storedSeed;
	}
}
