/*
 * Lists eight fighter AI kinds, numbered implicitly from 0 in declaration order, so reordering
 * them shifts every later value.
 */
namespace Tornelia.Raltetix.Battle.BattleSimulator
{
    public enum FighterAI
    {
        mob_boss,
        mob_boss_battle_event_warrior,
        mob_boss_battle_event_mage,
        mob_campaign,
        mob_campaign_boss,
        player_attacker,
        player_defender,
        player_campaign
    }
}
