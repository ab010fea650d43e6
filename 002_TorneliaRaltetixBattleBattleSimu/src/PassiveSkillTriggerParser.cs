/*
 * Turns a trigger name from server data into a PassiveSkillTrigger by exact, case-sensitive string
 * comparison. Each accepted string equals the enum member name it returns. Unknown, differently
 * cased or null input throws.
 */
using System;

namespace Tornelia.Raltetix.Battle.BattleSimulator
{
    public class PassiveSkillTriggerParser
    {
        public static PassiveSkillTrigger parse(string s)
        {
            if (s == "persistent")
            { return PassiveSkillTrigger.persistent; }
            else if (s == "me_killed") { return PassiveSkillTrigger.me_killed; }
            else if (s == "enemy_killed") { return PassiveSkillTrigger.enemy_killed; }
            else if (s == "hit_melee") { return PassiveSkillTrigger.hit_melee; }
            else if (s == "use_skill_damage") { return PassiveSkillTrigger.use_skill_damage; }
            else if (s == "use_skill_aoe") { return PassiveSkillTrigger.use_skill_aoe; }
            else if (s == "use_skill_heal") { return PassiveSkillTrigger.use_skill_heal; }
            else if (s == "none") { return PassiveSkillTrigger.none; }
            else if (s == "hp_below_n_per") { return PassiveSkillTrigger.hp_below_n_per; }
            else if (s == "hp_above_n_per") { return PassiveSkillTrigger.hp_above_n_per; }
            else if (s == "after_n_turns") { return PassiveSkillTrigger.after_n_turns; }
            else if (s == "before_n_turns") { return PassiveSkillTrigger.before_n_turns; }
            else if (s == "every_n_turns") { return PassiveSkillTrigger.every_n_turns; }
            else
            {
                // A plain Exception with no offending value in its message. PassiveSkill.parse
                // does not catch it, so one bad trigger aborts the whole skill list.
                throw new Exception("Unknown passive skill trigger");
            }
        }
    }
}
