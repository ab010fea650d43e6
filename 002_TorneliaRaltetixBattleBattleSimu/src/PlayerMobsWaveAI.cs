using System.Collections.Generic;

namespace Tornelia.Raltetix.Battle.BattleSimulator
{
    public class PlayerMobsWaveAI
    {
        public static void getTarget(Fighter att, List<Fighter> defenders1, out int outSkillID, out int outTargetPos)
        {
            var defenders = new List<Fighter>();
            foreach (var d in defenders1)
            {
                if (d.isAlive())
                {
                    defenders.Add(d);
                }
            }

            var defendersCount = defenders.Count;
            if (defendersCount == 0)
            {
                // battle is over, battle simulator will stop simulation soon
                outSkillID = 0;
                outTargetPos = 0;
                return;
            }

            Fighter target = null;

            // heal on life threat
            if (att.getHpp() <= 10)
            {
                var healSkl = att.getAnyHealSkill();
                if (healSkl != null)
                {
                    outSkillID = healSkl.getID();
                    outTargetPos = 0;
                    return;
                }
            }

            // hit all on 3 full hp fighters if I have 10 ap and full hp
            if (att.getAP() == 10 && att.getHpp() == 100 && defendersCount == 3)
            {
                var hppHits = 0;
                foreach (var f in defenders)
                {
                    hppHits += f.getHpp() == 100 ? 1 : 0;
                }

                if (hppHits == 3)
                {
                    var multiDmgSkl = att.getAnyDamageAllSkill();
                    if (multiDmgSkl != null)
                    {
                        outSkillID = multiDmgSkl.getID();
                        outTargetPos = 1;
                        return;
                    }
                }
            }

            // highest priority - AI can have it after a certain number of AP to avoid losing actions on single hit?
            // hit all
            if (att.getAP() >= 14 && defendersCount >= 2)
            {
                var multiDmgSkl = att.getAnyDamageAllSkill();
                if (multiDmgSkl != null)
                {
                    outSkillID = multiDmgSkl.getID();
                    outTargetPos = 1;
                    return;
                }
            }

            // Low priority
            // hit single
            var dmgSkl = att.getAnyDamageSkill(false);
            if (dmgSkl != null)
            {
                Fighter closestFullDef = null;

                foreach (var d in defenders)
                {
                    if (d.isAlive() && d.isFullDefence(att))
                    {
                        // keep it as an option
                        closestFullDef = d;
                        break;
                    }
                }

                if (target == null) // move on and target somebody which is not full defence?
                {
                    foreach (var d in defenders)
                    {
                        if (d.getWait0() == 1)
                        {
                            target = d;
                            break;
                        }
                    }
                }

                var hitBossFirst = false;
                if (target == null)
                {
                    var bossPresent = false;
                    Fighter minHp = null;
                    foreach (var d in defenders)
                    {
                        // the boss is present, remember it
                        if (d.isWaveBoss())
                        {
                            bossPresent = true;
                            hitBossFirst = true;
                        }
                        // save the non-boss fighter with lowest health
                        else if (minHp == null || d.getHP() < minHp.getHP())
                        {
                            minHp = d;
                        }
                    }

                    if (bossPresent && minHp != null)
                    {
                        target = minHp;
                    }
                }

                if (target == null)
                {
                    // pick the first alive fighter?
                    foreach (var d in defenders)
                    {
                        target = d;
                        break;
                    }
                }

                if (target != null && !hitBossFirst && att.getAP() < 12)
                {
                    // postpone action if AP is below 12
                    // use the skill only with at least 8 AP on a full health target
                    if (att.getAP() < 8 || target.getHpp() < 100)
                    {
                        target = null;
                    }
                }

                // skip weakened targets without full defence
                if (target != null && !target.isFullDefence(att))
                {
                    if (target.getHpp() < (hitBossFirst ? 20 : 50))
                    {
                        target = null;
                    }
                }

                // if no one was found, target the fighter with full def
                if (target == null && closestFullDef != null)
                {
                    target = closestFullDef;
                }

                if (target != null)
                {
                    outSkillID = dmgSkl.getID();
                    outTargetPos = target.getPosition();
                    return;
                }
            }


            // use heals any way after damage has been executed
            if (att.getHpp() <= 33)
            {
                var healSkl = att.getAnyHealSkill();
                if (healSkl != null)
                {
                    outSkillID = healSkl.getID();
                    outTargetPos = 0;
                    return;
                }
            }

            // choose a non-full defence attacker first
            foreach (var d in defenders)
            {
                if (d.getWait0() == 1 && !d.isFullDefence(att))
                {
                    target = d;
                    break;
                }
            }

            // first, try a creep with no full shield
            if (target == null)
            {
                foreach (var d in defenders)
                {
                    if (target == null && !d.isFullDefence(att) )
                    {
                        target = d;
                    }
                    else if (target != null && d.getHP() < target.getHP() && !d.isFullDefence(att))
                    {
                        target = d;
                    }
                }
            }

            // if not, get any target
            if (target == null)
            {
                foreach (var d in defenders)
                {
                    target = d;
                }
            }

            if (target != null)
            {
                outSkillID = 0;
                outTargetPos = target.getPosition();
                return;
            }

            // this should never be reached, it means defenders count was 0, which should not happen
            outSkillID = 0;
            outTargetPos = 0;
        }
    }
}
