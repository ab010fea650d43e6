/*
 * Holds the outcome of one skill use as filled in by ActiveSkillEffect; its fields are public, and
 * leach_heal_per sets leach_heal after construction.
 */
namespace Tornelia.Raltetix.Battle.BattleSimulator
{
    public class ActiveSkillResult
    {

        public int damage;
        public int hp_taken; // negative values mean hp added

        public int full_defence;
        public bool was_crit;
        public bool was_dodge;

        public int stunned_on; // extra turns to wait();
        public bool was_ressurection;
        public int leach_heal;

        /// <summary>
        /// The parameter order lists full_defence before hp_taken, unlike the field order, so
        /// positional calls must follow this signature.
        /// </summary>
        public ActiveSkillResult(int damage, int full_defence, int hp_taken, bool was_crit, bool was_dodge, int stunned_on, bool was_ressurection, int leach_heal)
        {
            this.damage = damage;
            this.full_defence = full_defence;
            this.hp_taken = hp_taken;
            this.was_crit = was_crit;
            this.was_dodge = was_dodge;
            this.stunned_on = stunned_on;
            this.was_ressurection = was_ressurection;
            this.leach_heal = leach_heal;
        }
    }
}
