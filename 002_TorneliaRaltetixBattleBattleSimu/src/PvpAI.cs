/*
 * Chooses a PvP fighter's skill id and target position, always aiming at the first alive defender.
 * It tries a heal when HP is at 45 percent or below, then a single-target damage skill, then an
 * all-target skill at 13 or more AP. Otherwise it returns skill id 0. Each while loop runs at most
 * once and uses break as an early exit to the next stage.
 */
using System.Collections.Generic;

namespace Tornelia.Raltetix.Battle.BattleSimulator
{
    public class PvpAI
    {
        public static void getTarget(Fighter att, List<Fighter> defenders1, out int outSkillID,
            out int outTargetPos)
        {
            getTargetAIver2(att, defenders1, out outSkillID, out outTargetPos);
        }

        private static void getTargetAIver2(Fighter att, List<Fighter> defenders, out int outSkillID,
            out int outTargetPos)
        {
            
            Fighter firstAlive = null;
            foreach (var d in defenders)
            {
                if (d.isAlive())
                {
                    firstAlive = d;
                    break;
                }
            }

            // No alive defender means there is nothing to target, so it returns 0 and 0.
            if (firstAlive == null)
            {
                outSkillID = 0;
                outTargetPos = 0;
                return;
            }

          
            
            // FOCUS-HEAL! - easy focus when HP is low enough
            if (att.getHpp() <= 45)
            {
                var heal = att.getAnyHealSkill();
                while(heal != null) {

                    int surviveTurns, toKillEnemy;
                    AiHelpers.getSurviveTurns(att, firstAlive, 3, out surviveTurns, out toKillEnemy);

                    // if I can kill him in 3 rounds, do not focus no matter what
                    if (toKillEnemy <= 3 || att.getUnusedReviveHpp() > 0)
                    {
                        break;
                    }

                    // Fewer than 2 expected turns to survive forces the heal.
                    if (surviveTurns < 2)
                    {
                        outSkillID = heal.getID();
                        outTargetPos = 0;
                        return;
                    }

                    if (att.isMagicDebuf() && surviveTurns >= 2)
                    {
                        break;
                    }

                    // When a positive threshold exists and at least 3 turns are survivable, the
                    // heal is skipped if the previewed heal would lift HP percent above that
                    // threshold.
                    var thresholdHpp = att.getThresholdIfHpBelowPerEffect(5);
                    // curse?
                    if (thresholdHpp > 0 && surviveTurns >= 3)
                    {
                        // Negated because heals report hp_taken as a negative number.
                        var workingHp = -heal.executeSkill(att, firstAlive, true).hp_taken;
                        if (att.getHppForHp(att.getHP() + workingHp) > thresholdHpp)
                        {
                            break;
                        }
                    }

                    outSkillID = heal.getID();
                    outTargetPos = 0;
                    return;
                }
            }

            // FOCUS-DMG! use the damage skill on the first target unless melee is stronger or buffs favour melee
            var dmgSkl = att.getAnyDamageSkill(false);
            while (dmgSkl != null)
            {
                // The single skill is held back when a plain melee hit previews stronger, when
                // melee or damage buffs are active, or when a magic buff is expected soon.
                if ((AiHelpers.isMeleeStrongerThanMagic(dmgSkl, att, firstAlive)
                     || att.getPassiveModifier(PassiveSkillEffect.hit_melee_per) > 0
                     || att.getPassiveModifier(PassiveSkillEffect.damage_per) > 0)
                    || (att.willHavePassiveSkillInTurns(PassiveSkillEffect.hit_magic_per)
                        || att.willHavePassiveSkillInTurns(PassiveSkillEffect.magic_per)))
                {
                    break;
                }

                outSkillID = dmgSkl.getID();
                outTargetPos = firstAlive.getPosition();
                return;
            }

            // FOCUS-AOE - use it before single magic skill because it's easier to use but no special effects
            
            if (att.getAP() >= 13)
            {
                var dmgAllSkl = att.getAnyDamageAllSkill();
                // The all-target skill must preview at least 15 percent stronger than melee
                // against the first alive defender.
                if (dmgAllSkl != null && AiHelpers.isMagicStrongerThanMelee(dmgAllSkl, 15, att, firstAlive))
                {
                    outSkillID = dmgAllSkl.getID();
                    outTargetPos = firstAlive.getPosition();
                    return;
                }
            }
          
            // Skill id 0 means no skill was chosen.
            outSkillID = 0;
            outTargetPos = firstAlive.getPosition(); // ignored anyway, focuses always the first
        }
    }
}
