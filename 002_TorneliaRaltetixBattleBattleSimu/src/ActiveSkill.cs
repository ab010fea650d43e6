/*
 * Holds one active skill's fixed settings and its per-battle state: a cooldown counter and a value
 * that changes as the skill is used. parse builds skills from JSON-decoded dictionaries.
 * executeSkill sends the skill to the matching ActiveSkillEffect routine, passing the amount from
 * getSkillValue, and then adds value_growth to value. startCooldown puts the counter at -1 or 0.
 * doCooldown raises it by one, up to cooldown0. isReady and getTurnsToReady read the counter, and
 * resetCooldown and resetValue restore the starting state.
 */
using System;
using System.Collections.Generic;

namespace Tornelia.Raltetix.Battle.BattleSimulator
{
    public class ActiveSkill
    {
        private readonly int id;
        private readonly ActiveSkillEffect.Enum active_skill_effect;
        private readonly bool works_on_dead;
        private readonly double magic_multiplier;
        /// <summary>
        /// Current skill amount: it starts as the constructor's value, is raised by value_growth
        /// after each executeSkill and can be overwritten by setSkillValue; value0 keeps the
        /// starting amount for resetValue.
        /// </summary>
        private int value;
        private readonly int value0;
        private readonly int value_growth;
        private readonly BattleTarget.Enum target;
        private readonly int cooldown0;
        /// <summary>
        /// Counter that climbs toward cooldown0; the skill counts as ready once it reaches
        /// cooldown0.
        /// </summary>
        private int cooldown;
        private readonly int action_points;
        private readonly bool is_disabled;

        public ActiveSkill(int id, int cooldown, int cooldown0, int action_points, BattleTarget.Enum target, ActiveSkillEffect.Enum activeSkillEffect,
            double magic_multiplier, int value, int value_growth, bool work_on_dead, bool disabled = false)
        {
            this.id = id;
            this.cooldown = cooldown;
            this.cooldown0 = cooldown0;
            this.action_points = action_points;
            this.target = target;
            this.active_skill_effect = activeSkillEffect;
            this.magic_multiplier = magic_multiplier;
            this.value = value;
            this.value0 = value;
            this.value_growth = value_growth;
            this.works_on_dead = work_on_dead;
            this.is_disabled = disabled;
        }

	    /// <summary>
	    /// Each element must be a Dictionary&lt;string, object&gt; holding all of id, cd, cd0, ap,
	    /// dst, eff, mmul, val, grow, on_dead and disabled. A missing key throws
	    /// KeyNotFoundException, a non-numeric text throws FormatException, and another element
	    /// type throws InvalidCastException. on_dead and disabled are true only for the exact text
	    /// "1".
	    /// </summary>
	    public static List<ActiveSkill> parse(List<object>json)
	    {
            List<ActiveSkill> result = new List<ActiveSkill>();
            foreach(Dictionary<string, object> d in json) {

			    result.Add(new ActiveSkill(int.Parse(d["id"].ToString()), int.Parse(d["cd"].ToString()), int.Parse(d["cd0"].ToString()), int.Parse(d["ap"].ToString()), BattleTarget.parse(d["dst"].ToString()), 
				    ActiveSkillEffect.parse(d["eff"].ToString()), double.Parse(d["mmul"].ToString()), int.Parse(d["val"].ToString()), int.Parse(d["grow"].ToString()), d["on_dead"].ToString() == "1" ? true : false, d["disabled"].ToString() == "1" ? true : false)
			    );
		    }
		    return result;
	    }

        public int getID()
        {
            return this.id;
        }

        public int getReqAP()
        {
            return this.action_points;
        }

        public int getCooldown()
        {
            return this.cooldown;
        }

        public int getCooldown0()
        {
            return this.cooldown0;
        }

        public BattleTarget.Enum getSkillTarget()
        {
            return this.target;
        }

        public bool isEnabled()
        {
            return !this.is_disabled;
        }
        
	    public bool isHealSkill()
	    {
            return this.active_skill_effect == ActiveSkillEffect.Enum.heal;
	    }

        /// <summary>
        /// Example: with cooldown0 = 3, startCooldown() sets -1, so four doCooldown calls are
        /// needed before this turns true.
        /// </summary>
        public bool isReady()
        {
            return this.cooldown >= this.cooldown0;
        }
        public int getTurnsToReady()
        {
            // Clamped at 0 because the constructor can set a counter above cooldown0.
            return Math.Max(0, this.cooldown0 - this.cooldown);
        }

        public bool worksOnAlive()
	    {
		    return !this.works_on_dead;
	    }

        public void setSkillValue(int val)
        {
            this.value = val;
        }
        /// <summary>
        /// For melee_hit, magic_hit and heal, a value of zero or less means the amount comes from
        /// the fighter. Melee uses getDamage(). Magic and heal use the fighter's magic times
        /// magic_multiplier, rounded, so magic 40 with a multiplier of 1.5 gives 60. A forced
        /// effect other than none makes the skill be priced as that effect.
        /// </summary>
        public int getSkillValue(Fighter fighter, ActiveSkillEffect.Enum forcedActiveSkillEffect = ActiveSkillEffect.Enum.none)
        {
            // none = use the internal skill effect
            // otherwise this is used in simulation
            ActiveSkillEffect.Enum effect = forcedActiveSkillEffect == ActiveSkillEffect.Enum.none ? this.active_skill_effect : forcedActiveSkillEffect;

            switch (effect)
            {
                case ActiveSkillEffect.Enum.melee_hit:
                    if (this.value <= 0)
                    {
                        return fighter.getDamage();
                    }
                    
                    return this.value;
                case ActiveSkillEffect.Enum.magic_hit:
                    if (this.value <= 0)
                    {
                        return GMath.Round(fighter.getMagic(false) * this.magic_multiplier);
                    }
                    return this.value;
                case ActiveSkillEffect.Enum.heal:
                    if (this.value <= 0)
                    {
                        return GMath.Round(fighter.getMagic(false) * this.magic_multiplier);
                    }
                    return this.value;
                default:
                    return this.value;
            }
            
        }

        /// <summary>
        /// The default of -1 adds one extra doCooldown step: with cooldown0 = 2, -1 needs three
        /// steps and 0 needs two.
        /// </summary>
        public void startCooldown(bool minus_one = true)
        {
            this.cooldown = minus_one ? -1 : 0;
        }

        public void resetCooldown()
        {
            this.cooldown = this.cooldown0;
        }

        public void resetValue()
        {
            this.value = this.value0;
        }
        public void doCooldown()
        {
            // Stops at cooldown0, so this method never moves the counter past ready.
            if(this.cooldown < this.cooldown0) {
                this.cooldown++;
            }
            
        }

        /// <summary>
        /// Only the six listed effects are handled. stun, ressurection and leach_heal_per take no
        /// simulationOnly flag and change the fighters on every call.
        /// </summary>
        public ActiveSkillResult executeSkill(Fighter srcFighter, Fighter dstFighter, bool simulationOnly = false)
        {
            ActiveSkillResult result;
            switch (this.active_skill_effect)
            {
                case ActiveSkillEffect.Enum.melee_hit:
                    result = ActiveSkillEffect.melee_hit(srcFighter, dstFighter, this.getSkillValue(srcFighter), simulationOnly);
                break;
                case ActiveSkillEffect.Enum.magic_hit:
                    result = ActiveSkillEffect.magic_hit(srcFighter, dstFighter, getSkillValue(srcFighter), this.target, simulationOnly);
                break;
                case ActiveSkillEffect.Enum.heal:
                    result = ActiveSkillEffect.heal(srcFighter, dstFighter, this.getSkillValue(srcFighter), simulationOnly);
                    break;
                case ActiveSkillEffect.Enum.stun:
                    // Stun passes the raw value as a number of extra turns, not the
                    // fighter-derived amount from getSkillValue.
                    result = ActiveSkillEffect.stun(dstFighter, this.value);
                    break;
                case ActiveSkillEffect.Enum.ressurection:
                    result = ActiveSkillEffect.ressurection(dstFighter);
                    break;
                case ActiveSkillEffect.Enum.leach_heal_per:
                    // The hit uses the attacker's melee damage, and value is the percent of HP
                    // taken that is healed back.
                    result = ActiveSkillEffect.leach_heal_per(srcFighter, dstFighter, srcFighter.getDamage(), this.value);
                    break;
                default:
                    // Reached for none, which parse never returns because it falls back to
                    // melee_hit.
                    throw new ArgumentOutOfRangeException();
            }
            // Growth is added after every call that returns, whether or not simulationOnly was
            // set.
            this.value += this.value_growth;
            return result;
        }
    }
}
