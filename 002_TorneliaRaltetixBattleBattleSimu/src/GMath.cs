/*
 * Integer rounding helpers. Round takes halves away from zero, so 2.5 gives 3 and -2.5 gives -3,
 * unlike the default of Math.Round.
 */
using System;


namespace Tornelia.Raltetix.Battle.BattleSimulator
{
	public static class GMath
	{
		public static int Round(double value)
		{
			return (int)Math.Round(value, MidpointRounding.AwayFromZero);
		}

		public static int Floor(double value)
		{
			return (int)Math.Floor(value);
		}

		public static int Ceil(double value)
		{
			return (int)Math.Ceiling(value);
		}
	}
}
