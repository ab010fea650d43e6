/*
 * isPersistent is true for persistent, the two HP threshold triggers and the after and before turn
 * triggers; every_n_turns and event triggers such as me_killed return false.
 */
namespace Tornelia.Raltetix.Battle.BattleSimulator
{
    public class PassiveSkillTriggerComparer
    {
        public static bool isPersistent(PassiveSkillTrigger trigger)
        {
            return trigger == PassiveSkillTrigger.persistent || 
                   trigger == PassiveSkillTrigger.hp_below_n_per || 
                   trigger == PassiveSkillTrigger.hp_above_n_per ||
                   trigger == PassiveSkillTrigger.after_n_turns ||
                   trigger == PassiveSkillTrigger.before_n_turns;
        }
    }
}
