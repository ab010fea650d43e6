/*
 * Lists passive skill effects, numbered implicitly from 0. BattleSimulator matches global buffs by
 * these values and logs a heal amount for heal_val dialogue choices.
 */
namespace Tornelia.Raltetix.Battle.BattleSimulator
{
    public enum PassiveSkillEffect
    {
        none,
        prolong_wait,
        revive_once_with_hp_per,
        heal_per,
        heal_val,
        dodge_per,
        melee_crit_chance_per,
        damage_per,
        defense_per,
        magic_per,
        hit_all_per,
        hit_melee_per,
        hit_magic_per,
        active_skills_value_per,
        red_all_per,
        red_melee_per,
        red_magic_per,
        red_melee_crit_hit_per,
        debuff_aoe_damage_per,
        debuff_aoe_defense_per,
        debuff_aoe_magic_per,
        add_ap
    }
}
