/*
 * Maps AI name texts to FighterAI values by exact, case-sensitive match; any other text, null
 * included, falls back to mob_campaign.
 */
namespace Tornelia.Raltetix.Battle.BattleSimulator
{
	public class FighterAIParser
	{
	    public static FighterAI parse(string s)
	    {
	        switch (s)
	        {
                case "mob_boss": return FighterAI.mob_boss;
                case "mob_boss_battle_event_warrior": return FighterAI.mob_boss_battle_event_warrior;
                case "mob_boss_battle_event_mage": return FighterAI.mob_boss_battle_event_mage;
                case "mob_campaign": return FighterAI.mob_campaign;
                case "mob_campaign_boss": return FighterAI.mob_campaign_boss;
                case "player_attacker": return FighterAI.player_attacker;
                case "player_defender": return FighterAI.player_defender;
                case "player_campaign": return FighterAI.player_campaign;
	        }
	        return FighterAI.mob_campaign;
	    }
	}
}
