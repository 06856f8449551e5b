// Stand-in host: the level file of the example host (interiors and their maps, players, enemies, items, timeline).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GameStandIn
{
    public class LevelFile
    {
        public class Interior
        {
            public string Name;
            public int Rarity;
        }

        /// <summary>A player, enemy or item in a map cell.</summary>
        public class Spot
        {
            public string Name;
            public int Row, Col;
        }

        /// <summary>`at SECONDS ACTION ARG`: ACTION forward, back, left, right (ARG seconds), turn (degrees) or key.</summary>
        public class Step
        {
            public float At;
            public string Action;
            public string Arg;
        }

        public readonly List<Interior> Interiors = new List<Interior>();
        public readonly Dictionary<string, List<string>> Maps = new Dictionary<string, List<string>>();
        public readonly List<Spot> Players = new List<Spot>();
        public readonly List<Spot> Enemies = new List<Spot>();
        public readonly List<Spot> Items = new List<Spot>();
        public readonly List<Step> Timeline = new List<Step>();
        public float End;

        public static LevelFile Load(string path)
        {
            return Parse(File.ReadAllText(path));
        }

        public static LevelFile Parse(string text)
        {
            var level = new LevelFile();
            List<string> map = null;
            foreach (string raw in text.Replace("\r", string.Empty).Split('\n'))
            {
                int hash = raw.IndexOf('#');
                string line = (hash >= 0 ? raw.Substring(0, hash) : raw).Trim();
                if (map != null)
                {
                    // A blank line ends the map's rows; a comment line doesn't.
                    if (raw.Trim().Length == 0) map = null;
                    else if (line.Length > 0) map.Add(line);
                    continue;
                }
                if (line.Length == 0) continue;
                string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                switch (w[0])
                {
                    case "interior": level.Interiors.Add(new Interior { Name = w[1], Rarity = int.Parse(w[2]) }); break;
                    case "map": map = new List<string>(); level.Maps[w[1]] = map; break;
                    case "player": level.Players.Add(SpotOf(w)); break;
                    case "enemy": level.Enemies.Add(SpotOf(w)); break;
                    case "item": level.Items.Add(SpotOf(w)); break;
                    case "at": level.Timeline.Add(new Step { At = Num(w[1]), Action = w[2], Arg = w[3] }); break;
                    case "end": level.End = Num(w[1]); break;
                    default: throw new FormatException("Unknown level line: " + line);
                }
            }
            return level;
        }

        // NAME (may hold spaces) ROW COL
        private static Spot SpotOf(string[] w)
        {
            int n = w.Length;
            return new Spot
            {
                Name = string.Join(" ", w, 1, n - 3),
                Row = int.Parse(w[n - 2]),
                Col = int.Parse(w[n - 1])
            };
        }

        internal static float Num(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }
    }
}
