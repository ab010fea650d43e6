/*
 * Gives the AI a rough duel forecast from previewed hits. Each side's skill hit and plain melee
 * hit are priced once with simulationOnly calls. The short exchange is then replayed on plain HP
 * counters, so the fighters themselves are not hit. getSurviveTurns turns the signed result of
 * simSteps into a turns-to-survive count and a turns-to-kill count. The two comparison helpers
 * compare one skill hit with one melee hit.
 */
using System;

namespace Tornelia.Raltetix.Battle.BattleSimulator
{
	public class AiHelpers
	{
	    /// <summary>
	    /// Examples: simSteps returns -2, so surviveTurns is 1 and toKillEnemy is the sentinel 100.
	    /// A return of 3 gives surviveTurns maxRounds + 1 and toKillEnemy 3. A return of 0 gives
	    /// maxRounds + 1 and 100.
	    /// </summary>
	    public static void getSurviveTurns(Fighter me, Fighter enemy, int maxRounds, out int surviveTurns, out int toKillEnemy)
	    {    
	        var killSteps = simSteps(me, enemy, maxRounds);
                
            // negative values mean player has won
	        if (killSteps >= 0)
	        {
	            surviveTurns = maxRounds + 1; //  survive more rounds than the ones i am simulating'
            }
	        else
	        {
	            surviveTurns = Math.Abs(killSteps) - 1;
	        }
	     
            // positive values mean I am winning
            if (killSteps <= 0)
            {
                toKillEnemy = 100;
            }
	        else
	        {
	            toKillEnemy = killSteps;
	        }	        
	    }

	    private static int simSteps(Fighter me, Fighter enemy, int inRounds)
	    {
	        var meAnyDamage = me.getAnyDamageSkill(true);
	        var enemyAnyDamage = enemy.getAnyDamageSkill(true);

	        var hp = me.getHP();
	        var removeEnemySkillHp = meAnyDamage != null ? meAnyDamage.executeSkill(me, enemy, true).hp_taken : 0;
	        var removeEnemyNormalHp = ActiveSkillEffect.melee_hit(me, enemy, me.getDamage(), true).hp_taken;

            var enemyHp = enemy.getHP();
            var removeHpSkill = enemyAnyDamage != null ? enemyAnyDamage.executeSkill(enemy, me, true).hp_taken : 0;
            var removeHpBase = ActiveSkillEffect.melee_hit(enemy, me, enemy.getDamage(), true).hp_taken;
                

	        inRounds = Math.Min(3, inRounds);
	        for (var round = 1; round <= inRounds; round++)
	        {
	            if (meAnyDamage != null && me.willSkillBeReadyIn(meAnyDamage, round - 1))
	            {
	                enemyHp -= removeEnemySkillHp;
	                meAnyDamage = null;
	            } else {
	                enemyHp -= removeEnemyNormalHp;
	            }

	            if (enemyHp <= 0)
	            {
	                return round;
	            }

	            if (enemyAnyDamage != null && enemy.willSkillBeReadyIn(enemyAnyDamage, round - 1))
	            {
	                hp -= removeHpSkill;
	                enemyAnyDamage = null;
	            }
                else
	            {
	                hp -= removeHpBase;
	            }

	            if (hp <= 0)
	            {
	                return -round;
	            }
	        }
            return 0;
	    }


	    public static bool isMeleeStrongerThanMagic(ActiveSkill skl, Fighter me, Fighter enemy)
	    {
	        return ActiveSkillEffect.melee_hit(me, enemy, me.getDamage(), true).hp_taken > skl.executeSkill(me, enemy, true).hp_taken;
	    }

        public static bool isMagicStrongerThanMelee(ActiveSkill skl, int byPercent, Fighter me, Fighter enemy)
        {
            var magicHp = skl.executeSkill(me, enemy, true).hp_taken;
            var meleHp = ActiveSkillEffect.melee_hit(me, enemy, me.getDamage(), true).hp_taken;
            // Math.Max guards against a zero melee hit. With byPercent 15, magic 120 against melee
            // 100 gives 1.2 > 1.15, so the result is true.
            return magicHp > meleHp && (magicHp / (double) Math.Max(1, meleHp) > (1 + byPercent/100.0 ) );
        }
                
    }
}
