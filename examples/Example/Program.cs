/*
 * The caller's and host's part for the three libraries, one command each:
 *   entity <file.json> <path>   read a value out of a DataEntity tree
 *   battle <battle.json> [moves] run the battle simulator
 *   assets <folder>             serve a folder with the AssetServer stand-in and fetch it through
 *                               Stone's ResourcesManager
 */
using System;
using System.Collections.Generic;
using System.IO;
using DataEntity;
using Tornelia.Raltetix.Battle.BattleSimulator;

namespace Example
{
    public static partial class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the command is empty and falls through to the usage message.
            string command = args.Length > 0 ? args[0] : "";
            if (command == "entity" && args.Length == 3)
            {
                return RunEntity(args[1], args[2]);
            }
            if (command == "battle" && (args.Length == 2 || args.Length == 3))
            {
                // moves defaults to an empty string when only the file is given.
                return RunBattle(args[1], args.Length == 3 ? args[2] : "");
            }
            if (command == "assets" && args.Length == 2)
            {
                return RunAssets(args[1]);
            }
            // Exit code 2 for bad usage, apart from 1, which the commands return when they fail.
            Console.Error.WriteLine("usage: entity <file.json> <path> | battle <battle.json> [moves] | assets <folder>");
            return 2;
        }

        private static int RunEntity(string file, string path)
        {
            var root = new Entity();
            root.Update(File.ReadAllText(file));
            // The walk starts at root, so an empty path or one made only of slashes prints root
            // itself.
            Entity entity = root;
            try
            {
                // Empty segments are dropped and segments that parse as an int index, so "a//0/"
                // reads Get("a") then Get(0), and a map key that parses as an int can't be reached
                // by name.
                foreach (string key in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int index;
                    entity = int.TryParse(key, out index) ? entity.Get(index) : entity.Get(key);
                }
            }
            catch (Exception e)
            {
                // A Get that throws prints its message and returns 1.
                Console.WriteLine(e.Message);
                return 1;
            }
            Type type = entity.ValueType();
            // Maps and lists print through ToString(true); any other value prints its own text,
            // and a null value prints null.
            bool container = type == typeof(Dictionary<string, object>) || type == typeof(List<object>);
            Console.WriteLine(container ? entity.ToString(true) : entity.Value<object>()?.ToString() ?? "null");
            return 0;
        }

        private static int RunBattle(string file, string moves)
        {
            var json = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
            if (json == null)
            {
                Console.WriteLine("The battle file does not parse as a JSON object.");
                return 1;
            }
            BattleSimulator battle = BattleSimulator.parseBattle(json);
            if (battle == null)
            {
                Console.WriteLine("The battle lacks a seed or a team.");
                return 1;
            }
            battle.simulateBattle(moves);
            Console.WriteLine("result: " + battle.getBattleResult());
            Console.WriteLine("error: " + battle.getBattleError());
            Console.WriteLine("turns: " + battle.getTurnsDone());
            Console.WriteLine("log: " + battle.getFormattedClientLog());
            Console.WriteLine("flow md5: " + battle.CalculateFlowMd5());
            return 0;
        }
    }
}
