/*
 * Runs a turn-based fight between two teams, each a list of waves of fighters, and records it as a
 * list of bracketed client log entries. The constructor prepares the fighters. Callers then either
 * play the whole fight with simulateBattle or step it with nextSimulationMove and
 * actionExecuteMove; both paths call nextAutoMove, which plays one side's move, switches
 * current_team and advances waves. Team 1 moves come from a queued move list, checked by
 * verifyClientMove, or else from an AI. The simulator's own draws come from one seeded
 * CrossPlatformRand. parseBattle builds an instance from a parsed JSON dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;


namespace Tornelia.Raltetix.Battle.BattleSimulator
{
	public class BattleSimulator
	{
		/// <summary>
		/// Each team is copied into new wave lists. Every fighter is initialized with its team
		/// number (1 or 2) and a running passive-skill id shared by both teams, team 1 first. A
		/// seed of 0 or below is replaced by a random one in 1..99,999,999. Both teams need a
		/// non-empty first wave, because is_pvp reads the first fighter of each.
		/// </summary>
		public BattleSimulator(IEnumerable<List<Fighter>> team1, IEnumerable<List<Fighter>> team2, int seed = 0)
		{
			random = new CrossPlatformRand((seed > 0) ? seed : new System.Random().Next(1, 100000000));
			int next_passive_skill_id = 1;
			this.team1 = new List<List<Fighter>>();
			foreach (List<Fighter> wave in team1)
			{
				List<Fighter> wave_copy = new List<Fighter>();
				foreach (Fighter fighter in wave)
				{
					fighter.initMissingParams(this, 1, ref next_passive_skill_id);
					wave_copy.Add(fighter);
				}
				this.team1.Add(wave_copy);
			}
			this.team2 = new List<List<Fighter>>();
			foreach (List<Fighter> wave in team2)
			{
				List<Fighter> wave_copy = new List<Fighter>();
				foreach (Fighter fighter in wave)
				{
					fighter.initMissingParams(this, 2, ref next_passive_skill_id);
					wave_copy.Add(fighter);
				}
				this.team2.Add(wave_copy);
			}
			current_team = 1;
			is_pvp = (this.team1[0][0].isPlayer() && this.team2[0][0].isPlayer());
			// Keeps the counter left after the last fighter; getFreePassiveSkillId hands out
			// values above it.
			passiveSkillId = next_passive_skill_id;
		}

		/// <summary>
		/// Sets which side nextAutoMove plays next. It expects 1 or 2, and nextAutoMove treats any
		/// value other than 1 as team 2.
		/// </summary>
		public void forceFirstTeam(int first_team = 1)
		{
			current_team = first_team;
		}

		/// <summary>
		/// Team 2 wins once team 1's turn count reaches this limit; nextAutoMove checks it in two
		/// places.
		/// </summary>
		public void forceTurnsLimit(int turns_limit)
		{
			turns_max = turns_limit;
		}

		/// <summary>
		/// Turns on dialogue offers. Every nTurnsDialogue counted team 2 moves, the log gets a "D"
		/// entry built from the three skill lists, and a queued "100-n" move picks option n.
		/// nTurnsDialogue must be nonzero, because nextAutoMove takes the count modulo it.
		/// </summary>
		public void forceTurnsSelectDialogue(int nTurnsDialogue, int nTurnsDamageIncrement, List<DialogueSkill> list1, List<DialogueSkill> list2, List<DialogueSkill> list3)
		{
			is_select_dialogue = true;
			turns_select_dialogue = nTurnsDialogue;
			turns_damage_increment = nTurnsDamageIncrement;
			dialogueSkills1 = list1;
			dialogueSkills2 = list2;
			dialogueSkills3 = list3;
		}

		/// <summary>
		/// Changed only through forceTurnsSelectDialogue; it stays 1 otherwise.
		/// </summary>
		public int getTurnsDamageIncrementInterval()
		{
			return turns_damage_increment;
		}

		/// <summary>
		/// Rewinds every fighter and all per-fight state. With new_seed, a fresh random seed is
		/// drawn and its first value picks the starting team (1 or 2). Without it, the generator
		/// restarts from the base seed so the draws repeat the original sequence, and current_team
		/// is left as it is.
		/// </summary>
		public void resetBattle(bool new_seed = true)
		{
			if (new_seed)
			{
				random = new CrossPlatformRand(new System.Random().Next(1, 100000000));
				current_team = this.crossRandrandRange(1, 2);
			}
			else
			{
				random = new CrossPlatformRand(getSeed0());
			}
			foreach (List<Fighter> wave in team1)
			{
				foreach (Fighter fighter in wave)
				{
					fighter.resetFighter(true);
				}
			}
			foreach (List<Fighter> wave in team2)
			{
				foreach (Fighter fighter in wave)
				{
					fighter.resetFighter(true);
				}
			}
			wave1 = 0;
			wave2 = 0;
			turns_count = 0;
			team2_attacks_count = 0;
			dialogue_last_shown_at = 0;
			dialogue_last_apply_at = 0;
			battle_moves = new List<string>();
			safety_counter = 0;
			winner_team = -1;
			battle_error = "";
			client_log = new List<string>();
			client_log_last_get_idx = 0;
			hero_move_log = new List<string>();
			globalBufs = new List<Buff>();
		}

		/// <summary>
		/// This seed is also used as battle_id in getBattleSimJson and to regenerate dialogue
		/// options.
		/// </summary>
		public int getSeed0()
		{
			return random.GetBaseSeed();
		}

		public string getMovesQueue()
		{
			return movesQueue;
		}

		/// <summary>
		/// Pre-increments, so successive calls return consecutive values starting one above the
		/// counter the constructor left.
		/// </summary>
		public int getFreePassiveSkillId()
		{
			return ++passiveSkillId;
		}

		/// <summary>
		/// The hash covers the exact text of getFormattedClientLog, so any change to entry
		/// formatting or order changes it.
		/// </summary>
		public string CalculateFlowMd5()
		{
			return CrossPlatformRand.GenerateMD5(this.getFormattedClientLog());
		}

		public string getFormattedClientLog()
		{
			// Every entry, the last one included, is followed by ",\n".
			StringBuilder stringBuilder = new StringBuilder();
			foreach (string line in client_log)
			{
				stringBuilder.Append(line + ",\n");
			}
			return stringBuilder.ToString();
		}

		public void addClientLog(List<string> line)
		{
			// Wraps the already-quoted items in brackets; for example, the items "B" and
			// "turns=3", each with its quotes, become ["B","turns=3"].
			client_log.Add("[" + string.Join(",", line.ToArray()) + "]");
		}

		public List<string> getClientLog()
		{
			return client_log;
		}

		/// <summary>
		/// Returns only the entries added since the previous call and moves the cursor to the end.
		/// The first call returns the whole log, and an empty list comes back when nothing is new,
		/// so getBattleSimJson sends each entry once.
		/// </summary>
		public List<string> getLastClientLog()
		{
			int idx = client_log_last_get_idx;
			int length = client_log.Count - idx;
			client_log_last_get_idx = client_log.Count;
			if (length > 0)
			{
				return client_log.GetRange(idx, length);
			}
			return new List<string>();
		}

		public int getTurnsDone()
		{
			return turns_count;
		}

		/// <summary>
		/// Non-zero only in PvP, where it is the absolute id of the first fighter in team 1's first
		/// wave.
		/// </summary>
		public int getTeam1FighterID()
		{
			if (is_pvp && team1.Count != 0)
			{
				return Math.Abs(team1[0][0].getID());
			}
			return 0;
		}

		public int getTeam2FighterID()
		{
			if (is_pvp && team2.Count != 0)
			{
				return Math.Abs(team2[0][0].getID());
			}
			return 0;
		}

		/// <summary>
		/// Results are given from team 1's side. A winner_team of -1 (not decided, or the fight
		/// ended without setting it) gives "draw".
		/// </summary>
		public string getBattleResult()
		{
			switch (winner_team)
			{
			case 1:
				return "win";
			case 2:
				return "lost";
			default:
				return "draw";
			}
		}

		public string getBattleError()
		{
			return battle_error;
		}

		public int getBattleResultInt()
		{
			return winner_team;
		}

		public List<string> getHeroMoveLog()
		{
			return hero_move_log;
		}

		/// <summary>
		/// Both bounds are inclusive and may come in either order.
		/// </summary>
		public int crossRandrandRange(int a, int b)
		{
			return random.NextRange(a, b);
		}

		public bool crossRandchancePercent(float chance_percent)
		{
			return random.ChancePercent(chance_percent);
		}

		/// <summary>
		/// Snapshots the generator's position so restoreSeed can replay the same draws afterwards.
		/// </summary>
		public void storeSeed()
		{
			random.storeSeed();
		}

		public void restoreSeed()
		{
			random.restoreSeed();
		}

		public void putGlobalBuff(Buff buff)
		{
			globalBufs.Add(buff);
		}

		public void removeGlobalBuffByPassiveId(int psklId)
		{
			// Walks backward so that RemoveAt cannot skip the element that shifts into the freed
			// index; every buff with the given passive id is removed.
			for (int i = globalBufs.Count - 1; i >= 0; i--)
			{
				if (globalBufs[i].getPassiveSkillId() == psklId)
				{
					globalBufs.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Sums the values of global buffs with this effect that come from teamNo. For effects that
		/// isOtherAoeTarget flags, it counts the opposing team's buffs instead; for example, teamNo
		/// 1 with such an effect adds up the matching buffs from team 2.
		/// </summary>
		public int getGlobalModifiers(int teamNo, PassiveSkillEffect effect)
		{
			int total = 0;
			foreach (Buff buff in globalBufs)
			{
				if (buff.getEffect() == effect)
				{
					int buffTeamNo = teamNo;
					if (PassiveSkillEffectComparer.isOtherAoeTarget(buff.getEffect()))
					{
						buffTeamNo = (teamNo == 1) ? 2 : 1;
					}
					if (buff.isFromTeam(buffTeamNo))
					{
						total += buff.getValue();
					}
				}
			}
			return total;
		}

		/// <summary>
		/// Uses the same team selection as getGlobalModifiers, but covers every effect and returns
		/// the buffs themselves.
		/// </summary>
		public List<Buff> getAllGlobalModifiers(int teamNo)
		{
			List<Buff> list = new List<Buff>();
			foreach (Buff buff in globalBufs)
			{
				int buffTeamNo = teamNo;
				if (PassiveSkillEffectComparer.isOtherAoeTarget(buff.getEffect()))
				{
					buffTeamNo = (teamNo == 1) ? 2 : 1;
				}
				if (buff.isFromTeam(buffTeamNo))
				{
					list.Add(buff);
				}
			}
			return list;
		}

		/// <summary>
		/// A fighter acts in this move only if it is alive and its wait is exactly 1. nextAutoMove
		/// lowers the waits after the move.
		/// </summary>
		private static IEnumerable<Fighter> getCurrentAttackers(IEnumerable<Fighter> wave)
		{
			List<Fighter> list = new List<Fighter>();
			foreach (Fighter fighter in wave)
			{
				if (fighter.isAlive() && fighter.getWait() == 1)
				{
					list.Add(fighter);
				}
			}
			return list;
		}

		private static bool isWaveDead(IEnumerable<Fighter> wave)
		{
			foreach (Fighter fighter in wave)
			{
				if (fighter.isAlive())
				{
					return false;
				}
			}
			return true;
		}

		private static bool isPlayerWave(IList<Fighter> wave)
		{
			// Judges the whole wave by its first fighter, so an empty wave throws.
			return wave[0].isPlayer();
		}

		public bool anyAliveMinion(int team_no)
		{
			// Looks only at the team's current wave, at positions 2 and 3.
			foreach (Fighter fighter in (team_no == 1) ? team1[wave1] : team2[wave2])
			{
				if (fighter.isAlive() && (fighter.getPosition() == 2 || fighter.getPosition() == 3))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Plays one client action. It runs any pending team 2 moves, then team 1's move as
		/// "skl-target" (or an AI choice when either value is -1). If the fight goes on, it also
		/// runs team 2's reply. The JSON holds only the log entries added since the last fetch.
		/// </summary>
		public static string actionExecuteMove(BattleSimulator battle, int skl_no, int target)
		{
			string move = "";
			if (skl_no != -1 && target != -1)
			{
				move = skl_no + "-" + target;
			}
			bool in_progress = battle.nextSimulationMove(false, move, false);
			if (in_progress)
			{
				in_progress = battle.nextSimulationMove(true, "", false);
			}
			return battle.getBattleSimJson(in_progress);
		}

		/// <summary>
		/// Built by string concatenation. is_end is 1 once the fight has stopped, and battle_id is
		/// the base seed.
		/// </summary>
		public string getBattleSimJson(bool in_progress)
		{
			return "{\"battle_sim\":{\"battle_id\":"
				+ this.getSeed0()
				+ ",\"log\":["
				+ string.Join(",", this.getLastClientLog().ToArray())
				+ "],\"is_end\":"
				+ (in_progress ? 0 : 1)
				+ ",\"error\":\""
				+ this.getBattleError()
				+ "\"}}";
		}

		/// <summary>
		/// Plays the fight to its end. A '.'-separated list such as "12-2.0-1" feeds team 1 moves
		/// in order. Once the list runs out, or if none is given, team 1 moves are chosen by AI.
		/// </summary>
		public void simulateBattle(string battle_moves = "")
		{
			if (battle_moves.Length > 0)
			{
				this.battle_moves.AddRange(battle_moves.Split('.'));
			}
			while (this.nextAutoMove(battle_moves.Length > 0))
			{
			}
		}

		/// <summary>
		/// First lets team 2 act until it is team 1's turn or the fight ends, and enemy_only stops
		/// there. Otherwise it plays one team 1 move, taken from single_move when given and chosen
		/// by AI when not.
		/// </summary>
		public bool nextSimulationMove(bool enemy_only = false, string single_move = "", bool use_ai = false)
		{
			bool in_progress = true;
			while (current_team == 2 && in_progress)
			{
				in_progress = nextAutoMove(false);
			}
			if (enemy_only)
			{
				return in_progress;
			}
			if (single_move.Length != 0)
			{
				// single_move replaces any queued moves. The "0-0" after it is taken by a second
				// team 1 attacker acting in this same move; if that entry fails verifyClientMove,
				// that fighter falls back to the AI.
				battle_moves.Clear();
				battle_moves.Add(single_move);
				battle_moves.Add("0-0");
				in_progress = nextAutoMove(true);
			}
			else
			{
				in_progress = nextAutoMove(false);
			}
			return in_progress;
		}

		/// <summary>
		/// Plays one move for current_team's current wave and returns whether the fight continues.
		/// The order is: safety cap; turn count and limit (team 1 only); end if either current wave
		/// is already dead; each ready attacker picks and applies an action; waits drop; a possible
		/// dialogue offer; side switch; wave advance or win; and a final turn-limit check.
		/// battle_error is cleared on entry, so it only reports this move's problem.
		/// </summary>
		private bool nextAutoMove(bool use_movelist)
		{
			battle_error = "";
			safety_counter++;
			// Counts calls since construction or the last reset. Past 1000, the fight stops with
			// an error and winner_team stays unchanged.
			if (safety_counter > 1000)
			{
				battle_error = "Battle too long!";
				return false;
			}
			List<List<Fighter>> attacking_team;
			List<List<Fighter>> defending_team;
			int att_wave;
			int def_wave;
			int att_team_no;
			int def_team_no;
			if (current_team == 1)
			{
				attacking_team = team1;
				defending_team = team2;
				att_wave = wave1;
				def_wave = wave2;
				att_team_no = 1;
				def_team_no = 2;
				// Only team 1 moves count as turns.
				turns_count++;
				addClientLog(new List<string>
				{
					"\"B\"",
					"\"turns=" + turns_count + "\""
				});
				if (turns_count >= turns_max)
				{
					winner_team = 2;
					addClientLog(new List<string>
					{
						"\"B\"",
						"\"end=" + winner_team + "\""
					});
					return false;
				}
			}
			else
			{
				attacking_team = team2;
				defending_team = team1;
				att_wave = wave2;
				def_wave = wave1;
				att_team_no = 2;
				def_team_no = 1;
			}
			// Ends without touching winner_team, so a fight that reaches this point with no winner
			// reports "draw".
			if (isWaveDead(attacking_team[att_wave]) || isWaveDead(defending_team[def_wave]))
			{
				addClientLog(new List<string>
				{
					"\"B\"",
					"\"end=" + winner_team + "\""
				});
				return false;
			}
			// These two flags decide whether this move counts toward team2_attacks_count, which
			// schedules dialogue offers.
			bool team2_attacked = false;
			bool boss_stunned = false;
			foreach (Fighter attacker in getCurrentAttackers(attacking_team[att_wave]))
			{
				bool move_chosen = false;
				List<Fighter> att_targets = new List<Fighter>();
				ActiveSkill skl_att = null;
				if (attacker.getTeamNo() == 2)
				{
					team2_attacked = true;
				}
				if (attacker.getTeamNo() == 1 && use_movelist)
				{
					string forced_move = "";
					if (battle_moves.Count != 0)
					{
						forced_move = battle_moves[0];
						battle_moves.RemoveAt(0);
						string[] move_parts = forced_move.Split('-');
						// A "100-n" entry is a dialogue choice, not an attack. If n is outside
						// 1..3 or cannot be parsed (TryParse leaves 0), it becomes 1.
						if (move_parts.Length == 2 && move_parts[0] == "100")
						{
							int dialogue_no;
							int.TryParse(move_parts[1], out dialogue_no);
							if (dialogue_no < 1 || dialogue_no > 3)
							{
								dialogue_no = 1;
							}
							int dialogue_heal = 0;
							// Applies only when an offer was logged after the last applied one, so
							// each offer is used at most once. The options are rebuilt with the
							// same arguments that produced the logged "D" entry: the base seed and
							// the count at which it was shown.
							if (dialogue_last_apply_at < dialogue_last_shown_at)
							{
								List<DialogueSkill> dialogues = DialogueSkill.randomizeDialogueEffects(getSeed0(), dialogue_last_shown_at, dialogueSkills1, dialogueSkills2, dialogueSkills3);
								dialogue_last_apply_at = dialogue_last_shown_at;
								DialogueSkill dialogueSkill = dialogues[dialogue_no - 1];
								// If the chosen option costs more boss points than the attacker
								// has, the first option is tried instead. If that one also costs
								// too much, nothing is applied.
								if (attacker.getBossPoints() < dialogueSkill.getCost())
								{
									dialogueSkill = dialogues[0];
								}
								if (attacker.getBossPoints() >= dialogueSkill.getCost())
								{
									attacker.chargeBossPoints(dialogueSkill.getCost());
									attacker.addNewBuff(dialogueSkill.getEffect(), dialogueSkill.getDuration(), dialogueSkill.getValue());
									if (dialogueSkill.getEffect() == PassiveSkillEffect.heal_val)
									{
										dialogue_heal = dialogueSkill.getValue();
									}
								}
							}
							List<string> wait_log = new List<string>();
							wait_log.Add("\"W\"");
							wait_log.Add(attacker.toShortDataArray());
							if (dialogue_heal > 0)
							{
								wait_log.Add("[\"heal=" + dialogue_heal + "\"]");
							}
							addClientLog(wait_log);
							// Returns before the side switch and the wait decrease, so the next
							// call is again a team 1 move and counts another turn.
							return true;
						}
					}
					// A failure leaves battle_error set, but the fight goes on: the outputs are
					// cleared and the AI below picks the move.
					move_chosen = verifyClientMove(forced_move, attacker, attacking_team[att_wave], defending_team[def_wave], out att_targets, out skl_att);
					if (!move_chosen)
					{
						att_targets = new List<Fighter>();
						skl_att = null;
					}
				}
				// A player fighter without a valid queued move lets the AI choose a skill id (0
				// for melee) and a position. skill_pos then aims the chosen skill's own target
				// type.
				if (!move_chosen && attacker.isPlayer())
				{
					List<Fighter> targets = BattleTarget.getTargets(BattleTarget.Enum.all_enemies, attacker, attacking_team[att_wave], defending_team[def_wave], true, 0);
					int skill_id;
					int skill_pos;
					if (is_pvp)
					{
						PvpAI.getTarget(attacker, targets, out skill_id, out skill_pos);
					}
					else
					{
						PlayerMobsWaveAI.getTarget(attacker, targets, out skill_id, out skill_pos);
					}
					if (skill_id != 0)
					{
						skl_att = attacker.getSkillById(skill_id);
					}
					att_targets = BattleTarget.getTargets((skl_att != null) ? skl_att.getSkillTarget() : BattleTarget.Enum.enemy, attacker, attacking_team[att_wave], defending_team[def_wave], true, skill_pos);
					move_chosen = true;
				}
				// A non-player fighter uses whatever skill getAnySkill offers, but only if that
				// skill finds targets.
				if (!move_chosen && !attacker.isPlayer())
				{
					ActiveSkill anySkill = attacker.getAnySkill();
					if (anySkill != null)
					{
						att_targets = BattleTarget.getTargets(anySkill.getSkillTarget(), attacker, attacking_team[att_wave], defending_team[def_wave], anySkill.worksOnAlive(), 0);
						if (att_targets.Count != 0)
						{
							skl_att = anySkill;
						}
					}
				}
				// Whenever no targets were found, falls back to the default enemy pick.
				if (att_targets.Count == 0)
				{
					att_targets = BattleTarget.getTargets(BattleTarget.Enum.enemy, attacker, attacking_team[att_wave], defending_team[def_wave], true, 0);
				}
				// A disabled skill chosen on any path stops the fight with an error.
				if (skl_att != null && !skl_att.isEnabled())
				{
					battle_error = "attacker's #" + attacker.getID() + " skill #" + skl_att.getID() + " is disabled";
					return false;
				}
				bool first_target = true;
				foreach (Fighter fighter in att_targets)
				{
					fighter.take(attacker, skl_att);
					// Counts as a boss stun only when FLAG_BOSS_CHALLENGE_STUN_FIX is set and a
					// team 2 target's wait is 2 or more after the hit.
					if (fighter.getTeamNo() == 2 && fighter.getWait() >= 2 && BattleSimulatorParams.isFlag(BattleSimulatorParams.FLAG_BOSS_CHALLENGE_STUN_FIX))
					{
						boss_stunned = true;
					}
					// hero_move_log records team 1 actions. An all_enemies skill is logged once as
					// "id-*", a heal skill as "id-0" per target, and anything else as
					// "id-position" per target, with id 0 for melee; for example, skill 7 on the
					// enemy at position 2 gives "7-2".
					if (attacker.getTeamNo() == 1)
					{
						if (skl_att != null && skl_att.getSkillTarget() == BattleTarget.Enum.all_enemies)
						{
							if (first_target)
							{
								hero_move_log.Add(skl_att.getID() + "-*");
							}
						}
						else if (skl_att != null && skl_att.isHealSkill())
						{
							hero_move_log.Add(skl_att.getID() + "-0");
						}
						else
						{
							hero_move_log.Add(((skl_att != null) ? skl_att.getID() : 0) + "-" + fighter.getPosition());
						}
					}
					first_target = false;
				}
				// A skill goes on cooldown and costs its required AP; a melee attack earns 1 AP
				// instead.
				if (skl_att != null)
				{
					skl_att.startCooldown(true);
					attacker.chargeAP(skl_att.getReqAP());
				}
				else
				{
					attacker.increaseAP(1);
				}
			}
			if (team2_attacked || boss_stunned)
			{
				team2_attacks_count++;
			}
			// decreaseWaits is called on every fighter in the wave, including dead ones and those
			// that did not act.
			foreach (Fighter fighter in attacking_team[att_wave])
			{
				fighter.decreaseWaits();
			}
			// Offers dialogue after a team 2 move when the count is a new multiple of
			// turns_select_dialogue and team 1's wave still has a fighter alive. With an interval
			// of 3, offers come at counts 3, 6 and 9. The != check blocks a repeat offer when a
			// move left the count unchanged.
			if (att_team_no == 2 && is_select_dialogue && team2_attacks_count != dialogue_last_shown_at && team2_attacks_count % turns_select_dialogue == 0 && !isWaveDead(defending_team[def_wave]))
			{
				List<string> dialogue_log = new List<string>();
				dialogue_log.Add("\"D\"");
				string dialogues_json = "[";
				bool first_dialogue = true;
				foreach (DialogueSkill dialogueSkill in DialogueSkill.randomizeDialogueEffects(getSeed0(), team2_attacks_count, dialogueSkills1, dialogueSkills2, dialogueSkills3))
				{
					dialogues_json = dialogues_json + ((!first_dialogue) ? "," : "") + dialogueSkill.toDataArray();
					first_dialogue = false;
				}
				dialogues_json += "]";
				dialogue_log.Add(dialogues_json);
				addClientLog(dialogue_log);
				dialogue_last_shown_at = team2_attacks_count;
			}
			// The switch happens before the wave check, which overrides it with team 1 when a new
			// wave starts.
			current_team = ((current_team == 1) ? 2 : 1);
			if (isWaveDead(defending_team[def_wave]))
			{
				// A beaten player wave ends the fight at once, whatever waves follow it.
				if (isPlayerWave(defending_team[def_wave]))
				{
					winner_team = att_team_no;
					addClientLog(new List<string>
					{
						"\"B\"",
						"\"end=" + winner_team + "\""
					});
					return false;
				}
				// def_wave is a local copy; the field for the defending side is advanced below
				// only when another wave exists.
				def_wave++;
				if (defending_team.Count == def_wave)
				{
					winner_team = att_team_no;
					addClientLog(new List<string>
					{
						"\"B\"",
						"\"end=" + winner_team + "\""
					});
					return false;
				}
				if (def_team_no == 1)
				{
					wave1++;
				}
				else
				{
					wave2++;
				}
				current_team = 1;
				// The marker carries team 2's wave index. It is followed by an "I" entry listing
				// every fighter of both current waves.
				addClientLog(new List<string>
				{
					"\"B\"",
					"\"wave=" + wave2 + "\""
				});
				List<string> wave_log = new List<string>();
				wave_log.Add("\"I\"");
				foreach (Fighter fighter in team1[wave1])
				{
					wave_log.Add(fighter.toShortDataArray());
				}
				foreach (Fighter fighter in team2[wave2])
				{
					wave_log.Add(fighter.toShortDataArray());
				}
				addClientLog(wave_log);
			}
			// Checked after every move. With turns_max 100, the fight ends in team 2's favor once
			// team 1's 99th turn has been played (99 + 1 >= 100), so team 1 plays at most
			// turns_max - 1 turns.
			if (turns_count + 1 >= turns_max)
			{
				winner_team = 2;
				addClientLog(new List<string>
				{
					"\"B\"",
					"\"end=" + winner_team + "\""
				});
				return false;
			}
			return true;
		}

		/// <summary>
		/// Checks a "skill-position" string for attacker att and returns the targets and skill on
		/// success. On failure it returns false, and battle_error is set except when the move is
		/// empty. Numbers that cannot be parsed read as 0, so "x-2" is a melee attack on position
		/// 2.
		/// </summary>
		private bool verifyClientMove(string forced_move, Fighter att, List<Fighter> attackers_wave, List<Fighter> defenders_wave, out List<Fighter> outTargets, out ActiveSkill outSkill)
		{
			outTargets = new List<Fighter>();
			outSkill = null;
			if (forced_move.Length == 0)
			{
				return false;
			}
			string[] move_parts = forced_move.Split('-');
			if (move_parts.Length != 2)
			{
				battle_error = "force_move syntax error: " + forced_move;
				return false;
			}
			int skill_id;
			int.TryParse(move_parts[0], out skill_id);
			int target_pos;
			int.TryParse(move_parts[1], out target_pos);
			// Skill 0 is a melee hit, which must resolve to exactly one enemy standing at the
			// given position.
			if (skill_id == 0)
			{
				outTargets = BattleTarget.getTargets(BattleTarget.Enum.enemy, att, attackers_wave, defenders_wave, true, target_pos);
				if (outTargets.Count != 1)
				{
					battle_error = "Couldnt get any target for move (melee attack)";
					return false;
				}
				if (outTargets[0].getPosition() != target_pos)
				{
					battle_error = "Melee attack - determined position:" + outTargets[0].getPosition() + " differs of given position:" + target_pos;
					return false;
				}
			}
			else
			{
				// A real skill must be owned, ready, enabled and affordable in AP, checked in that
				// order.
				int id = att.getID();
				string name = att.getName();
				if (!att.hasSkillById(skill_id))
				{
					battle_error = "attacker " + name + " #" + id + " has no skill #" + skill_id;
					return false;
				}
				ActiveSkill skillById = att.getSkillById(skill_id);
				if (!skillById.isReady())
				{
					battle_error = "attacker's " + name + " #" + id + " skill #" + skill_id + " is not ready";
					return false;
				}
				if (!skillById.isEnabled())
				{
					battle_error = "attacker's " + name + " #" + id + " skill #" + skill_id + " is disabled";
					return false;
				}
				if (att.getAP() < skillById.getReqAP())
				{
					battle_error = "attacker's " + name + " #" + id + " has to few AP for skill #" + skill_id;
					return false;
				}
				outTargets = BattleTarget.getTargets(skillById.getSkillTarget(), att, attackers_wave, defenders_wave, true, target_pos);
				outSkill = skillById;
				BattleTarget.Enum skillTarget = skillById.getSkillTarget();
				// all_enemies accepts any position. self needs position 1. enemy needs exactly one
				// target at the given position. Every other target type is rejected.
				switch (skillTarget)
				{
				case BattleTarget.Enum.all_enemies:
					break;
				case BattleTarget.Enum.self:
					if (target_pos != 1)
					{
						battle_error = "Using self-skill #skl_id on other target #target_pos";
						return false;
					}
					break;
				case BattleTarget.Enum.enemy:
					if (outTargets.Count != 1)
					{
						battle_error = "Couldnt get any target for move";
						return false;
					}
					if (outTargets[0].getPosition() != target_pos)
					{
						battle_error = "Skill - determined position:" + outTargets[0].getPosition() + " differs of given_pos:" + target_pos;
						return false;
					}
					break;
				default:
					battle_error = "Skill #skl_id has no target defined";
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Reads teams, seed and options from the "init" entry, and "moves", "server_flow" and
		/// "server_flow_md5" from the top level. Numbers are read with int.Parse on their text, so
		/// non-integer values throw. Returns null unless a non-zero seed and both teams are
		/// present; a negative seed passes this check, but the constructor then replaces it with a
		/// random one.
		/// </summary>
		public static BattleSimulator parseBattle(Dictionary<string, object> json)
		{
			int seed = 0;
			List<List<Fighter>> team1 = null;
			List<List<Fighter>> team2 = null;
			string server_flow = "";
			string server_flow_md5 = "";
			string moves = "";
			int init_first_team = 1;
			int init_turns_limit = 0;
			int turns_select_dialog = 0;
			int turns_damage_increment = 1;
			List<DialogueSkill> dialogue_skills1 = new List<DialogueSkill>();
			List<DialogueSkill> dialogue_skills2 = new List<DialogueSkill>();
			List<DialogueSkill> dialogue_skills3 = new List<DialogueSkill>();
			// These settings are static and shared by every simulator in the process, so each
			// parse resets them before reading new values.
			BattleSimulatorParams.percent_magic_reduction = BattleSimulatorParams.default_percent_magic_reduction;
			BattleSimulatorParams.flags = 0;
			foreach (KeyValuePair<string, object> entry in json)
			{
				if (entry.Key == "init")
				{
					foreach (KeyValuePair<string, object> init_entry in (Dictionary<string, object>)entry.Value)
					{
						if (init_entry.Key == "team1")
						{
							team1 = BattleSimulator.parseTeam((List<object>)init_entry.Value);
						}
						if (init_entry.Key == "team2")
						{
							team2 = BattleSimulator.parseTeam((List<object>)init_entry.Value);
						}
						if (init_entry.Key == "seed")
						{
							seed = int.Parse(init_entry.Value.ToString());
						}
						if (init_entry.Key == "first_team")
						{
							init_first_team = int.Parse(init_entry.Value.ToString());
						}
						if (init_entry.Key == "turns_limit")
						{
							init_turns_limit = int.Parse(init_entry.Value.ToString());
						}
						if (init_entry.Key == "mred_per")
						{
							BattleSimulatorParams.percent_magic_reduction = int.Parse(init_entry.Value.ToString());
						}
						if (init_entry.Key == "flags")
						{
							BattleSimulatorParams.flags = int.Parse(init_entry.Value.ToString());
						}
						if (init_entry.Key == "turns_select_dialogue")
						{
							turns_select_dialog = int.Parse(init_entry.Value.ToString());
						}
						if (init_entry.Key == "turns_damage_increment")
						{
							turns_damage_increment = int.Parse(init_entry.Value.ToString());
						}
						if (init_entry.Key == "dialogue_skills1")
						{
							dialogue_skills1 = DialogueSkill.parseListOfSkills((List<object>)init_entry.Value);
						}
						if (init_entry.Key == "dialogue_skills2")
						{
							dialogue_skills2 = DialogueSkill.parseListOfSkills((List<object>)init_entry.Value);
						}
						if (init_entry.Key == "dialogue_skills3")
						{
							dialogue_skills3 = DialogueSkill.parseListOfSkills((List<object>)init_entry.Value);
						}
					}
				}
				if (entry.Key == "server_flow_md5")
				{
					server_flow_md5 = entry.Value.ToString();
				}
				if (entry.Key == "server_flow")
				{
					server_flow = entry.Value.ToString();
				}
				if (entry.Key == "moves")
				{
					moves = entry.Value.ToString();
				}
			}
			if (seed != 0 && team1 != null && team2 != null)
			{
				BattleSimulator battleSimulator = new BattleSimulator(team1, team2, seed);
				if (server_flow.Length != 0)
				{
					battleSimulator.ServerFlow = server_flow;
				}
				if (server_flow_md5.Length != 0)
				{
					battleSimulator.ServerFlowMd5 = server_flow_md5;
				}
				if (moves != string.Empty)
				{
					battleSimulator.movesQueue = moves;
				}
				battleSimulator.forceFirstTeam(init_first_team);
				if (init_turns_limit > 0)
				{
					battleSimulator.forceTurnsLimit(init_turns_limit);
				}
				// turns_damage_increment takes effect only together with a positive dialogue
				// interval.
				if (turns_select_dialog > 0)
				{
					battleSimulator.forceTurnsSelectDialogue(turns_select_dialog, turns_damage_increment, dialogue_skills1, dialogue_skills2, dialogue_skills3);
				}
				return battleSimulator;
			}
			return null;
		}

		/// <summary>
		/// A team is an array of waves, and each wave is an array of fighter objects.
		/// </summary>
		private static List<List<Fighter>> parseTeam(List<object> json)
		{
			List<List<Fighter>> list = new List<List<Fighter>>();
			foreach (object wave in json)
			{
				list.Add(BattleSimulator.parseWave((List<object>)wave));
			}
			return list;
		}

		private static List<Fighter> parseWave(List<object> json)
		{
			List<Fighter> list = new List<Fighter>();
			foreach (object fighter in json)
			{
				list.Add(Fighter.parseFighter((Dictionary<string, object>)fighter));
			}
			return list;
		}

		public string ServerFlow { get; set; }
		public string ServerFlowMd5 { get; set; }

		/// <summary>
		/// The fight's single source of randomness; resetBattle replaces it.
		/// </summary>
		private CrossPlatformRand random;

		private readonly List<List<Fighter>> team1;

		private readonly List<List<Fighter>> team2;

		private List<Buff> globalBufs = new List<Buff>();

		/// <summary>
		/// Queued team 1 moves as "skill-position" strings, taken from the front.
		/// </summary>
		private List<string> battle_moves = new List<string>();

		/// <summary>
		/// The raw "moves" text from parseBattle, returned by getMovesQueue.
		/// </summary>
		private string movesQueue = "";

		private List<string> client_log = new List<string>();

		/// <summary>
		/// Cursor into client_log for getLastClientLog.
		/// </summary>
		private int client_log_last_get_idx;

		private List<string> hero_move_log = new List<string>();

		/// <summary>
		/// Index of team 1's current wave; wave2 is the same for team 2.
		/// </summary>
		private int wave1;

		private int wave2;

		private readonly bool is_pvp;

		private int turns_damage_increment = 1;

		private bool is_select_dialogue;

		private int turns_select_dialogue;

		private int turns_count;

		/// <summary>
		/// 1 or 2: the side that nextAutoMove plays next.
		/// </summary>
		private int current_team;

		private int safety_counter;

		private int turns_max = 100;

		/// <summary>
		/// 1 or 2 once decided, and -1 otherwise.
		/// </summary>
		private int winner_team = -1;

		/// <summary>
		/// Counts team 2 moves in which a team 2 fighter acted or a flagged boss stun happened;
		/// dialogue timing depends on it.
		/// </summary>
		private int team2_attacks_count;

		/// <summary>
		/// Value of team2_attacks_count at the last dialogue offer; dialogue_last_apply_at records
		/// the last offer that was applied.
		/// </summary>
		private int dialogue_last_shown_at;

		private int dialogue_last_apply_at;

		private string battle_error = "";

		private List<DialogueSkill> dialogueSkills1 = new List<DialogueSkill>();

		private List<DialogueSkill> dialogueSkills2 = new List<DialogueSkill>();

		private List<DialogueSkill> dialogueSkills3 = new List<DialogueSkill>();

		private int passiveSkillId;
	}
}
