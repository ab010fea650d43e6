/*
 * Holds one dialogue skill option (effect, value, cost, duration, weight), builds lists of them
 * from server JSON arrays, writes one back as a JSON array string, and picks three of them by
 * weighted random draw. randomizeDialogueEffects seeds one CrossPlatformRand with seed plus turns
 * and draws once from each of three lists in turn. A dictionary of already chosen effects is
 * shared across the three draws, so a later list cannot yield an effect that an earlier list
 * already gave.
 */
using System;
using System.Collections.Generic;

namespace Tornelia.Raltetix.Battle.BattleSimulator
{
    public class DialogueSkill
    {
        private readonly PassiveSkillEffect effect;
        private readonly int value;
        private readonly int cost;
        private readonly int weight;
        private readonly int duration;

        /// <summary>
        /// Duration comes before weight here, the same order as the JSON array that
        /// parseListOfSkills reads and toDataArray writes.
        /// </summary>
        public DialogueSkill(PassiveSkillEffect effect, int value, int cost, int duration, int weight)
        {
            this.effect = effect;
            this.value = value;
            this.cost = cost;
            this.weight = weight;
            this.duration = duration;
        }

        public PassiveSkillEffect getEffect()
        {
            return effect;
        }

        public int getValue()
        {
            return value;
        }

        public int getDuration()
        {
            return duration;
        }

        public int getCost()
        {
            return cost;
        }

        public int getWeight()
        {
            return weight;
        }

        /// <summary>
        /// Parse a list of skill x representation as from server json
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public static List<DialogueSkill> parseListOfSkills(List<object> json)
        {
            List<DialogueSkill> result = new List<DialogueSkill>();
            // Each element must itself be a List<object> with at least five entries in the order
            // effect, value, cost, duration, weight. Otherwise the cast or the indexing throws, as
            // Int32.Parse does for non-numeric text.
            foreach (List<object> skill in json)
            {
                result.Add(new DialogueSkill(
                    PassiveSkillEffectParser.parse(skill[0].ToString()),
                    Int32.Parse(skill[1].ToString()),
                    Int32.Parse(skill[2].ToString()),
                    Int32.Parse(skill[3].ToString()),
                    Int32.Parse(skill[4].ToString())
                    ));
            }
            return result;
        }

        /// <summary>
        /// Return a json array string
        /// </summary>
        /// <returns>Json array represented as string, eg [ "dodge_per", 30, 140, 1, 10000 ]</returns>
        public string toDataArray()
        {
            // The effect is written by its enum name, which is the same string
            // PassiveSkillEffectParser.parse accepts, so the array can be parsed back.
            return "[\"" + effect + "\"," + value + "," + cost + "," + duration + "," + weight + "]";
        }

        public static List<DialogueSkill> randomizeDialogueEffects(int seed, int turns, List<DialogueSkill> list1, List<DialogueSkill> list2, List<DialogueSkill> list3)
        {
            List<DialogueSkill> result = new List<DialogueSkill>();
            // Adding turns makes each turn use a different sequence for the same battle seed.
            CrossPlatformRand rnd = new CrossPlatformRand(seed+turns);
            // Because this dictionary is shared, the order list1, list2, list3 matters: list1
            // draws from all its effects, and later lists draw only from the effects left over.
            Dictionary<PassiveSkillEffect, bool> refWithout = new Dictionary<PassiveSkillEffect, bool>();

            result.Add(randomizeSingleDialogueEffect(rnd, list1, ref refWithout));
            result.Add(randomizeSingleDialogueEffect(rnd, list2, ref refWithout));
            result.Add(randomizeSingleDialogueEffect(rnd, list3, ref refWithout));

            return result;
        }

        private static DialogueSkill randomizeSingleDialogueEffect(CrossPlatformRand rnd,  List<DialogueSkill> list, ref Dictionary<PassiveSkillEffect, bool> refWithout)
        {
            // Only items whose effect has not been picked yet add to the total, so excluded items
            // cannot be hit by the draw.
            int weightSum = 0;
            foreach (DialogueSkill item in list)
            {
                if (!refWithout.ContainsKey(item.getEffect()))
                {
                    weightSum += item.getWeight();
                }
            }
            int sel = rnd.NextRange(0, weightSum - 1);

            // Walks the same eligible items and subtracts weights until sel goes negative. For
            // example, with weights 30 and 70 and sel 45, 45-30=15 stays non-negative and
            // 15-70=-55 picks the second item.
            foreach (DialogueSkill item in list)
            {
                if (!refWithout.ContainsKey(item.getEffect()))
                {
                    sel -= item.getWeight();
                    if (sel < 0)
                    {
                        // Adding the effect here excludes it from the remaining draws. Add cannot
                        // hit a duplicate key because only effects missing from the dictionary
                        // reach this line.
                        refWithout.Add(item.getEffect(), true);
                        return item;
                    }
                }
            }

            // This is reached when the loop ends without sel dropping below zero. The fallback is
            // not recorded in refWithout.
            return new DialogueSkill(PassiveSkillEffect.damage_per, 1, 1, 1, 1);
        }
    }
}
