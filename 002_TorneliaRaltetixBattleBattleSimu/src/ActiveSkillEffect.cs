/*
 * Turns effect names into Enum values and runs each effect as a static routine that changes
 * fighters and reports an ActiveSkillResult. melee_hit and magic_hit run a fixed pipeline:
 * subtract defence or a magic-based reduction, apply the defender's percent reductions, clamp at
 * zero, apply the attacker's percent increases, then crit, dodge (melee only) and the ticket
 * multiplier. HP is taken only at the end. With simulationOnly, the battle seed is stored before
 * the rolls and restored after, and HP is left untouched. leach_heal_per is built on a real
 * melee_hit followed by a self-heal.
 */
using System;

namespace Tornelia.Raltetix.Battle.BattleSimulator
{
    public class ActiveSkillEffect
    {
        public enum Enum
        {
            /// <summary>
            /// No effect.
            /// </summary>
            none = 0,

            /// <summary>
            /// Active skill that uses melee damage in combat.
            /// </summary>
            melee_hit = 1,

            /// <summary>
            /// Active skill that uses magic damage in combat.
            /// </summary>
            magic_hit = 2,

            /// <summary>
            /// Active skill that heals the target.
            /// </summary>
            heal = 3,

            /// <summary>
            /// Active skill that disables turns for the target.
            /// </summary>
            stun = 4,

            /// <summary>
            /// Active skill that revives the target, useful only for dead targets.
            /// </summary>
            ressurection = 5,
            
            /// <summary>
            /// Active skill that damages and heals the self.
            /// </summary>
            leach_heal_per = 6
        };

	    /// <summary>
	    /// Matching is exact and case-sensitive; any other text, including "none", gives melee_hit.
	    /// </summary>
	    public static Enum parse(string s) {
		    if(s == "melee_hit") return Enum.melee_hit;
		    if(s == "magic_hit") return Enum.magic_hit;
            if (s == "heal") return Enum.heal;
            if (s == "stun") return Enum.stun;
            if (s == "ressurection") return Enum.ressurection;
            if (s == "leach_heal_per") return Enum.leach_heal_per;
		    return Enum.melee_hit;
	    }

        public static ActiveSkillResult melee_hit(Fighter attacker, Fighter defender, int value, bool simulationOnly = false)
        {
            bool wasCrit = false;
            bool wasDodge = false;

            // Stored before the first chancePercent roll so restoreSeed can rewind every roll made
            // in the preview.
            if (simulationOnly)
            {
                attacker.getBattle().storeSeed();
            }
            

            // Only player attackers can crit; the chance is base crit plus the
            // melee_crit_chance_per modifier.
            if (attacker.isPlayer())
            {
                wasCrit = attacker.chancePercent(attacker.getCritChance() + attacker.getPassiveModifier(PassiveSkillEffect.melee_crit_chance_per));
            }

            var inputDamage = value;
            // Example: value 100 against defence 30 gives 70.
            int damage = GMath.Round(inputDamage - defender.getDefence());

            int red = 0;
            red += defender.getPassiveModifier(PassiveSkillEffect.red_all_per);
            red += defender.getPassiveModifier(PassiveSkillEffect.red_melee_per);
            // Percent reductions are summed first: 70 with red_all_per 10 and red_melee_per 10
            // becomes 56; a negative sum raises damage.
            if (red != 0)
            {
                damage = GMath.Round(damage*(1 - (red/100.0)));
            }

            // Clamped before the increases so that a negative result is not scaled.
            if (damage < 0)
            {
                damage = 0;
            }

            // additional damage only after T3
            int incr = 0;
            incr += attacker.getPassiveModifier(PassiveSkillEffect.hit_all_per);
            incr += attacker.getPassiveModifier(PassiveSkillEffect.hit_melee_per);
            if (incr != 0)
            {
                // Rounded down with GMath.Floor: 56 with a 10 percent increase gives 61.6, which
                // becomes 61.
                damage = GMath.Floor(damage*(1 + (incr/100.0)));
            }


            // *from here on out crits are considered *
            if (wasCrit)
            {
                // The crit multiplier applies to the already increased damage, and the defender's
                // red_melee_crit_hit_per then cuts the crit result.
                damage = GMath.Floor(damage * attacker.getCritValue());
                // additional crit reduction
                int cred = defender.getPassiveModifier(PassiveSkillEffect.red_melee_crit_hit_per);
                if (cred != 0)
                {
                    damage = GMath.Round(damage * (1 - (cred / 100.0)));
                }
            }

            // dodge
            if (defender.chancePercent(defender.getDodge()))
            {
                // A dodge zeroes damage even after a crit, so wasCrit and wasDodge can both be
                // true.
                damage = 0;
                wasDodge = true;
            }

            // Applied after the dodge, so a dodged hit stays at 0, and only multipliers above 1
            // have any effect.
            var ticketMultiplier = attacker.getTicketMultiplier();
            if (ticketMultiplier > 1)
            {
                damage = GMath.Floor(damage * ticketMultiplier);
            }

            if (simulationOnly)
            {
                attacker.getBattle().restoreSeed();
            }
            else
            {
                defender.takeHP(damage);

            }

            // Increases, crits or the ticket can push damage above the input. Then inputDamage is
            // rebuilt as damage plus defence: value 50 and defence 10 give 40, a x2 crit gives 80,
            // and inputDamage becomes 90.
            if (inputDamage < damage)
            {
                // full defence
                inputDamage = damage + defender.getDefence();
            }

            // The defence is reported as full_defence, and hp_taken equals the final damage.
            return new ActiveSkillResult(inputDamage, defender.getDefence(), damage, wasCrit, wasDodge, 0, false, 0);
        }

        public static ActiveSkillResult magic_hit(Fighter attacker, Fighter defender, int value, BattleTarget.Enum target, bool simulationOnly = false)
        {
            bool wasCrit = false;

            if (simulationOnly)
            {
                attacker.getBattle().storeSeed();
            }

            var inputDamage = value;
            // No dodge is rolled for magic; damage starts from the full value without a defence
            // subtraction.
            int damage = value;

            // magic reductions are calculted from actual defender magic, without considering the damage params
            int magicReduction = 0;
            // The reduction is a percent of the defender's magic: magic 80 at 25 percent removes
            // 20.
            if(BattleSimulatorParams.percent_magic_reduction > 0) {
                magicReduction = GMath.Round(((double)defender.getMagic(false)) * (BattleSimulatorParams.percent_magic_reduction/100.0));
                damage -= magicReduction;
            }          

            int red = 0;
            red += defender.getPassiveModifier(PassiveSkillEffect.red_all_per);
            red += defender.getPassiveModifier(PassiveSkillEffect.red_magic_per);
            if (red != 0)
            {
                damage = GMath.Round(damage * (1 - (red / 100.0)));
            }

            if (damage < 0)
            {
                damage = 0;
            }

            // additional damage only after T3
            int incr = 0;
            // Magic increases also count active_skills_value_per, and the result is rounded rather
            // than floored as in melee.
            incr += attacker.getPassiveModifier(PassiveSkillEffect.active_skills_value_per);
            incr += attacker.getPassiveModifier(PassiveSkillEffect.hit_all_per);
            incr += attacker.getPassiveModifier(PassiveSkillEffect.hit_magic_per);

            if (incr != 0)
            {
                damage = GMath.Round(damage*(1 + (incr/100.0)));
            }

            // *from here on out crits are considered *
            if (wasCrit)
            {
                damage = GMath.Round(damage*attacker.getCritValue());
            }

            var ticketMultiplier = attacker.getTicketMultiplier();
            if (ticketMultiplier > 1)
            {
                damage = GMath.Floor(damage * ticketMultiplier);
            }

            if (simulationOnly)
            {
                attacker.getBattle().restoreSeed();
            }
            else
            {
                defender.takeHP(damage);

            }

            // The rebuilt input uses the magic reduction in the place of melee's defence.
            if (inputDamage < damage)
            {
                // full defence
                inputDamage = damage + magicReduction;
            }

            // full_defence carries the defender's magic, not a defence value.
            return new ActiveSkillResult(inputDamage, defender.getMagic(false), damage, wasCrit, false, 0, false, 0);
        }

        public static ActiveSkillResult heal(Fighter caster, Fighter friend, int value, bool simulationOnly = false)
        {
            bool wasCrit = false;

            if (simulationOnly)
            {
                caster.getBattle().storeSeed();
            }

            // active_skills_value_per scales the heal: 60 with a 25 percent modifier gives 75.
            value = GMath.Round(value * (1 + caster.getPassiveModifier(PassiveSkillEffect.active_skills_value_per)/100.0));

            if (simulationOnly)
            {
                caster.getBattle().restoreSeed();
            }
            else
            {
                friend.addHP(value);
            }

            // hp_taken is negative, so a heal of 75 is reported as -75.
            return new ActiveSkillResult(0, 0, -value, wasCrit, false, 0, false, 0);
        }

        public static ActiveSkillResult stun(Fighter defender, int value)
        {
            // Adds value turns of waiting to the target, and the same number is reported as
            // stunned_on.
            defender.prolongWait(value);
            return new ActiveSkillResult(0, 0, 0, false, false, value, false, 0);
        }

        public static ActiveSkillResult ressurection(Fighter friend)
        {
            // The target is revived through resetFighter(false), and the result reports only
            // was_ressurection.
            friend.resetFighter(false);    
            return new ActiveSkillResult(0, 0, 0, false, false, 0, true, 0);
        }

        /// <summary>
        /// Applies melee_hit and then heals the attacker is boost.
        /// </summary>
        public static ActiveSkillResult leach_heal_per(Fighter attacker, Fighter defeder, int damage, int perHeal)
        {
            // Always a real hit: the melee damage is taken even when a caller is only previewing.
            var meleeHit = melee_hit(attacker, defeder, damage, false);
            // Example: 40 HP taken with perHeal 25 heals 10; a dodged hit heals 0.
            var hpToHeal = GMath.Round(meleeHit.hp_taken * perHeal / 100.0);

            attacker.addHP(hpToHeal);

            meleeHit.leach_heal = hpToHeal;
            return meleeHit;
        }
    }
}
