using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Tornelia.Raltetix.Battle.BattleSimulator
{
	/// <summary>
	/// Represents a unit on battle field.
	/// </summary>
	public class Fighter
	{
		/// <summary>
		/// Unique identifier, positive for player fighters, negative for mobs.
		/// </summary>
		int id;

		/// <summary>
		/// Name appearing in battle logs and user interfaces.
		/// </summary>
		private readonly string name; // Mind that it is not an unique name

		/// <summary>
		/// The AI algorithm that decides this fighter's behaviour.
		/// </summary>
		private readonly FighterAI ai;

		/// <summary>
		/// Current amount of health, gets changed during battle.
		/// </summary>
		int hp;

		/// <summary>
		/// Amount of health at the battle's beginning.
		/// </summary>
		private readonly int hp0;

		/// <summary>
		/// Base damage value, to be changed by passive skills during battle.
		/// </summary>
		private readonly int damage;

		/// <summary>
		/// Base magic value, to be changed by passive skills during battle.
		/// </summary>
		private readonly int magic;

		/// <summary>
		/// Base defence value, to be changed by passive skills during battle.
		/// </summary>
		private readonly int defence;

		/// <summary>
		/// Chance in percent to deal a critical strike.
		/// </summary>
		private readonly int crit_chance;

		/// <summary>
		/// Damage critical strike will deal.
		/// </summary>
		private readonly double crit_val;

		/// <summary>
		/// Chance in percent to avoid single-target attacks.
		/// </summary>
		private readonly int dodge;

		/// <summary>
		/// Current amount of action points.
		/// </summary>
		int action_points;

		/// <summary>
		/// Amount of action points that fighter will have at the beginning.
		/// </summary>
		private readonly int action_points0;

		/// <summary>
		/// Position where fighter stands, 1..5 for player fighters, -1 for the mob.
		/// </summary>
		private readonly int position;

		/// <summary>
		/// Amount of turns remaind till this fighter will be able to attack.
		/// </summary>
		int wait;

		/// <summary>
		/// Amount of turns that a fighter will wait till next attack.
		/// </summary>
		private readonly int wait0;

		/// <summary>
		/// Amount of a fighter's lives.
		/// </summary>
		int lives_number;

		/// <summary>
		/// Initial amount of a fighter's lives.
		/// </summary>
		private readonly int lives_number0;

		/// <summary>
		/// Assigned active skill by its ID.
		/// </summary>
		readonly Dictionary<int, ActiveSkill> active_skills = new Dictionary<int, ActiveSkill>();

		/// <summary>
		/// Optional modifier that enables additional minion-dependent effect on this unit.
		/// </summary>
		private readonly MinionModifier ifalive_minion;

		/// <summary>
		/// Effect's numeric parameter, if applicable, otherwice 0.
		/// </summary>
		private readonly int ifalive_minion_param;

		/// <summary>
		/// Active buffs by passive skill ID.
		/// </summary>
		readonly Dictionary<int, Buff> buffs = new Dictionary<int, Buff>();

		/// <summary>
		/// The battle it fighting in as a fighter.
		/// </summary>
		private BattleSimulator battle;

		/// <summary>
		/// The fighting team it belongs to, 1 for player team, -1 for mobs.
		/// </summary>
		private int team_no;

		/// <summary>
		/// Amount of turns that fighter fights already on battle field.
		/// </summary>
		private int turnsCnt;

		/// <summary>
		/// Amount of turns that fighter fights already on current lvl in infinity.
		/// </summary>
		private int bossPoints;

		/// <summary>
		/// Passive skills that will become triggered during the fight.
		/// </summary>
		private readonly List<PassiveSkill> passive_skills;

		/// <summary>
		/// The triggered passive skills during current turn of the fighter.
		/// </summary>
		readonly List<PassiveSkill> triggered_skills = new List<PassiveSkill>();

		/// <summary>
		/// Array of bump rates from each set of turns.
		/// </summary>
		private readonly Dictionary<int, int> bossDamageArray;

		/// <summary>
		/// Rate of player ticket adding.
		/// </summary>
		private readonly double ticketMultiplier;

		/// <summary>
		/// Changes which where made during current turn.
		/// The changes are needed to be sent to the client.
		/// </summary>
		private readonly Dictionary<string, string> changed_fields = new Dictionary<string, string>();

		/// <summary>
		/// Initializes the fighter.
		/// </summary>
		/// <param name="id">Numeric identifier, use positive IDs for player's units and negative for enemies.</param>
		/// <param name="name">The name as displayed in user interface and battle logs.</param>
		/// <param name="attack">The base damage value.</param>
		/// <param name="defence">The base defence value.</param>
		/// <param name="hp">Amount of hit points.</param>
		/// <param name="magic">The base damage value for magic attack.</param>
		/// <param name="crit_chance">Chance in percent to deal a critical strike.</param>
		/// <param name="crit_val">Damage multiplier for critical strike.</param>
		/// <param name="dodge">Chance in percent to avoid attack.</param>
		/// <param name="fighter_ai">The AI algorithm that will control the fighter during battle.</param>
		/// <param name="position">Physical place that the figher will be standing on, 1..5 for players and -1 for enemies.</param>
		/// <param name="wait">Amount of turns to wait in beginning and afterwards till next attack.</param>
		/// <param name="active_skills">Active skills.</param>
		/// <param name="passive_skills">Passive skills.</param>
		/// <param name="lives_number">Additional lives.</param>
		/// <param name="ifalive_minion">The one of these: none, immune, heal_by, fireball_melee.</param>
		/// <param name="ifalive_minion_param">Minion effect's numeric parameter, if applicable, otherwice 0.</param>
		/// <param name="bossDamageArray">Array of bump rates from each set of turns.</param>
		/// <param name="ticketMultiplier">Rate of player ticket adding.</param>
		public Fighter(int id, string name, int attack, int defence, int hp, int magic, int crit_chance, double crit_val, int dodge, FighterAI fighter_ai, int position, int wait, IEnumerable<ActiveSkill> active_skills, List<PassiveSkill> passive_skills, int lives_number = 1, MinionModifier ifalive_minion = MinionModifier.none, int ifalive_minion_param = 0, Dictionary<int, int> bossDamageArray = null, double ticketMultiplier = 0)
		{
			this.id = id;
			this.name = name;
			damage = attack;
			this.defence = defence;
			this.hp = hp0 = Math.Max(1, hp);
			this.magic = magic;
			this.crit_chance = crit_chance;
			this.crit_val = crit_val;
			this.dodge = dodge;
			ai = fighter_ai;
			this.position = position;
			this.wait = wait0 = Math.Max(1, wait);
			foreach (ActiveSkill skl in active_skills)
			{
				this.active_skills[skl.getID()] = skl;
			}
			this.passive_skills = passive_skills;
			this.lives_number = lives_number;
			lives_number0 = lives_number;
			if (ifalive_minion != MinionModifier.none)
			{
				this.ifalive_minion = ifalive_minion;
				this.ifalive_minion_param = ifalive_minion_param;
			}
			this.bossDamageArray = bossDamageArray;
			this.ticketMultiplier = ticketMultiplier;
		}

		/// <summary>
		/// Initialize references and M Id for debugging.
		/// </summary>
		public void initMissingParams(BattleSimulator battle, int team_no, ref int ref_passive_skill_id)
		{
			this.battle = battle;
			this.team_no = team_no;
			id = team_no == 1 ? Math.Abs(id) : -Math.Abs(id);
			foreach (PassiveSkill pskl in passive_skills)
			{
				if (ref_passive_skill_id != 0)
				{
					pskl.setId(ref_passive_skill_id);
					ref_passive_skill_id++;
				}
				pskl.setFighterId(id);
				pskl.setWasUsed(false);
				if (pskl.getTrigger() == PassiveSkillTrigger.persistent
					|| pskl.getTrigger() == PassiveSkillTrigger.hp_above_n_per
					|| pskl.getTrigger() == PassiveSkillTrigger.before_n_turns)
				{
					putBuff(pskl);
				}
			}
		}

		/// <summary>
		/// Resets to initial state before each new battle.
		/// </summary>
		public void resetFighter(bool hard = false)
		{
			hp = hp0;
			wait = wait0;
			action_points = action_points0;
			turnsCnt = 0;
			bossPoints = 0;
			buffs.Clear();
			int keep_passive_skill_ids = 0;
			initMissingParams(battle, team_no, ref keep_passive_skill_ids);
			foreach (KeyValuePair<int, ActiveSkill> it_skl in active_skills)
			{
				it_skl.Value.resetCooldown();
				it_skl.Value.resetValue();
			}
			triggered_skills.Clear();
			if (hard)
			{
				changed_fields.Clear();
				lives_number = lives_number0;
			}
		}

		/// <summary>
		/// Serializes params that change each turn. Used for battle and display logic.
		/// </summary>
		public string toShortDataArray()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("{");
			sb.Append("\"id\":" + id + ",");
			sb.Append("\"w\":" + wait + ",");
			sb.Append("\"hp\":" + getHP() + ",");
			sb.Append("\"ap\":" + action_points + ",");
			if (BattleSimulatorParams.isFlag(BattleSimulatorParams.FLAG_BOSS_CHALLENGE_SUPPORT))
			{
				sb.Append("\"bp\":" + bossPoints + ",");
				sb.Append("\"damage\":" + getDamage() + ",");
				if (ai == FighterAI.mob_campaign_boss)
				{
					sb.Append("\"blvl\":" + (1 + turnsCnt / Math.Max(1, battle.getTurnsDamageIncrementInterval())) + ",");
				}
			}
			if (changed_fields.Count != 0)
			{
				List<String> changed_fields_keys = new List<String>();
				foreach (KeyValuePair<String, String> kvp in changed_fields)
				{
					changed_fields_keys.Add(kvp.Key);
				}
				changed_fields_keys.Sort();
				foreach (String attr in changed_fields_keys)
				{
					sb.Append("\"" + attr + "\":\"" + changed_fields[attr] + "\",");
				}
				changed_fields.Clear();
			}
			List<Buff> globalBuffs = getBattle().getAllGlobalModifiers(getTeamNo());
			Dictionary<PassiveSkillEffect, Buff> combinedBuffs = new Dictionary<PassiveSkillEffect, Buff>();
			sb.Append("\"buf\":[");
			if (buffs.Count != 0 || globalBuffs.Count != 0)
			{
				List<int> buff_keys = new List<int>();
				foreach (KeyValuePair<int, Buff> kvp in buffs)
				{
					buff_keys.Add(kvp.Key);
				}
				buff_keys.Sort();
				String buffSerialized = "";
				foreach (int key in buff_keys)
				{
					var buff = buffs[key];
					if (!PassiveSkillEffectComparer.isOtherAoeTarget(buff.getEffect()))
					{
						if (buff.isBossChallengeBuf())
						{
							if (combinedBuffs.ContainsKey(buff.getEffect()))
							{
								var cb = combinedBuffs[buff.getEffect()];
								combinedBuffs[buff.getEffect()] = new Buff(cb.getPassiveSkillId(), buff.getEffect(),
									Math.Max(buff.getDuration(), cb.getDuration()), buff.getValue() + cb.getValue(), 0, 0, true);
							}
							else
							{
								combinedBuffs[buff.getEffect()] = new Buff(buff.getPassiveSkillId(), buff.getEffect(),
									buff.getDuration(), buff.getValue(), 0, 0, true);
							}
						}
						else
						{
							buffSerialized += buff.toDataArray() + ",";
						}
					}
				}
				foreach (Buff gBuf in globalBuffs)
				{
					buffSerialized += gBuf.toDataArray() + ",";
				}
				if (buffSerialized.Length > 0)
				{
					sb.Append(buffSerialized.Substring(0, buffSerialized.Length - 1));
				}
			}
			sb.Append("]");
			if (combinedBuffs.Count > 0)
			{
				sb.Append(",\"buf2\":[");
				bool first = true;
				foreach (KeyValuePair<PassiveSkillEffect, Buff> kvp in combinedBuffs)
				{
					if (!first)
					{
						sb.Append(",");
					}
					first = false;
					sb.Append(kvp.Value.toDataArray());
				}
				sb.Append("]");
			}
			if (active_skills.Count != 0)
			{
				sb.Append(",\"askl\":[");
				List<int> skl_keys = new List<int>();
				foreach (KeyValuePair<int, ActiveSkill> kvp in active_skills)
				{
					skl_keys.Add(kvp.Key);
				}
				skl_keys.Sort();
				int skl_counter = 1;
				foreach (int key in skl_keys)
				{
					ActiveSkill skl = active_skills[key];
					sb.Append("[" + skl.getID() + "," + Math.Max(0, skl.getCooldown()) + "," + skl.getSkillValue(this, ActiveSkillEffect.Enum.none) + "]");
					if (skl_counter != active_skills.Count && active_skills.Count > 1)
					{
						sb.Append(",");
					}
					skl_counter++;
				}
				sb.Append("]");
			}
			sb.Append("}");
			return sb.ToString();
		}

		/// <summary>
		/// Initializes Fighter instance from JSON-formatted representation.
		/// </summary>
		/// <param name="json">Hashmap containing JSON fields.</param>
		/// <returns>New instance of battle fighter.</returns>
		public static Fighter parseFighter(Dictionary<String, Object> json)
		{
			Dictionary<int, int> bossDamageArray = null;
			if (json.ContainsKey("dmg_array"))
			{
				Dictionary<String, Object> strCollection = json["dmg_array"] as Dictionary<String, Object>;
				if (strCollection != null)
				{
					bossDamageArray = new Dictionary<int, int>();
					foreach (var entry in strCollection)
					{
						int k, v;
						int.TryParse(entry.Key, out k);
						int.TryParse(entry.Value.ToString(), out v);
						bossDamageArray.Add(k, v);
					}
				}
			}

			double ticketMultiplier = 0;
			if (json.ContainsKey("ticket_multiplier"))
			{
				ticketMultiplier = double.Parse(json["ticket_multiplier"].ToString());
			}
			return new Fighter(
				int.Parse(json["id"].ToString()),
				json["name"].ToString(),
				int.Parse(json["damage"].ToString()),
				int.Parse(json["defence"].ToString()),
				int.Parse(json["hp"].ToString()),
				int.Parse(json["magic"].ToString()),
				int.Parse(json["crit"].ToString()),
				double.Parse(json["crit_val"].ToString()),
				int.Parse(json["dodge"].ToString()),
				FighterAIParser.parse(json["ai"].ToString()),
				int.Parse(json["pos"].ToString()),
				int.Parse(json["w"].ToString()),
				ActiveSkill.parse((List<Object>)json["askills"]),
				PassiveSkill.parse((List<Object>)json["pskills"]),
				int.Parse(json["lives"].ToString()),
				json.ContainsKey("ifa") ? (MinionModifier)Enum.Parse(typeof(MinionModifier), json["ifa"].ToString()) : MinionModifier.none,
				int.Parse(json["ifa_param"].ToString()),
				bossDamageArray,
				ticketMultiplier
				);
		}

		/// <summary>
		/// Gets the unique identifier.
		/// </summary>
		public int getID()
		{
			return id;
		}

		/// <summary>
		/// Gets the name as displayed on user interface.
		/// </summary>
		public string getName()
		{
			return name;
		}

		/// <summary>
		/// Gets the position where fighter stands on battlefield.
		/// </summary>
		public int getPosition()
		{
			return position;
		}

		/// <summary>
		/// Returns true if the fighter is our character.
		/// </summary>
		public bool isPlayer()
		{
			return ai == FighterAI.player_attacker
				|| ai == FighterAI.player_campaign
				|| ai == FighterAI.player_defender;
		}

		/// <summary>
		/// Returns true if the fighter is infinity wave boss.
		/// </summary>
		public bool isWaveBoss()
		{
			return ai == FighterAI.mob_campaign_boss;
		}

		/// <summary>
		/// Gets current amount of action points.
		/// </summary>
		public int getAP()
		{
			return action_points;
		}

		/// <summary>
		/// Gets current amount of turns remaind till this fighter will be able to attack.
		/// </summary>
		public int getWait()
		{
			return wait;
		}

		/// <summary>
		/// Gets amount of turns that a fighter will wait till next attack.
		/// </summary>
		public int getWait0()
		{
			return wait0;
		}

		/// <summary>
		/// Gets fighting team it belongs to, 1 for player team, -1 for mobs.
		/// </summary>
		/// <returns></returns>
		public int getTeamNo()
		{
			return team_no;
		}

		/// <summary>
		/// Gets the battle it currently participating in as a fighter.
		/// </summary>
		public BattleSimulator getBattle()
		{
			return battle;
		}

		/// <summary>
		/// Gets amount of turns that fighter fights already on current lvl in infinity.
		/// </summary>
		/// <returns></returns>
		public int getBossPoints()
		{
			return bossPoints;
		}

		/// <summary>
		/// Increases unit's action point amount by provided value.
		/// </summary>
		public void increaseAP(int by = 1)
		{
			action_points = Math.Min(20, action_points + by);
		}

		/// <summary>
		/// Decreases unit's action point amount by provided value.
		/// </summary>
		public void chargeAP(int ap)
		{
			action_points = action_points - ap;
		}

		/// <summary>
		/// Decreases units boss progress points by provided value, provoking increment of damage.
		/// </summary>
		public void chargeBossPoints(int points)
		{
			bossPoints -= points;
		}

		/// <summary>
		/// Increases unit's wait time by provided value.
		/// </summary>
		public void prolongWait(int by)
		{
			wait += by;
		}

		/// <summary>
		/// Regenerates fighter's lost health.
		/// </summary>
		public void addHP(int hp)
		{
			if (this.hp <= 0)
			{
				return;
			}
			int beforeHpp = getHpp();
			this.hp = Math.Min(this.hp + hp, hp0);
			int afterHpp = getHpp();

			// triggers return back
			foreach (PassiveSkill pskl in passive_skills)
			{
				int triggerParam = pskl.getTriggerParam();
				if (beforeHpp < triggerParam)
				{
					if (afterHpp >= triggerParam)
					{
						if (pskl.getTrigger() == PassiveSkillTrigger.hp_above_n_per)
						{
							tryEnablePassiveSkills(this, null, PassiveSkillTrigger.hp_above_n_per, 0, triggerParam);
						}
						if (pskl.getTrigger() == PassiveSkillTrigger.hp_below_n_per)
						{
							unsetBuffsByTrigger(PassiveSkillTrigger.hp_below_n_per, triggerParam);
						}
					}
				}
			}
		}

		/// <summary>
		/// Takes fighter's health, provoking possible triggered effects.
		/// </summary>
		public void takeHP(int hp)
		{
			if (ifalive_minion == MinionModifier.immune && hasAliveMinions())
			{
				return;
			}
			int beforeHpp = getHpp();
			this.hp = Math.Min(this.hp - hp, this.hp);
			if (this.hp <= 0 && lives_number > 1)
			{
				lives_number--;
				changed_fields["lives"] = lives_number.ToString();
				resetFighter();
			}
			int afterHpp = getHpp();

			// triggers first run
			foreach (PassiveSkill pskl in passive_skills)
			{
				if (pskl.getTrigger() == PassiveSkillTrigger.hp_below_n_per)
				{
					int triggerParam = pskl.getTriggerParam();
					if (beforeHpp >= triggerParam && afterHpp < triggerParam)
					{
						tryEnablePassiveSkills(this, null, PassiveSkillTrigger.hp_below_n_per, 0, triggerParam);
					}
				}
			}
			foreach (PassiveSkill pskl in passive_skills)
			{
				if (pskl.getTrigger() == PassiveSkillTrigger.hp_above_n_per)
				{
					int triggerParam = pskl.getTriggerParam();
					if (beforeHpp >= triggerParam && afterHpp < triggerParam)
					{
						unsetBuffsByTrigger(PassiveSkillTrigger.hp_above_n_per, triggerParam);
					}
				}
			}
		}

		/// <summary>
		/// Fetches whether there are alive minions to make usage of passive effect.
		/// </summary>
		public bool hasAliveMinions()
		{
			return battle.anyAliveMinion(team_no);
		}

		/// <summary>
		/// Fetches whether fighter is alive.
		/// </summary>
		public bool isAlive()
		{
			return hp > 0;
		}

		/// <summary>
		/// Fetches whether fighter is dead.
		/// </summary>
		public bool isDead()
		{
			return hp <= 0;
		}

		/// <summary>
		/// Gets fighter's health in percent.
		/// </summary>
		public int getHpp()
		{
			return GMath.Ceil((double)hp / hp0 * 100);
		}

		/// <summary>
		/// Gets fighter's amount of health as it is.
		/// </summary>
		public int getHP()
		{
			return hp;
		}

		/// <summary>
		/// Gets fighter's ticket multiplier.
		/// </summary>
		public double getTicketMultiplier()
		{
			return ticketMultiplier;
		}

		/// <summary>
		/// Gets fighter's current damage value.
		/// </summary>
		public int getDamage()
		{
			int passiveMod = getPassiveModifier(PassiveSkillEffect.damage_per) - getBattle().getGlobalModifiers(
				getTeamNo(), PassiveSkillEffect.debuff_aoe_damage_per);

			int bump = 0;
			if (ai == FighterAI.mob_campaign_boss && bossDamageArray != null)
			{
				int tickInterval = Math.Max(1, battle.getTurnsDamageIncrementInterval());
				int barrier = 0;
				int limit = (turnsCnt / tickInterval) * tickInterval + tickInterval;
				foreach (var kvp in bossDamageArray)
				{
					int border = kvp.Key;
					int inc = kvp.Value;
					bump += (Math.Min(limit, border) - barrier) * inc;
					if (limit < border)
					{
						break;
					}
					barrier = border;
				}
			}

			return GMath.Round(damage * (1 + ((double)passiveMod / 100))) + bump;
		}

		/// <summary>
		/// Gets fighter's current defence value.
		/// </summary>
		public int getDefence()
		{
			int passiveMod = getPassiveModifier(PassiveSkillEffect.defense_per) - getBattle().getGlobalModifiers(
				getTeamNo(), PassiveSkillEffect.debuff_aoe_defense_per);

			return GMath.Round(defence * (1 + ((double)passiveMod / 100)));
		}

		/// <summary>
		/// Gets fighter's current magic value.
		/// </summary>
		public int getMagic(bool getBase = false)
		{
			int passiveMod = 0;
			if (!getBase)
			{
				passiveMod = getPassiveModifier(PassiveSkillEffect.magic_per) - getBattle().getGlobalModifiers(
				getTeamNo(), PassiveSkillEffect.debuff_aoe_magic_per);
			}

			return GMath.Round(magic * (1 + ((double)passiveMod / 100)));
		}

		/// <summary>
		/// Gets fighter's current dodge chance.
		/// </summary>
		public int getDodge()
		{
			int passiveMod = getPassiveModifier(PassiveSkillEffect.dodge_per);
			return dodge + passiveMod;
		}

		/// <summary>
		/// Gets fighter's critical strike chance.
		/// </summary>
		public int getCritChance()
		{
			return crit_chance;
		}

		/// <summary>
		/// Gets fighter's critical strike chance for AoE attacks.
		/// </summary>
		public int getCritChance_AoE()
		{
			return crit_chance;
		}

		/// <summary>
		/// Gets fighter's critical strike value (damage coefficient).
		/// </summary>
		public double getCritValue()
		{
			return crit_val;
		}

		/// <summary>
		/// Determines whether a random event will come true using provided percent chance.
		/// </summary>
		public bool chancePercent(int percent)
		{
			return battle.crossRandchancePercent(percent);
		}

		/// <summary>
		/// Picks random integer value in provided range.
		/// </summary>
		public int randRange(int min, int max)
		{
			return battle.crossRandrandRange(min, max);
		}

		/// <summary>
		/// Determines whether fighter will survive full defence after previewing him from specified unit.
		/// </summary>
		/// <param name="att">The fighter that is seeking for full defence chance.</param>
		public bool isFullDefence(Fighter att)
		{
			int taken = ActiveSkillEffect.melee_hit(att, this, att.getDamage(), true).hp_taken;
			if (getHP() - taken * 10 > 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Determines whether a skill will become ready in specified amount of turns.
		/// </summary>
		/// <param name="skl">The skill to be tested.</param>
		/// <param name="turnsMod">The amount of turns in future to try.</param>
		public bool willSkillBeReadyIn(ActiveSkill skl, int turnsMod)
		{
			if (!skl.isEnabled())
			{
				return false;
			}
			return skl.getTurnsToReady() - turnsMod <= 0 && !(skl.getReqAP() - action_points - turnsMod > 0);
		}

		/// <summary>
		/// Gets the percent at which fighter's power shift will occur.
		/// </summary>
		/// <param name="tolerancePercent">The amount of health in percent to add to potential effect.</param>
		public int getThresholdIfHpBelowPerEffect(int tolerancePercent)
		{
			foreach (PassiveSkill pskl in passive_skills)
			{
				if (pskl.getTrigger() == PassiveSkillTrigger.hp_below_n_per && getHpp() < pskl.getTriggerParam() + tolerancePercent)
				{
					return pskl.getTriggerParam();
				}
			}
			return 0;
		}

		/// <summary>
		/// Gets the percent of health to regenerate on revival.
		/// </summary>
		public int getUnusedReviveHpp()
		{
			foreach (PassiveSkill pskl in passive_skills)
			{
				if (pskl.getEffect() == PassiveSkillEffect.revive_once_with_hp_per && !pskl.getWasUsed())
				{
					return pskl.getValue();
				}
			}
			return 0;
		}

		/// <summary>
		/// Returns whether fighter's magic value became reduced by defensive debuff.
		/// </summary>
		public bool isMagicDebuf()
		{
			int basicMagic = getMagic(true);
			return getMagic() < basicMagic;
		}

		/// <summary>
		/// Returns whether the fighter will receive buff by PersistBuff in specified amount of turns.
		/// </summary>
		public bool willHavePassiveSkillInTurns(PassiveSkillEffect effect)
		{
			int turnsMod = turnsCnt + 1;
			foreach (PassiveSkill pskl in passive_skills)
			{
				int turns = pskl.getTriggerParam();
				if (turns >= 1 && pskl.getEffect() == effect)
				{
					if (pskl.getTrigger() == PassiveSkillTrigger.every_n_turns)
					{
						if (((turnsMod % turns) + 1) >= turns)
						{
							return true;
						}
					}
					else if (pskl.getTrigger() == PassiveSkillTrigger.after_n_turns)
					{
						if (turnsMod >= turns)
						{
							return true;
						}
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Gets rounded percent by specified health value.
		/// </summary>
		public int getHppForHp(int hp)
		{
			return GMath.Ceil((double)hp / hp0 * 100);
		}

		/// <summary>
		/// Adds new buff by provided passive skill effect.
		/// </summary>
		/// <param name="effect">The passive skill effect.</param>
		/// <param name="duration">Remaining turns of effect.</param>
		/// <param name="value">Numeric param of effect.</param>
		public void addNewBuff(PassiveSkillEffect effect, int duration, int value)
		{
			if (effect == PassiveSkillEffect.add_ap)
			{
				increaseAP(value);
				return;
			}
			if (effect == PassiveSkillEffect.heal_val)
			{
				addHP(value);
				return;
			}
			int unusedId = getBattle().getFreePassiveSkillId();
			buffs[unusedId] = new Buff(unusedId, effect, duration, value, getID(), getTeamNo(), true);
		}

		/// <summary>
		/// Removes the buff by passive skill ID.
		/// </summary>
		/// <param name="passiveSkillId">The unique buff id.</param>
		private void unsetBuff(int passiveSkillId,
			bool onlyGlobal = false // if true then only changes global buffs, but leaves local ones (it is safe for iterators)
			)
		{
			if (!buffs.ContainsKey(passiveSkillId))
			{
				return;
			}
			if (PassiveSkillEffectComparer.isOtherAoeTarget(buffs[passiveSkillId].getEffect()))
			{
				getBattle().removeGlobalBuffByPassiveId(passiveSkillId);
			}
			if (!onlyGlobal)
			{
				buffs.Remove(passiveSkillId);
			}
		}

		/// <summary>
		/// Removes non-persistent buffs by passive skills uing their trigger values.
		/// </summary>
		/// <param name="trigger">The trigger condition.</param>
		/// <param name="triggerParam">The value of trigger condition, optional.</param>
		private void unsetBuffsByTrigger(PassiveSkillTrigger trigger, int triggerParam = 0)
		{
			foreach (var pskl in passive_skills)
			{
				int tp = triggerParam > 0 ? pskl.getTriggerParam() : 0;
				if (pskl.getTrigger() == trigger && tp == triggerParam)
				{
					unsetBuff(pskl.getId());
				}
			}
		}

		/// <summary>
		/// Puts a new non-persistent buff by provided passive skill.
		/// </summary>
		/// <param name="pskl">The passive skill that causing a buff.</param>
		private void putBuff(PassiveSkill pskl, int compenstateDuration = 0)
		{
			if (pskl.getEffect() == PassiveSkillEffect.revive_once_with_hp_per)
			{
				return;
			}
			if (pskl.getEffect() == PassiveSkillEffect.add_ap)
			{
				increaseAP(pskl.getValue());
				return;
			}
			int duraiton = pskl.getDuration();
			if (pskl.getEffect() == PassiveSkillEffect.prolong_wait)
			{
				if (pskl.getFighterId() == getID())
				{
					return; // Do not stack gripping buff
				}
				duraiton = pskl.getValue();
			}
			bool isPersistent = PassiveSkillTriggerComparer.isPersistent(pskl.getTrigger());
			var buff = new Buff(
				pskl.getId(), pskl.getEffect(), isPersistent ? 1000000 : duraiton + compenstateDuration,
				pskl.getValue(), getID(), getTeamNo(), false);
			buffs[pskl.getId()] = buff;
			if (PassiveSkillEffectComparer.isOtherAoeTarget(pskl.getEffect()))
			{
				getBattle().putGlobalBuff(buff);
			}
		}

		/// <summary>
		/// Applies passive effects in case the trigger is enabled.
		/// </summary>
		private static void tryEnablePassiveSkills(Fighter source, Fighter target,
			PassiveSkillTrigger trigger, int compensateDuration = 0, int triggerParam = 0)
		{
			foreach (PassiveSkill pskl in source.passive_skills)
			{
				int tmp = triggerParam > 0 ? pskl.getTriggerParam() : 0;
				if (trigger == pskl.getTrigger()
					&& triggerParam == tmp
					&& source.getBattle().crossRandchancePercent(pskl.getChance()))
				{
					if (target != null && PassiveSkillEffectComparer.isOtherSingleTarget(pskl.getEffect()))
					{
						target.putBuff(pskl); // because skill makes debuff we should employ target's id
					}
					else
					{
						source.putBuff(pskl, compensateDuration);
					}

					source.triggered_skills.Add(pskl);
				}
			}
		}

		/// <summary>
		/// Gets the amount of fighter's changed value by passive effect.
		/// </summary>
		public int getPassiveModifier(PassiveSkillEffect effect)
		{
			int adj = 0;
			foreach (KeyValuePair<int, Buff> kvp in buffs)
			{
				Buff buff = kvp.Value;
				if (buff.getEffect() == effect)
				{
					adj += buff.getValue();
				}
			}
			return adj;
		}

		/// <summary>
		/// Starts process needed for dismissal of non-persistent buffs.
		/// </summary>
		public void decreaseBuffsDuration()
		{
			List<int> removeIds = new List<int>();
			foreach (KeyValuePair<int, Buff> kvp in buffs)
			{
				Buff buff = kvp.Value;
				if (!buff.reduce())
				{
					removeIds.Add(buff.getPassiveSkillId());
				}
			}
			foreach (int psId in removeIds)
			{
				unsetBuff(psId);
			}
		}

		/// <summary>
		/// Returns whether the fighter has active skill by its ID.
		/// </summary>
		/// <param name="skill_id">Unique ID of active skill..</param>
		public bool hasSkillById(int skill_id)
		{
			return active_skills.ContainsKey(skill_id);
		}

		/// <summary>
		/// Gets an active skill by unique ID.
		/// </summary>
		/// <param name="skill_id">Unique ID.</param>
		public ActiveSkill getSkillById(int skill_id)
		{
			return active_skills[skill_id];
		}

		/// <summary>
		/// Gets any active skill available in current situation, null otherwice.
		/// </summary>
		public ActiveSkill getAnySkill()
		{
			foreach (KeyValuePair<int, ActiveSkill> kvp in active_skills)
			{
				ActiveSkill skl = kvp.Value;
				if (skl.isReady() && skl.isEnabled() && skl.getReqAP() <= action_points)
				{
					return skl;
				}
			}
			return null;
		}

		/// <summary>
		/// Gets any active damaging skill available in current situation, null otherwice.
		/// </summary>
		/// <param name="considerNotReady">Determines whether not-ready skills count.</param>
		public ActiveSkill getAnyDamageSkill(bool considerNotReady = false)
		{
			foreach (KeyValuePair<int, ActiveSkill> kvp in active_skills)
			{
				ActiveSkill skl = kvp.Value;
				if (skl.getSkillTarget() == BattleTarget.Enum.enemy && skl.isEnabled())
				{
					if (considerNotReady)
					{
						return skl;
					}
					else if (skl.isReady() && skl.getReqAP() <= action_points)
					{
						return skl;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Gets any damaging AoE skill available in current situation, null otherwice.
		/// </summary>
		public ActiveSkill getAnyDamageAllSkill()
		{
			foreach (KeyValuePair<int, ActiveSkill> kvp in active_skills)
			{
				ActiveSkill skl = kvp.Value;
				if (skl.getSkillTarget() == BattleTarget.Enum.all_enemies && skl.isEnabled())
				{
					if (skl.isReady() && skl.getReqAP() <= action_points)
					{
						return skl;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Gets any healing active skill available in current situation, null otherwice.
		/// </summary>
		public ActiveSkill getAnyHealSkill()
		{
			foreach (KeyValuePair<int, ActiveSkill> kvp in active_skills)
			{
				ActiveSkill skl = kvp.Value;
				if (skl.isHealSkill() && skl.isEnabled())
				{
					if (skl.isReady() && skl.getReqAP() <= action_points)
					{
						return skl;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Applies fighter's attack, damage and other consequences.
		/// </summary>
		/// <param name="attacker">Attacking enemy.</param>
		/// <param name="skl">Active skill used or null, if auto attack was applied instead.</param>
		public void take(Fighter attacker, ActiveSkill skl = null)
		{
			ActiveSkillResult skillResult;
			bool was_immunity = false;
			bool wasFireballMelee = false;
			bool wasBossBattleMageOnce = false;
			if (skl == null)
			{
				if (attacker.ifalive_minion == MinionModifier.fireball_melee && attacker.hasAliveMinions())
				{
					wasFireballMelee = true;
					skillResult = ActiveSkillEffect.magic_hit(attacker, this, attacker.ifalive_minion_param, BattleTarget.Enum.enemy, false);
				}
				else if (attacker.ai == FighterAI.mob_boss_battle_event_mage)
				{
					skillResult = ActiveSkillEffect.magic_hit(attacker, this, attacker.getDamage(), BattleTarget.Enum.enemy, false);
					wasBossBattleMageOnce = true;
				}
				else
				{
					skillResult = ActiveSkillEffect.melee_hit(attacker, this, attacker.getDamage(), false);
				}
			}
			else
			{
				skillResult = skl.executeSkill(attacker, this, false);
			}
			if (ifalive_minion == MinionModifier.immune && hasAliveMinions())
			{
				was_immunity = true;
			}

			// if defender was killed
			if (isDead())
			{
				int revive = 0;
				foreach (PassiveSkill pskl in passive_skills)
				{
					if (pskl.getEffect() == PassiveSkillEffect.revive_once_with_hp_per && !pskl.getWasUsed())
					{
						revive = pskl.getValue();
						triggered_skills.Add(pskl);
						pskl.setWasUsed(true);
						break;
					}
				}
				if (revive > 0)
				{
					hp = GMath.Round(hp0 * revive / 100.0);
				}
				if (isDead())
				{
					tryEnablePassiveSkills(attacker, this, PassiveSkillTrigger.enemy_killed, 1);
					foreach (KeyValuePair<int, Buff> kvp in buffs)
					{
						Buff buff = kvp.Value;
						unsetBuff(buff.getPassiveSkillId(), true);
					}
				}
			}

			PassiveSkillTrigger trigger = PassiveSkillTrigger.hit_melee;
			if (skl != null)
			{
				switch (skl.getSkillTarget())
				{
				case BattleTarget.Enum.self:
					trigger = PassiveSkillTrigger.use_skill_heal;
					break;
				case BattleTarget.Enum.enemy:
					trigger = PassiveSkillTrigger.use_skill_damage;
					break;
				case BattleTarget.Enum.all_enemies:
					trigger = PassiveSkillTrigger.use_skill_aoe;
					break;
				}
			}
			tryEnablePassiveSkills(attacker, this, trigger, 1);

			// all self effects, like self-buffs, must be applied at this point
			foreach (PassiveSkill pskl in attacker.triggered_skills)
			{
				if (pskl.getEffect() == PassiveSkillEffect.prolong_wait)
				{
					wait += pskl.getValue();
					putBuff(pskl);
				}
			}

			List<string> log_msg = new List<string>();
			if (wasBossBattleMageOnce)
			{
				log_msg.Add("+skl=" + 1);
			}
			else
			{
				log_msg.Add("+skl=" + (skl != null ? skl.getID() : 0));
			}
			if (wasFireballMelee)
			{
				log_msg.Add("+m_melee_fireball");
			}
			if (skillResult.damage > 0)
			{
				log_msg.Add("+dmg=" + skillResult.damage);
			}
			if (skillResult.full_defence > 0)
			{
				log_msg.Add("-fdef=" + skillResult.full_defence);
			}
			if (skillResult.was_crit)
			{
				log_msg.Add("+crit");
			}
			if (skillResult.leach_heal > 0)
			{
				log_msg.Add("+leach=" + skillResult.leach_heal);
			}
			if (skillResult.hp_taken > 0)
			{
				log_msg.Add("-dmg=" + skillResult.hp_taken);
			}
			if (skillResult.hp_taken < 0)
			{
				log_msg.Add("+heal=" + Math.Abs(skillResult.hp_taken));
			}
			if (skillResult.was_dodge)
			{
				log_msg.Add("-dodge");
			}
			if (skillResult.was_ressurection)
			{
				log_msg.Add("-undead");
			}
			if (skillResult.stunned_on > 0)
			{
				log_msg.Add("-stun=" + skillResult.stunned_on);
			}
			if (was_immunity)
			{
				log_msg.Add("-m_immunity");
			}
			foreach (PassiveSkill pskl in attacker.triggered_skills)
			{
				string modifier = "+";
				if (pskl.getEffect() == PassiveSkillEffect.prolong_wait
					|| PassiveSkillEffectComparer.isOtherSingleTarget(pskl.getEffect())
					|| PassiveSkillEffectComparer.isOtherAoeTarget(pskl.getEffect()))
				{
					modifier = "-";
				}
				log_msg.Add(modifier + "passive=" + pskl.getId() + "," + pskl.getEffect() + "," + pskl.getFighterId() + "," + pskl.getValue() + "," + pskl.getDuration());
			}
			if (getID() != attacker.getID())
			{
				foreach (PassiveSkill pskl in triggered_skills)
				{
					log_msg.Add("-passive=" + pskl.getId() + "," + pskl.getEffect() + "," + pskl.getFighterId() + "," + pskl.getValue() + "," + pskl.getDuration());
				}
			}
			for (int i = 0; i < log_msg.Count; i++)
			{
				log_msg[i] = (i == 0 ? "[" : "") + "\"" + log_msg[i] + "\"" + (i == log_msg.Count - 1 ? "]" : "");
			}

			List<string> clog_msg = new List<string>();
			clog_msg.Add("\"A\"");
			clog_msg.Add(attacker.toShortDataArray());
			clog_msg.Add(this.toShortDataArray());
			clog_msg.AddRange(log_msg);

			battle.addClientLog(clog_msg);

			// cleanup
			triggered_skills.Clear();
			attacker.triggered_skills.Clear();
		}

		/// <summary>
		/// Starts process needed for decreasing waits and buffs once they are passed.
		/// </summary>
		public void decreaseWaits()
		{
			wait--;
			if (wait == 0)
			{
				wait = wait0;
			}
			foreach (KeyValuePair<int, ActiveSkill> kvp in active_skills)
			{
				ActiveSkill skl = kvp.Value;
				skl.doCooldown();
			}
			turnsCnt++;
			bossPoints++;

			List<string> log_msg = new List<string>();

			foreach (PassiveSkill pskl in passive_skills)
			{
				int turns = pskl.getTriggerParam();
				if (turns >= 1)
				{
					if (pskl.getTrigger() == PassiveSkillTrigger.before_n_turns && turnsCnt == turns)
					{
						unsetBuffsByTrigger(PassiveSkillTrigger.before_n_turns, turns);
					}
					if ((pskl.getTrigger() == PassiveSkillTrigger.after_n_turns && turnsCnt == turns)
						|| (pskl.getTrigger() == PassiveSkillTrigger.every_n_turns && (turnsCnt % turns) == 0))
					{
						putBuff(pskl, 1);
						log_msg.Add("passive=" + pskl.getId() + "," + pskl.getEffect() + "," + pskl.getFighterId() + "," + pskl.getValue() + "," + pskl.getDuration());
					}
				}
			}
			int healPer = getPassiveModifier(PassiveSkillEffect.heal_per);
			if (healPer > 0)
			{
				int heal = GMath.Round(hp0 * (healPer / 100.0));
				addHP(heal);
				log_msg.Add("heal=" + heal);
			}
			int healVal = getPassiveModifier(PassiveSkillEffect.heal_val);
			if (healVal > 0)
			{
				addHP(healVal);
				log_msg.Add("heal=" + healVal);
			}
			if (ifalive_minion == MinionModifier.heal_by && hasAliveMinions())
			{
				int healAmount = ifalive_minion_param;
				addHP(healAmount);
				log_msg.Add("heal=" + healAmount);
			}

			decreaseBuffsDuration();

			List<string> clog_msg = new List<string>();
			clog_msg.Add("\"W\"");
			clog_msg.Add(this.toShortDataArray());
			if (log_msg.Count != 0)
			{
				for (int i = 0; i < log_msg.Count; i++)
				{
					log_msg[i] = (i == 0 ? "[" : "") + "\"" + log_msg[i] + "\"" + (i == log_msg.Count - 1 ? "]" : "");
				}
				clog_msg.AddRange(log_msg);
			}
			battle.addClientLog(clog_msg);
		}
	}

	/// <summary>
	/// Represents the effect that modifies the fighter.
	/// </summary>
	public class Buff
	{
		/// <summary>
		/// The energy effect to be applied.
		/// </summary>
		private readonly PassiveSkillEffect effect;

		/// <summary>
		/// Numerical parameter of the effect.
		/// </summary>
		private readonly int value;

		/// <summary>
		/// Remaining amount of turns until decay.
		/// </summary>
		private int duration;

		/// <summary>
		/// Passive skill's identifier that the buff has originated from.
		/// </summary>
		private readonly int passiveSkillId;

		/// <summary>
		/// Fighter's identifier that caused the buff.
		/// </summary>
		private readonly int srcFighterId;

		/// <summary>
		/// The team of source fighter.
		/// </summary>
		private readonly int srcFighterTeam;

		/// <summary>
		/// Is buff effect on boss challenge for human player.
		/// </summary>
		private readonly bool b_isBossChallengeBuf;

		/// <summary>
		/// Initializes the buff.
		/// </summary>
		/// <param name="passive_skill_id">Passive skill's identifier that the buff has originated from.</param>
		/// <param name="effect">The energy effect to be applied.</param>
		/// <param name="duration">Remaining amount of turns until decay.</param>
		/// <param name="value">Numerical parameter of the effect.</param>
		/// <param name="srcFighterId">Fighter's identifier that caused the buff.</param>
		/// <param name="srcFighterTeam">The team of source fighter.</param>
		/// <param name="isBossChallengeBuf">Is buff effect on boss challenge for human player.</param>
		public Buff(int passive_skill_id, PassiveSkillEffect effect, int duration, int value, int srcFighterId, int srcFighterTeam, bool isBossChallengeBuf)
		{
			passiveSkillId = passive_skill_id;
			this.effect = effect;
			this.duration = duration;
			this.value = value;
			this.srcFighterId = srcFighterId;
			this.srcFighterTeam = srcFighterTeam;
			b_isBossChallengeBuf = isBossChallengeBuf;
		}

		/// <summary>
		/// Gets the value.
		/// </summary>
		public int getValue()
		{
			return value;
		}

		/// <summary>
		/// Gets the effect.
		/// </summary>
		public PassiveSkillEffect getEffect()
		{
			return effect;
		}

		/// <summary>
		/// Gets the duration.
		/// </summary>
		public int getDuration()
		{
			return duration;
		}

		/// <summary>
		/// Gets the source fighter id.
		/// </summary>
		public int getSrcFighterId()
		{
			return srcFighterId;
		}

		/// <summary>
		/// Returns true if the buff was placed by fighter's team.
		/// </summary>
		public bool isFromTeam(int teamNo)
		{
			return srcFighterTeam == teamNo;
		}

		/// <summary>
		/// Gets the passive skill ID.
		/// </summary>
		/// <returns></returns>
		public int getPassiveSkillId()
		{
			return passiveSkillId;
		}

		/// <summary>
		/// Returns whether this buff is a boss challenge buff.
		/// </summary>
		/// <returns></returns>
		public bool isBossChallengeBuf()
		{
			return b_isBossChallengeBuf;
		}

		/// <summary>
		/// Brings the buf closer to decay.
		/// </summary>
		public bool reduce()
		{
			duration--;
			return duration > 0;
		}

		/// <summary>
		/// Serializes the buffs's state for client update.
		/// </summary>
		public string toDataArray()
		{
			return "[" + passiveSkillId + ",\"" + effect + "\"," + value + "," + duration + "]";
		}
	}
}
