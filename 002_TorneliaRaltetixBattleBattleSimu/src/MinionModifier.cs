/*
 * Lists four minion modifier kinds, numbered implicitly from 0 in declaration order.
 */
namespace Tornelia.Raltetix.Battle.BattleSimulator
{
    public enum MinionModifier
    {
        none,
        immune,
        heal_by,
        fireball_melee
    }
}
