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
			uint result = uint.Parse(CrossPlatformRand.GenerateMD5(_nextSeed).Substring(0, 8), System.Globalization.NumberStyles.HexNumber);
			_nextSeed = result.ToString();
			return result;
		}

		public int NextRange(int min, int max)
		{
			uint num = Next();
			if (min > max)
			{
				int num2 = min;
				min = max;
				max = num2;
			}
			int num3 = 1 + max - min;
			return min + (int)(num % num3);
		}

		public bool ChancePercent(float chancePercent)
		{
			float num = (float)NextRange(0, 10000) / 100f;
			chancePercent = (float)Math.Round(chancePercent, 2, MidpointRounding.AwayFromZero);
			return num <= chancePercent;
		}

		public static string GenerateMD5(string input)
		{
			if (input == null)
			{
				input = "";
			}
			byte[] bytes = Encoding.ASCII.GetBytes(input);
			byte[] array;
			using (MD5CryptoServiceProvider md5CryptoServiceProvider = new MD5CryptoServiceProvider())
			{
				array = md5CryptoServiceProvider.ComputeHash(bytes, 0, bytes.Length);
			}
			StringBuilder stringBuilder = new StringBuilder();
			for (int i = 0; i < array.Length; i++)
			{
				stringBuilder.Append(array[i].ToString("x2"));
			}
			return stringBuilder.ToString();
		}

		private readonly int _baseSeed;

		private string _nextSeed;

		private string _storedSeed;
	}
}
