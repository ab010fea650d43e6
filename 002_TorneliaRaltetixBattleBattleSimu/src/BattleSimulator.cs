using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;


namespace Tornelia.Raltetix.Battle.BattleSimulator
{
	public class BattleSimulator
	{
		public BattleSimulator(IEnumerable<List<Fighter>> team1, IEnumerable<List<Fighter>> team2, int seed = 0)
		{
			random = new CrossPlatformRand((seed > 0) ? seed : new System.Random().Next(1, 100000000));
			int num = 1;
			this.team1 = new List<List<Fighter>>();
			foreach (List<Fighter> list in team1)
			{
				List<Fighter> list2 = new List<Fighter>();
				foreach (Fighter fighter in list)
				{
					fighter.initMissingParams(this, 1, ref num);
					list2.Add(fighter);
				}
				this.team1.Add(list2);
			}
			this.team2 = new List<List<Fighter>>();
			foreach (List<Fighter> list3 in team2)
			{
				List<Fighter> list4 = new List<Fighter>();
				foreach (Fighter fighter2 in list3)
				{
					fighter2.initMissingParams(this, 2, ref num);
					list4.Add(fighter2);
				}
				this.team2.Add(list4);
			}
			current_team = 1;
			is_pvp = (this.team1[0][0].isPlayer() && this.team2[0][0].isPlayer());
			passiveSkillId = num;
		}

		public void forceFirstTeam(int first_team = 1)
		{
			current_team = first_team;
		}

		public void forceTurnsLimit(int turns_limit)
		{
			turns_max = turns_limit;
		}

		public void forceTurnsSelectDialogue(int nTurnsDialogue, int nTurnsDamageIncrement, List<DialogueSkill> list1, List<DialogueSkill> list2, List<DialogueSkill> list3)
		{
			is_select_dialogue = true;
			turns_select_dialogue = nTurnsDialogue;
			turns_damage_increment = nTurnsDamageIncrement;
			dialogueSkills1 = list1;
			dialogueSkills2 = list2;
			dialogueSkills3 = list3;
		}

		public int getTurnsDamageIncrementInterval()
		{
			return turns_damage_increment;
		}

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
			using (List<List<Fighter>>.Enumerator enumerator = team1.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					foreach (Fighter fighter in enumerator.Current)
					{
						fighter.resetFighter(true);
					}
				}
			}
			using (List<List<Fighter>>.Enumerator enumerator = team2.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					foreach (Fighter fighter2 in enumerator.Current)
					{
						fighter2.resetFighter(true);
					}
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

		public int getSeed0()
		{
			return random.GetBaseSeed();
		}

		public string getMovesQueue()
		{
			return movesQueue;
		}

		public int getFreePassiveSkillId()
		{
			int num = passiveSkillId + 1;
			passiveSkillId = num;
			return num;
		}

		public string CalculateFlowMd5()
		{
			return CrossPlatformRand.GenerateMD5(this.getFormattedClientLog());
		}

		public string getFormattedClientLog()
		{
			StringBuilder stringBuilder = new StringBuilder();
			foreach (string text in client_log)
			{
				stringBuilder.Append(text + ",\n");
			}
			return stringBuilder.ToString();
		}

		public void addClientLog(List<string> line)
		{
			client_log.Add("[" + string.Join(",", line.ToArray()) + "]");
		}

		public List<string> getClientLog()
		{
			return client_log;
		}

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

		public int crossRandrandRange(int a, int b)
		{
			return random.NextRange(a, b);
		}

		public bool crossRandchancePercent(float chance_percent)
		{
			return random.ChancePercent(chance_percent);
		}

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
			for (int i = globalBufs.Count - 1; i >= 0; i--)
			{
				if (globalBufs[i].getPassiveSkillId() == psklId)
				{
					globalBufs.RemoveAt(i);
				}
			}
		}

		public int getGlobalModifiers(int teamNo, PassiveSkillEffect effect)
		{
			int num = 0;
			using (List<Buff>.Enumerator enumerator = globalBufs.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Buff buff = enumerator.Current;
					if (buff.getEffect() == effect)
					{
						int num2 = teamNo;
						if (PassiveSkillEffectComparer.isOtherAoeTarget(buff.getEffect()))
						{
							num2 = ((teamNo == 1) ? 2 : 1);
						}
						if (buff.isFromTeam(num2))
						{
							num += buff.getValue();
						}
					}
				}
			}
			return num;
		}

		public List<Buff> getAllGlobalModifiers(int teamNo)
		{
			List<Buff> list = new List<Buff>();
			foreach (Buff buff in globalBufs)
			{
				int num = teamNo;
				if (PassiveSkillEffectComparer.isOtherAoeTarget(buff.getEffect()))
				{
					num = ((teamNo == 1) ? 2 : 1);
				}
				if (buff.isFromTeam(num))
				{
					list.Add(buff);
				}
			}
			return list;
		}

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
			return wave[0].isPlayer();
		}

		public bool anyAliveMinion(int team_no)
		{
			foreach (Fighter fighter in (team_no == 1) ? team1[wave1] : team2[wave2])
			{
				if (fighter.isAlive() && (fighter.getPosition() == 2 || fighter.getPosition() == 3))
				{
					return true;
				}
			}
			return false;
		}

		public static string actionExecuteMove(BattleSimulator battle, int skl_no, int target)
		{
			string move = "";
			if (skl_no != -1 && target != -1)
			{
				move = string.Concat(new object[] { skl_no, "-", target });
			}
			bool flag = battle.nextSimulationMove(false, move, false);
			if (flag)
			{
				flag = battle.nextSimulationMove(true, "", false);
			}
			return battle.getBattleSimJson(flag);
		}

		public string getBattleSimJson(bool in_progress)
		{
			return string.Concat(new object[]
			{
				"{\"battle_sim\":{\"battle_id\":",
				this.getSeed0(),
				",\"log\":[",
				string.Join(",", this.getLastClientLog().ToArray()),
				"],\"is_end\":",
				in_progress ? 0 : 1,
				",\"error\":\"",
				this.getBattleError(),
				"\"}}"
			});
		}

		public void simulateBattle(string battle_moves = "")
		{
			if (battle_moves.Length > 0)
			{
				this.battle_moves.AddRange(battle_moves.Split(new char[] { '.' }));
			}
			while (this.nextAutoMove(battle_moves.Length > 0))
			{
			}
		}

		public bool nextSimulationMove(bool enemy_only = false, string single_move = "", bool use_ai = false)
		{
			bool flag = true;
			while (current_team == 2 && flag)
			{
				flag = nextAutoMove(false);
			}
			if (enemy_only)
			{
				return flag;
			}
			if (single_move.Length != 0)
			{
				battle_moves.Clear();
				battle_moves.Add(single_move);
				battle_moves.Add("0-0");
				flag = nextAutoMove(true);
			}
			else
			{
				flag = nextAutoMove(false);
			}
			return flag;
		}

		private bool nextAutoMove(bool use_movelist)
		{
			battle_error = "";
			safety_counter++;
			if (safety_counter > 1000)
			{
				battle_error = "Battle too long!";
				return false;
			}
			List<List<Fighter>> list;
			List<List<Fighter>> list2;
			int num;
			int num2;
			int num3;
			int num4;
			if (current_team == 1)
			{
				list = team1;
				list2 = team2;
				num = wave1;
				num2 = wave2;
				num3 = 1;
				num4 = 2;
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
				list = team2;
				list2 = team1;
				num = wave2;
				num2 = wave1;
				num3 = 2;
				num4 = 1;
			}
			if (isWaveDead(list[num]) || isWaveDead(list2[num2]))
			{
				addClientLog(new List<string>
				{
					"\"B\"",
					"\"end=" + winner_team + "\""
				});
				return false;
			}
			bool flag = false;
			bool flag2 = false;
			using (IEnumerator<Fighter> enumerator = getCurrentAttackers(list[num]).GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					Fighter attacker = enumerator.Current;
					bool flag3 = false;
					List<Fighter> list3 = new List<Fighter>();
					ActiveSkill skl_att = null;
					if (attacker.getTeamNo() == 2)
					{
						flag = true;
					}
					if (attacker.getTeamNo() == 1 && use_movelist)
					{
						string forced_move = "";
						if (battle_moves.Count != 0)
						{
							forced_move = battle_moves[0];
							battle_moves.RemoveAt(0);
							string[] array = forced_move.Split(new char[] { '-' });
							if (array.Length == 2 && array[0] == "100")
							{
								int num5;
								int.TryParse(array[1], out num5);
								if (num5 < 1 || num5 > 3)
								{
									num5 = 1;
								}
								int num6 = 0;
								if (dialogue_last_apply_at < dialogue_last_shown_at)
								{
									List<DialogueSkill> list4 = DialogueSkill.randomizeDialogueEffects(getSeed0(), dialogue_last_shown_at, dialogueSkills1, dialogueSkills2, dialogueSkills3);
									dialogue_last_apply_at = dialogue_last_shown_at;
									DialogueSkill dialogueSkill = list4[num5 - 1];
									if (attacker.getBossPoints() < dialogueSkill.getCost())
									{
										dialogueSkill = list4[0];
									}
									if (attacker.getBossPoints() >= dialogueSkill.getCost())
									{
										attacker.chargeBossPoints(dialogueSkill.getCost());
										attacker.addNewBuff(dialogueSkill.getEffect(), dialogueSkill.getDuration(), dialogueSkill.getValue());
										if (dialogueSkill.getEffect() == PassiveSkillEffect.heal_val)
										{
											num6 = dialogueSkill.getValue();
										}
									}
								}
								List<string> list5 = new List<string>();
								list5.Add("\"W\"");
								list5.Add(attacker.toShortDataArray());
								if (num6 > 0)
								{
									list5.Add("[\"heal=" + num6 + "\"]");
								}
								addClientLog(list5);
								return true;
							}
						}
						flag3 = verifyClientMove(forced_move, attacker, list[num], list2[num2], out list3, out skl_att);
						if (!flag3)
						{
							list3 = new List<Fighter>();
							skl_att = null;
						}
					}
					if (!flag3 && attacker.isPlayer())
					{
						List<Fighter> targets = BattleTarget.getTargets(BattleTarget.Enum.all_enemies, attacker, list[num], list2[num2], true, 0);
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
						list3 = BattleTarget.getTargets((skl_att != null) ? skl_att.getSkillTarget() : BattleTarget.Enum.enemy, attacker, list[num], list2[num2], true, skill_pos);
						flag3 = true;
					}
					if (!flag3 && !attacker.isPlayer())
					{
						ActiveSkill anySkill = attacker.getAnySkill();
						if (anySkill != null)
						{
							list3 = BattleTarget.getTargets(anySkill.getSkillTarget(), attacker, list[num], list2[num2], anySkill.worksOnAlive(), 0);
							if (list3.Count != 0)
							{
								skl_att = anySkill;
							}
						}
					}
					if (list3.Count == 0)
					{
						list3 = BattleTarget.getTargets(BattleTarget.Enum.enemy, attacker, list[num], list2[num2], true, 0);
					}
					if (skl_att != null && !skl_att.isEnabled())
					{
						int id = skl_att.getID();
						int id2 = attacker.getID();
						battle_error = string.Concat(new object[] { "attacker's #", id2, " skill #", id, " is disabled" });
						return false;
					}
					bool flag4 = true;
					foreach (Fighter fighter in list3)
					{
						fighter.take(attacker, skl_att);
						if (fighter.getTeamNo() == 2 && fighter.getWait() >= 2 && BattleSimulatorParams.isFlag(BattleSimulatorParams.FLAG_BOSS_CHALLENGE_STUN_FIX))
						{
							flag2 = true;
						}
						if (attacker.getTeamNo() == 1)
						{
							if (skl_att != null && skl_att.getSkillTarget() == BattleTarget.Enum.all_enemies)
							{
								if (flag4)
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
						flag4 = false;
					}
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
			}
			if (flag || flag2)
			{
				team2_attacks_count++;
			}
			using (List<Fighter>.Enumerator enumerator2 = list[num].GetEnumerator())
			{
				while (enumerator2.MoveNext())
				{
					Fighter fighter2 = enumerator2.Current;
					fighter2.decreaseWaits();
				}
			}
			if (num3 == 2 && is_select_dialogue && team2_attacks_count != dialogue_last_shown_at && team2_attacks_count % turns_select_dialogue == 0 && !isWaveDead(list2[num2]))
			{
				List<string> list6 = new List<string>();
				list6.Add("\"D\"");
				string text = "[";
				bool flag5 = true;
				foreach (DialogueSkill dialogueSkill2 in DialogueSkill.randomizeDialogueEffects(getSeed0(), team2_attacks_count, dialogueSkills1, dialogueSkills2, dialogueSkills3))
				{
					text = text + ((!flag5) ? "," : "") + dialogueSkill2.toDataArray();
					flag5 = false;
				}
				text += "]";
				list6.Add(text);
				addClientLog(list6);
				dialogue_last_shown_at = team2_attacks_count;
			}
			current_team = ((current_team == 1) ? 2 : 1);
			if (isWaveDead(list2[num2]))
			{
				if (isPlayerWave(list2[num2]))
				{
					winner_team = num3;
					addClientLog(new List<string>
					{
						"\"B\"",
						"\"end=" + winner_team + "\""
					});
					return false;
				}
				num2++;
				if (list2.Count == num2)
				{
					winner_team = num3;
					addClientLog(new List<string>
					{
						"\"B\"",
						"\"end=" + winner_team + "\""
					});
					return false;
				}
				if (num4 == 1)
				{
					wave1++;
				}
				else
				{
					wave2++;
				}
				current_team = 1;
				addClientLog(new List<string>
				{
					"\"B\"",
					"\"wave=" + wave2 + "\""
				});
				List<string> list7 = new List<string>();
				list7.Add("\"I\"");
				foreach (Fighter fighter3 in team1[wave1])
				{
					list7.Add(fighter3.toShortDataArray());
				}
				foreach (Fighter fighter4 in team2[wave2])
				{
					list7.Add(fighter4.toShortDataArray());
				}
				addClientLog(list7);
			}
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

		private bool verifyClientMove(string forced_move, Fighter att, List<Fighter> attackers_wave, List<Fighter> defenders_wave, out List<Fighter> outTargets, out ActiveSkill outSkill)
		{
			outTargets = new List<Fighter>();
			outSkill = null;
			if (forced_move.Length == 0)
			{
				return false;
			}
			string[] array = forced_move.Split(new char[] { '-' });
			if (array.Length != 2)
			{
				battle_error = "force_move syntax error: " + forced_move;
				return false;
			}
			int num;
			int.TryParse(array[0], out num);
			int num2;
			int.TryParse(array[1], out num2);
			if (num == 0)
			{
				outTargets = BattleTarget.getTargets(BattleTarget.Enum.enemy, att, attackers_wave, defenders_wave, true, num2);
				if (outTargets.Count != 1)
				{
					battle_error = "Couldnt get any target for move (melee attack)";
					return false;
				}
				if (outTargets[0].getPosition() != num2)
				{
					int position = outTargets[0].getPosition();
					battle_error = "Melee attack - determined position:" + position + " differs of given position:" + num2;
					return false;
				}
			}
			else
			{
				int id = att.getID();
				string name = att.getName();
				if (!att.hasSkillById(num))
				{
					battle_error = string.Concat(new object[] { "attacker ", name, " #", id, " has no skill #", num });
					return false;
				}
				ActiveSkill skillById = att.getSkillById(num);
				if (!skillById.isReady())
				{
					battle_error = string.Concat(new object[] { "attacker's ", name, " #", id, " skill #", num, " is not ready" });
					return false;
				}
				if (!skillById.isEnabled())
				{
					battle_error = string.Concat(new object[] { "attacker's ", name, " #", id, " skill #", num, " is disabled" });
					return false;
				}
				if (att.getAP() < skillById.getReqAP())
				{
					battle_error = string.Concat(new object[] { "attacker's ", name, " #", id, " has to few AP for skill #", num });
					return false;
				}
				outTargets = BattleTarget.getTargets(skillById.getSkillTarget(), att, attackers_wave, defenders_wave, true, num2);
				outSkill = skillById;
				BattleTarget.Enum skillTarget = skillById.getSkillTarget();
				switch (skillTarget)
				{
				case BattleTarget.Enum.all_enemies:
					break;
				case BattleTarget.Enum.self:
					if (num2 != 1)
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
					if (outTargets[0].getPosition() != num2)
					{
						int position = outTargets[0].getPosition();
						battle_error = "Skill - determined position:" + position + " differs of given_pos:" + num2;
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

		public static BattleSimulator parseBattle(Dictionary<string, object> json)
		{
			int num = 0;
			List<List<Fighter>> list = null;
			List<List<Fighter>> list2 = null;
			string text = "";
			string text2 = "";
			string text3 = "";
			int init_first_team = 1;
			int init_turns_limit = 0;
			int turns_select_dialog = 0;
			int turns_damage_increment = 1;
			List<DialogueSkill> list3 = new List<DialogueSkill>();
			List<DialogueSkill> list4 = new List<DialogueSkill>();
			List<DialogueSkill> list5 = new List<DialogueSkill>();
			BattleSimulatorParams.percent_magic_reduction = BattleSimulatorParams.default_percent_magic_reduction;
			BattleSimulatorParams.flags = 0;
			foreach (KeyValuePair<string, object> keyValuePair in json)
			{
				if (keyValuePair.Key == "init")
				{
					foreach (KeyValuePair<string, object> keyValuePair2 in (Dictionary<string, object>)keyValuePair.Value)
					{
						if (keyValuePair2.Key == "team1")
						{
							list = BattleSimulator.parseTeam((List<object>)keyValuePair2.Value);
						}
						if (keyValuePair2.Key == "team2")
						{
							list2 = BattleSimulator.parseTeam((List<object>)keyValuePair2.Value);
						}
						if (keyValuePair2.Key == "seed")
						{
							num = int.Parse(keyValuePair2.Value.ToString());
						}
						if (keyValuePair2.Key == "first_team")
						{
							init_first_team = int.Parse(keyValuePair2.Value.ToString());
						}
						if (keyValuePair2.Key == "turns_limit")
						{
							init_turns_limit = int.Parse(keyValuePair2.Value.ToString());
						}
						if (keyValuePair2.Key == "mred_per")
						{
							BattleSimulatorParams.percent_magic_reduction = int.Parse(keyValuePair2.Value.ToString());
						}
						if (keyValuePair2.Key == "flags")
						{
							BattleSimulatorParams.flags = int.Parse(keyValuePair2.Value.ToString());
						}
						if (keyValuePair2.Key == "turns_select_dialogue")
						{
							turns_select_dialog = int.Parse(keyValuePair2.Value.ToString());
						}
						if (keyValuePair2.Key == "turns_damage_increment")
						{
							turns_damage_increment = int.Parse(keyValuePair2.Value.ToString());
						}
						if (keyValuePair2.Key == "dialogue_skills1")
						{
							list3 = DialogueSkill.parseListOfSkills((List<object>)keyValuePair2.Value);
						}
						if (keyValuePair2.Key == "dialogue_skills2")
						{
							list4 = DialogueSkill.parseListOfSkills((List<object>)keyValuePair2.Value);
						}
						if (keyValuePair2.Key == "dialogue_skills3")
						{
							list5 = DialogueSkill.parseListOfSkills((List<object>)keyValuePair2.Value);
						}
					}
				}
				if (keyValuePair.Key == "server_flow_md5")
				{
					text2 = keyValuePair.Value.ToString();
				}
				if (keyValuePair.Key == "server_flow")
				{
					text = keyValuePair.Value.ToString();
				}
				if (keyValuePair.Key == "moves")
				{
					text3 = keyValuePair.Value.ToString();
				}
			}
			if (num != 0 && list != null && list2 != null)
			{
				BattleSimulator battleSimulator = new BattleSimulator(list, list2, num);
				if (text.Length != 0)
				{
					battleSimulator.ServerFlow = text;
				}
				if (text2.Length != 0)
				{
					battleSimulator.ServerFlowMd5 = text2;
				}
				if (text3 != string.Empty)
				{
					battleSimulator.movesQueue = text3;
				}
				battleSimulator.forceFirstTeam(init_first_team);
				if (init_turns_limit > 0)
				{
					battleSimulator.forceTurnsLimit(init_turns_limit);
				}
				if (turns_select_dialog > 0)
				{
					battleSimulator.forceTurnsSelectDialogue(turns_select_dialog, turns_damage_increment, list3, list4, list5);
				}
				return battleSimulator;
			}
			return null;
		}

		private static List<List<Fighter>> parseTeam(List<object> json)
		{
			List<List<Fighter>> list = new List<List<Fighter>>();
			foreach (object obj in json)
			{
				List<Fighter> item = BattleSimulator.parseWave((List<object>)obj);
				list.Add(item);
			}
			return list;
		}

		private static List<Fighter> parseWave(List<object> json)
		{
			List<Fighter> list = new List<Fighter>();
			foreach (object obj in json)
			{
				list.Add(Fighter.parseFighter((Dictionary<string, object>)obj));
			}
			return list;
		}

		public string ServerFlow { get; set; }
		public string ServerFlowMd5 { get; set; }

		private CrossPlatformRand random;

		private readonly List<List<Fighter>> team1;

		private readonly List<List<Fighter>> team2;

		private List<Buff> globalBufs = new List<Buff>();

		private List<string> battle_moves = new List<string>();

		private string movesQueue = "";

		private List<string> client_log = new List<string>();

		private int client_log_last_get_idx;

		private List<string> hero_move_log = new List<string>();

		private int wave1;

		private int wave2;

		private readonly bool is_pvp;

		private int turns_damage_increment = 1;

		private bool is_select_dialogue;

		private int turns_select_dialogue;

		private int turns_count;

		private int current_team;

		private int safety_counter;

		private int turns_max = 100;

		private int winner_team = -1;

		private int team2_attacks_count;

		private int dialogue_last_shown_at;

		private int dialogue_last_apply_at;

		private string battle_error = "";

		private List<DialogueSkill> dialogueSkills1 = new List<DialogueSkill>();

		private List<DialogueSkill> dialogueSkills2 = new List<DialogueSkill>();

		private List<DialogueSkill> dialogueSkills3 = new List<DialogueSkill>();

		private int passiveSkillId;
	}
}
