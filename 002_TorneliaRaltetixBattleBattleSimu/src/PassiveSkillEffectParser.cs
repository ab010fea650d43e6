/*
 * Turns an effect name from server data into a PassiveSkillEffect. The if-chain compares with ==,
 * which is an exact, case-sensitive ordinal match with no trimming, so "Dodge_per" or " dodge_per"
 * fail. Each accepted string equals the enum member name it returns, which lets
 * DialogueSkill.toDataArray output be parsed back. Any other input, including null, falls through
 * to the exception. This parser is the one place that has to list a new effect name before server
 * data using it can load.
 */
using System;

namespace Tornelia.Raltetix.Battle.BattleSimulator
{
    public class PassiveSkillEffectParser
    {
        public static PassiveSkillEffect parse(string s)
        {
            // A null s compares unequal to every literal here, so it also reaches the throw.
            if (s == "none") { return PassiveSkillEffect.none; }
            else if (s == "dodge_per") { return PassiveSkillEffect.dodge_per; }
            else if (s == "heal_per") { return PassiveSkillEffect.heal_per; }
            else if (s == "heal_val") { return PassiveSkillEffect.heal_val; }
            else if (s == "damage_per") { return PassiveSkillEffect.damage_per; }
            else if (s == "active_skills_value_per") { return PassiveSkillEffect.active_skills_value_per; }
            else if (s == "revive_once_with_hp_per") { return PassiveSkillEffect.revive_once_with_hp_per; }
            else if (s == "prolong_wait") { return PassiveSkillEffect.prolong_wait; }
            else if (s == "defense_per") { return PassiveSkillEffect.defense_per; }
            else if (s == "debuff_aoe_damage_per") { return PassiveSkillEffect.debuff_aoe_damage_per; }
            else if (s == "debuff_aoe_defense_per") { return PassiveSkillEffect.debuff_aoe_defense_per; }
            else if (s == "debuff_aoe_magic_per") { return PassiveSkillEffect.debuff_aoe_magic_per; }
            else if (s == "hit_all_per") { return PassiveSkillEffect.hit_all_per; }
            else if (s == "hit_melee_per") { return PassiveSkillEffect.hit_melee_per; }
            else if (s == "hit_magic_per") { return PassiveSkillEffect.hit_magic_per; }
            else if (s == "red_all_per") { return PassiveSkillEffect.red_all_per; }
            else if (s == "red_melee_per") { return PassiveSkillEffect.red_melee_per; }
            else if (s == "red_magic_per") { return PassiveSkillEffect.red_magic_per; }
            else if (s == "melee_crit_chance_per") { return PassiveSkillEffect.melee_crit_chance_per; }
            else if (s == "red_melee_crit_hit_per") { return PassiveSkillEffect.red_melee_crit_hit_per; }
            else if (s == "magic_per") { return PassiveSkillEffect.magic_per; }
            else if (s == "add_ap") { return PassiveSkillEffect.add_ap; }
            else
            {
                // The message does not include the bad string. The exception propagates out of
                // DialogueSkill.parseListOfSkills and PassiveSkill.parse, and the whole list is
                // lost.
                throw new Exception("Unknown passive skill effect");
            }
        }
    }
}
