/*
 * Lists passive skill trigger kinds, numbered implicitly from 0 in declaration order, so
 * reordering them changes every later value.
 */
namespace Tornelia.Raltetix.Battle.BattleSimulator
{
    public enum PassiveSkillTrigger
    {
        none,
        persistent,
        hp_below_n_per,
        hp_above_n_per,
        me_killed,
        enemy_killed,
        hit_melee,
        use_skill_damage,
        use_skill_aoe,
        use_skill_heal,
        after_n_turns,
        before_n_turns,
        every_n_turns
    }
}
