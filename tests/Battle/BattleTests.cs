/*
 * Tests for the battle simulator. Helper builders assemble the nested dictionaries that
 * BattleSimulator.parseBattle reads: skills go into fighters, fighters into waves, waves into
 * teams, and teams under an "init" key. Each test then drives the parsed battle with
 * simulateBattle, nextSimulationMove or actionExecuteMove. The tests check the result, the error
 * text, the hero move log and string fragments of the client log, so they pin down the log format
 * as well as the outcome. Every battle uses seed 4242 unless a test passes another, which keeps
 * the runs repeatable.
 */
using System.Collections.Generic;
using System.Linq;
using Tornelia.Raltetix.Battle.BattleSimulator;
using Xunit;

namespace Tornelia.Tests.Battle
{
    public class BattleTests
    {
        /// <summary>
        /// A negative cd is a marker for "not given", so the skill's cd falls back to cd0. For
        /// example, Skill(2, "magic_hit", 150, cd0: 3) stores cd 3 and cd0 3, while adding cd: 0
        /// stores cd 0 and cd0 3. The flag disabled is written as the string "1" or "0", and mmul,
        /// grow and on_dead are always fixed.
        /// </summary>
        private static Dictionary<string, object> Skill(int id, string eff, int val, int cd0 = 0, int ap = 0, string dst = "enemy", bool disabled = false, int cd = -1)
        {
            return new Dictionary<string, object>
            {
                { "id", id }, { "cd", cd < 0 ? cd0 : cd }, { "cd0", cd0 }, { "ap", ap }, { "dst", dst }, { "eff", eff }, { "mmul", 1.0 },
                { "val", val }, { "grow", 0 }, { "on_dead", "0" }, { "disabled", disabled ? "1" : "0" }
            };
        }

        /// <summary>
        /// Every fighter gets the same fixed stats (defence 5, magic 10, crit 10, dodge 5, lives
        /// 1), the name "F" plus its id, w 1 and an empty passive list unless pskills is given.
        /// Tests that need other values change the returned dictionary itself.
        /// </summary>
        private static Dictionary<string, object> Fighter(int id, string ai, int hp, int damage, List<object> askills, List<object> pskills = null, int pos = 1)
        {
            return new Dictionary<string, object>
            {
                { "id", id }, { "name", "F" + id }, { "damage", damage }, { "defence", 5 }, { "hp", hp }, { "magic", 10 },
                { "crit", 10 }, { "crit_val", 1.5 }, { "dodge", 5 }, { "ai", ai }, { "pos", pos }, { "w", 1 },
                { "askills", askills }, { "pskills", pskills ?? new List<object>() }, { "lives", 1 }, { "ifa_param", 0 }
            };
        }

        /// <summary>
        /// A team is a list of waves, and each wave is a list of fighter dictionaries, all boxed as
        /// object to match the untyped input the parser reads.
        /// </summary>
        private static List<object> Team(params List<object>[] waves)
        {
            return waves.Cast<object>().ToList();
        }

        private static List<object> Wave(params object[] fighters)
        {
            return fighters.ToList();
        }

        /// <summary>
        /// Hero 1 is set up so that each move check in B2 has a skill to trip over: skill 2's
        /// cooldown comes from the caller, skill 3 costs 50 AP and skill 4 is disabled. Its one
        /// passive is a persistent damage_per of 10, which B5 looks for in the log.
        /// </summary>
        private static Dictionary<string, object> PlayerSkills(int skill2Cooldown)
        {
            return Fighter(1, "player_campaign", 900, 40, new List<object>
            {
                Skill(1, "melee_hit", 100), Skill(2, "magic_hit", 150, cd0: 3, cd: skill2Cooldown), Skill(3, "melee_hit", 100, ap: 50),
                Skill(4, "melee_hit", 100, disabled: true)
            }, new List<object>
            {
                new Dictionary<string, object> { { "trig", "persistent" }, { "trigp", 0 }, { "eff", "damage_per" }, { "ch", 100 }, { "val", 10 }, { "dur", 0 } }
            });
        }

        /// <summary>
        /// By default team 2 is two waves with one mob each, fighter 101 with melee skill 7 and
        /// fighter 102 with magic skill 8. Team 1 moves first, and the turn limit is 60.
        /// </summary>
        private static Dictionary<string, object> Input(int seed = 4242, List<object> team2 = null, Dictionary<string, object> extra = null, int skill2Cooldown = 3)
        {
            var init = new Dictionary<string, object>
            {
                { "seed", seed },
                { "team1", Team(Wave(PlayerSkills(skill2Cooldown))) },
                { "team2", team2 ?? Team(Wave(Fighter(101, "mob_campaign", 150, 15, new List<object> { Skill(7, "melee_hit", 30) })),
                    Wave(Fighter(102, "mob_campaign", 150, 15, new List<object> { Skill(8, "magic_hit", 30) }))) },
                { "first_team", 1 },
                { "turns_limit", 60 }
            };
            // The extra keys are copied after the defaults, so they can replace them. For example,
            // turns_limit 2 in B6 overrides the default 60.
            foreach (var kv in extra ?? new Dictionary<string, object>())
            {
                init[kv.Key] = kv.Value;
            }
            return new Dictionary<string, object> { { "init", init } };
        }

        /// <summary>
        /// Moves are given as one dot-separated string such as "1-1.1-1". An empty string gives the
        /// battle no client moves, which is the auto battle of B1.
        /// </summary>
        private static BattleSimulator Run(Dictionary<string, object> input, string moves = "")
        {
            BattleSimulator battle = BattleSimulator.parseBattle(input);
            battle.simulateBattle(moves);
            return battle;
        }

        [Fact]
        public void B1_AutoBattleIsDeterministicForASeed()
        {
            BattleSimulator battle = Run(Input());
            Assert.Equal("win", battle.getBattleResult());
            Assert.Equal("", battle.getBattleError());
            Assert.True(battle.getTurnsDone() > 1);
            Assert.NotEmpty(battle.getHeroMoveLog());
            // The client log is expected to close with a "B" entry holding end=1, and the flow MD5
            // is expected as 32 lowercase hex digits.
            Assert.EndsWith("[\"B\",\"end=1\"]", battle.getClientLog().Last());
            Assert.Matches("^[0-9a-f]{32}$", battle.CalculateFlowMd5());

            // A second parse of the same seed must give an identical formatted log and MD5, and
            // seed 977 must give a different MD5. Together these show the seed alone decides the
            // run.
            BattleSimulator again = Run(Input());
            Assert.Equal(battle.getFormattedClientLog(), again.getFormattedClientLog());
            Assert.Equal(battle.CalculateFlowMd5(), again.CalculateFlowMd5());
            Assert.NotEqual(battle.CalculateFlowMd5(), Run(Input(seed: 977)).CalculateFlowMd5());
        }

        [Fact]
        public void B1_ParseBattleNeedsSeedAndTeams()
        {
            // Removing team2 or passing seed 0 makes parseBattle return null instead of throwing.
            var input = Input();
            ((Dictionary<string, object>)input["init"]).Remove("team2");
            Assert.Null(BattleSimulator.parseBattle(input));
            Assert.Null(BattleSimulator.parseBattle(Input(seed: 0)));
        }

        [Fact]
        public void B1_ParseReadsMinionModifierTicketMultiplierAndBossDamage()
        {
            // The boss carries the optional keys ifa, ticket_multiplier and dmg_array. noIncrement
            // raises turns_select_dialogue to 100 and turns_damage_increment to 0 for this battle.
            var boss = Fighter(301, "mob_campaign_boss", 500, 15, new List<object>());
            boss["ifa"] = "immune";
            boss["ticket_multiplier"] = 1.5;
            boss["dmg_array"] = new Dictionary<string, object> { { "5", 2 } };
            var noIncrement = new Dictionary<string, object> { { "turns_select_dialogue", 100 }, { "turns_damage_increment", 0 } };
            BattleSimulator battle = BattleSimulator.parseBattle(Input(team2: Team(Wave(boss, Fighter(302, "mob_campaign", 150, 15, new List<object>(), pos: 2))), extra: noIncrement));
            battle.nextSimulationMove(false, "1-1");
            // Fighters of team 2 are expected in the client log with negated ids, so boss 301
            // shows up as -301 in the hero's first action entry.
            Assert.Contains("{\"id\":-301,\"w\":1,\"hp\":500,", battle.getClientLog().First(l => l.StartsWith("[\"A\",{\"id\":1,")));
            battle.simulateBattle();
            Assert.Equal("", battle.getBattleError());
        }

        [Fact]
        public void B2_ClientMovesArePlayed()
        {
            // The three dot-separated moves must come back in order as the first three entries of
            // the hero move log.
            BattleSimulator battle = Run(Input(), "1-1.1-1.1-1");
            Assert.Equal(new[] { "1-1", "1-1", "1-1" }, battle.getHeroMoveLog().Take(3));
            Assert.Equal("", battle.getBattleError());
        }

        /// <summary>
        /// A move is a skill id and a position joined by a dash, as the expected errors show: "9-1"
        /// names a skill the hero lacks, and "1-2" names a position. A third dash-separated part is
        /// a syntax error.
        /// </summary>
        [Theory]
        [InlineData("1-1-1", "force_move syntax error")]
        [InlineData("9-1", "has no skill #9")]
        [InlineData("2-1", "skill #2 is not ready")]
        [InlineData("4-1", "skill #4 is disabled")]
        [InlineData("3-1", "has to few AP for skill #3")]
        [InlineData("1-2", "differs of given_pos:2")]
        [InlineData("0-2", "differs of given position:2")]
        public void B2_BadMoveSetsBattleError(string move, string error)
        {
            // skill2Cooldown 0 gives skill 2 a cd of 0 against a cd0 of 3, the case this theory
            // expects to be reported as not ready. Every other test keeps the default of 3.
            BattleSimulator battle = BattleSimulator.parseBattle(Input(skill2Cooldown: 0));
            battle.nextSimulationMove(false, move);
            Assert.Contains(error, battle.getBattleError());
        }

        [Fact]
        public void B3_InteractivePlayRunsToTheEnd()
        {
            BattleSimulator battle = BattleSimulator.parseBattle(Input());
            // The battle id in the returned JSON is expected to equal the seed, 4242. After the
            // first chosen move (1, 1), each later call passes -1, -1.
            string json = BattleSimulator.actionExecuteMove(battle, 1, 1);
            Assert.StartsWith("{\"battle_sim\":{\"battle_id\":4242,\"log\":[", json);
            Assert.Contains("\"is_end\":0", json);
            // The loop is capped at 100 calls, so a battle that never ends fails the assert that
            // follows instead of looping forever.
            for (int i = 0; i < 100 && !json.Contains("\"is_end\":1"); i++)
            {
                json = BattleSimulator.actionExecuteMove(battle, -1, -1);
            }
            Assert.Contains("\"is_end\":1", json);
            Assert.Equal("win", battle.getBattleResult());
        }

        [Fact]
        public void B4_DialogueSkillIsOfferedAndApplied()
        {
            // One dialogue entry is offered in all three slots. turns_select_dialogue 1 together
            // with FLAG_BOSS_CHALLENGE_SUPPORT lets the second step, called with true, log it as a
            // "D" entry.
            var dialogue = new List<object> { new List<object> { "damage_per", 50, 1, 3, 10 } };
            var input = Input(extra: new Dictionary<string, object>
            {
                { "turns_select_dialogue", 1 }, { "flags", BattleSimulatorParams.FLAG_BOSS_CHALLENGE_SUPPORT },
                { "dialogue_skills1", dialogue }, { "dialogue_skills2", dialogue }, { "dialogue_skills3", dialogue }
            });
            BattleSimulator battle = BattleSimulator.parseBattle(input);
            battle.nextSimulationMove();
            battle.nextSimulationMove(true);
            Assert.Contains("[\"D\",[[\"damage_per\",50,1,3,10]", battle.getFormattedClientLog());
            // Move "100-1" picks the offered dialogue skill. The last log entry must then be a "W"
            // entry with bp 0 that carries damage_per 50 with 3.
            battle.nextSimulationMove(false, "100-1");
            string applied = battle.getClientLog().Last();
            Assert.StartsWith("[\"W\",", applied);
            Assert.Contains("\"bp\":0", applied);
            Assert.Contains("\"damage_per\",50,3]", applied);
        }

        [Fact]
        public void B5_WavesPvpMobSkillsAndPassives()
        {
            BattleSimulator waves = Run(Input());
            string log = waves.getFormattedClientLog();
            Assert.Contains("\"wave=1\"", log);
            Assert.Contains("\"+skl=7\"", log);
            Assert.Contains("\"+skl=8\"", log);
            Assert.Contains("[1,\"damage_per\",10,", log);

            // Against a single player_defender either outcome is accepted; the test only checks
            // that the defender's skill 5 is used.
            BattleSimulator pvp = Run(Input(team2: Team(Wave(Fighter(201, "player_defender", 300, 30, new List<object> { Skill(5, "melee_hit", 60) })))));
            Assert.Contains(pvp.getBattleResult(), new[] { "win", "lost" });
            Assert.Contains("\"+skl=5\"", pvp.getFormattedClientLog());

            // The first argument of getGlobalModifiers picks the side. The damage_per buff of 20
            // must count for side 1 only, and the aoe defence debuff of 15 for side 2. Removing
            // passive id 50 brings side 1 back to 0.
            waves.putGlobalBuff(new Buff(50, PassiveSkillEffect.damage_per, 3, 20, 1, 1, false));
            waves.putGlobalBuff(new Buff(51, PassiveSkillEffect.debuff_aoe_defense_per, 3, 15, 1, 1, false));
            Assert.Equal(20, waves.getGlobalModifiers(1, PassiveSkillEffect.damage_per));
            Assert.Equal(0, waves.getGlobalModifiers(2, PassiveSkillEffect.damage_per));
            Assert.Equal(15, waves.getGlobalModifiers(2, PassiveSkillEffect.debuff_aoe_defense_per));
            waves.removeGlobalBuffByPassiveId(50);
            Assert.Equal(0, waves.getGlobalModifiers(1, PassiveSkillEffect.damage_per));
        }

        [Fact]
        public void B5_ActionPointsLifestealAndWaveTargeting()
        {
            var hero = Fighter(1, "player_campaign", 900, 40, new List<object> { Skill(1, "leach_heal_per", 50), Skill(2, "melee_hit", 100, ap: 2) });
            var tank = Fighter(101, "mob_campaign", 5000, 15, new List<object>());
            var input = Input(team2: Team(Wave(tank, Fighter(102, "mob_campaign", 150, 15, new List<object>(), pos: 2))));
            ((Dictionary<string, object>)input["init"])["team1"] = Team(Wave(hero));
            BattleSimulator battle = BattleSimulator.parseBattle(input);
            battle.nextSimulationMove(false, "1-1");
            // The first hit with skill 1 is expected to log +dmg=40, which equals the hero's
            // damage of 40.
            Assert.Contains("\"+dmg=40\"", battle.getClientLog().Last(l => l.StartsWith("[\"A\",{\"id\":1,")));
            battle.nextSimulationMove(false, "0-1");
            battle.nextSimulationMove(false, "0-1");
            // Skill 2 costs 2 AP. After it, the hero's last "W" entry must show ap 0.
            battle.nextSimulationMove(false, "2-1");
            Assert.Contains("\"ap\":0,", battle.getClientLog().Last(l => l.StartsWith("[\"W\",{\"id\":1,")));

            // input still holds these same dictionaries, so the second parseBattle sees the
            // changed w of the tank and the new add_ap passive. The test expects the hero to start
            // with ap 12 and fighter 102 to appear in its first action entry.
            tank["w"] = 2;
            hero["pskills"] = new List<object>
            {
                new Dictionary<string, object> { { "trig", "persistent" }, { "trigp", 0 }, { "eff", "add_ap" }, { "ch", 100 }, { "val", 12 }, { "dur", 0 } }
            };
            battle = BattleSimulator.parseBattle(input);
            battle.nextSimulationMove();
            Assert.StartsWith("[\"A\",{\"id\":1,\"w\":1,\"hp\":900,\"ap\":12,", battle.getClientLog()[1]);
            Assert.Contains("{\"id\":-102,", battle.getClientLog()[1]);
        }

        [Fact]
        public void B6_ResetReplaysAndLimitsEndTheBattle()
        {
            BattleSimulator battle = Run(Input());
            string log = battle.getFormattedClientLog();
            // resetBattle(false) with team 1 forced to move first replays the identical log. The
            // test also expects getLastClientLog, read once before the second reset, to return the
            // whole replayed log afterwards.
            battle.resetBattle(false);
            battle.forceFirstTeam(1);
            battle.simulateBattle();
            Assert.Equal(log, battle.getFormattedClientLog());
            battle.getLastClientLog();
            battle.resetBattle(false);
            battle.forceFirstTeam(1);
            battle.simulateBattle();
            Assert.Equal(battle.getClientLog(), battle.getLastClientLog());

            // Hitting a turn limit of 2 before team 2 falls is expected to count as "lost" for
            // team 1.
            BattleSimulator limited = Run(Input(extra: new Dictionary<string, object> { { "turns_limit", 2 } }));
            Assert.Equal("lost", limited.getBattleResult());

            BattleSimulator mobFirst = BattleSimulator.parseBattle(Input());
            mobFirst.forceFirstTeam(2);
            mobFirst.simulateBattle();
            // Forcing team 2 first makes mob 101 (logged as -101) the first actor in the client
            // log.
            Assert.StartsWith("[\"A\",{\"id\":-101", mobFirst.getClientLog()[0]);
        }
    }
}
