/*
 * Sorts effects by target group: isOtherSingleTarget returns false for every effect, and
 * isOtherAoeTarget is true only for the three debuff_aoe effects.
 */
namespace Tornelia.Raltetix.Battle.BattleSimulator
{
    public class PassiveSkillEffectComparer
    {
        public static bool isOtherSingleTarget(PassiveSkillEffect eff)
        {
            return false;
        }

        public static bool isOtherAoeTarget(PassiveSkillEffect eff)
        {
            return 
                   eff == PassiveSkillEffect.debuff_aoe_damage_per ||
                   eff == PassiveSkillEffect.debuff_aoe_defense_per ||
                   eff == PassiveSkillEffect.debuff_aoe_magic_per;
        }
    }
}
