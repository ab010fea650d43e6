/*
 * Holds one passive skill: a trigger with its parameter, an effect, a chance, a value and a
 * duration, plus a mutable id, owning fighter id and used flag. parse builds a list from server
 * JSON objects keyed "trig", "trigp", "eff", "ch", "val" and "dur". It hands the trigger and
 * effect strings to their parsers and reads the rest as integers. id and fighterId are not set by
 * parsing or construction, so they stay 0 until setId and setFighterId are called.
 */
using System;
using System.Collections.Generic;

namespace Tornelia.Raltetix.Battle.BattleSimulator
{
    public class PassiveSkill
    {
        /// <summary>
        /// These two are not readonly and default to 0, so callers must set them after
        /// construction.
        /// </summary>
        private int id;
        private int fighterId;
        private readonly PassiveSkillTrigger trigger;
        private readonly int triggerParam;
        private readonly PassiveSkillEffect effect;
        private readonly int chance;
        private readonly int value;
        private readonly int duration;
        /// <summary>
        /// This starts false and changes only through setWasUsed.
        /// </summary>
        private bool used;

        public PassiveSkill(PassiveSkillTrigger trigger, int triggerParam, PassiveSkillEffect effect, int chance, int value, int duration)
        {
            this.trigger = trigger;
            this.triggerParam = triggerParam;
            this.effect = effect;
            this.chance = chance;
            this.value = value;
            this.duration = duration;
            this.used = false;
        }

        public static List<PassiveSkill> parse(List<object> json)
        {
            List<PassiveSkill> result = new List<PassiveSkill>();
            // Each element must be a Dictionary<string, object> holding all six keys. A missing
            // key, an unknown trigger or effect name, or non-numeric text throws and stops the
            // whole list.
            foreach (Dictionary<string, object> skill in json)
            {
                result.Add(new PassiveSkill(
                    PassiveSkillTriggerParser.parse(skill["trig"].ToString()),
                    Int32.Parse(skill["trigp"].ToString()),
                    PassiveSkillEffectParser.parse(skill["eff"].ToString()),
                    Int32.Parse(skill["ch"].ToString()),
                    Int32.Parse(skill["val"].ToString()),
                    Int32.Parse(skill["dur"].ToString())
                    ));
            }
            return result;
        }

        public void setId(int id)
        {
            this.id = id;
        }

        public void setFighterId(int fid)
        {
            this.fighterId = fid;
        }

        public void setWasUsed(bool val)
        {
            used = val;
        }

        public int getId()
        {
            return id;
        }

        public int getFighterId()
        {
            return fighterId;
        }

        public bool getWasUsed()
        {
            return used;
        }

        public int getChance()
        {
            return chance;
        }

        public int getValue()
        {
            return value;
        }

        public int getDuration()
        {
            return duration;
        }

        public PassiveSkillTrigger getTrigger()
        {
            return trigger;
        }

        public int getTriggerParam()
        {
            return triggerParam;
        }

        public PassiveSkillEffect getEffect()
        {
            return effect;
        }
    }
}
