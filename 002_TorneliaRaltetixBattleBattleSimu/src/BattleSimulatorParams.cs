/*
 * Holds static settings shared by the whole process, a magic reduction percentage and a bit set of
 * flags, which BattleSimulator.parseBattle resets and fills.
 */
namespace Tornelia.Raltetix.Battle.BattleSimulator
{
	public class BattleSimulatorParams
	{
		/// <summary>
		/// True when flags and the given bits share at least one set bit.
		/// </summary>
		public static bool isFlag(int flag)
		{
			return (BattleSimulatorParams.flags & flag) > 0;
		}

		public static readonly int default_percent_magic_reduction = 100;

		public static int percent_magic_reduction = default_percent_magic_reduction;

		public static int flags = 0;

		public static int FLAG_BOSS_CHALLENGE_SUPPORT = 2048;

		public static int FLAG_BOSS_CHALLENGE_STUN_FIX = 4096;
	}
}
