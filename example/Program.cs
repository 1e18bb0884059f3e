// The start: does the game's part to load the mod from this folder, show its settings and play one
// gravship landing on a map read from a file, through the game's stand-in in stubs/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace Example
{
    public static class Host
    {
        /// <summary>
        /// Walks up from the folder of the running program until a folder has About/About.xml. The
        /// separator is trimmed so that Path.GetDirectoryName moves up a level: "/app/bin/" becomes
        /// "/app/bin", whose parent is "/app". If no folder up to the root has the file,
        /// GetDirectoryName gives null and Path.Combine throws.
        /// </summary>
        public static readonly string ModDir = FindModDir(AppDomain.CurrentDomain.BaseDirectory);
        /// <summary>
        /// One controller serves every Land call and the tests, which also call its update
        /// directly, so whatever it holds carries over from one landing to the next.
        /// </summary>
        public static readonly WorldComponent_GravshipController Controller = new WorldComponent_GravshipController();

        /// <summary>
        /// Steel is both the 'i' item and the stuff that walls are made from. A wall costs 5 of its
        /// stuff and a bench 50 Steel, which is where the Steel stacks of 5 and 50 in the drops
        /// come from.
        /// </summary>
        static readonly ThingDef Steel = new ThingDef { defName = "Steel", category = ThingCategory.Item };
        static readonly RoofDef Roof = new RoofDef { defName = "RoofConstructed" };

        /// <summary>One letter a cell, as in map files and the printed map.</summary>
        public static readonly Dictionary<char, ThingDef> Letters = new Dictionary<char, ThingDef>
        {
            ['#'] = new ThingDef { defName = "Granite", thingClass = typeof(Mineable), category = ThingCategory.Building },
            ['p'] = new ThingDef { defName = "Colonist", thingClass = typeof(Pawn), category = ThingCategory.Pawn },
            ['w'] = new ThingDef { defName = "Wall", thingClass = typeof(Building), category = ThingCategory.Building, MadeFromStuff = true, costStuffCount = 5 },
            ['b'] = new ThingDef { defName = "Bench", thingClass = typeof(Building), category = ThingCategory.Building, costList = new List<ThingDefCountClass> { new ThingDefCountClass(Steel, 50) } },
            ['i'] = Steel,
            ['g'] = ThingDefOf.SteamGeyser,
            ['x'] = new ThingDef { defName = "Ruin", thingClass = typeof(Building), category = ThingCategory.Building },
            ['e'] = ThingDefOf.GravEngine,
            ['c'] = ThingDefOf.Corpse,
        };

        /// <summary>
        /// Recursive: each call checks one folder and moves one level up.
        /// </summary>
        static string FindModDir(string dir) =>
            File.Exists(Path.Combine(dir, "About", "About.xml")) ? dir : FindModDir(Path.GetDirectoryName(dir.TrimEnd('/', '\\')));

        /// <summary>As the game does for each mod assembly: constructs its Mod subclasses, then runs its startup classes.</summary>
        public static List<Verse.Mod> StartMod(Assembly assembly, ModContentPack content)
        {
            // Each concrete Mod subclass is built through a constructor that takes the content
            // pack. Activator throws if a subclass has no such constructor.
            var mods = assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(Verse.Mod)) && !t.IsAbstract)
                .Select(t => (Verse.Mod)Activator.CreateInstance(t, content)).ToList();
            // RunClassConstructor runs a static constructor at most once per process. Calling
            // StartMod again builds new Mod instances, but the startup classes do not run a second
            // time.
            foreach (var type in assembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            return mods;
        }

        public static Map ReadMap(string[] rows)
        {
            // The width is the longest row, so shorter rows leave empty cells on their right. The
            // file's first line is z = 0, and Picture prints that row first as well.
            var map = new Map(rows.Max(r => r.Length), rows.Length);
            for (int z = 0; z < rows.Length; z++)
                for (int x = 0; x < rows[z].Length; x++)
                {
                    var cell = new IntVec3(x, 0, z);
                    char letter = rows[z][x];
                    // '^' is not in Letters, so it only sets a roof. '.' and other unknown letters
                    // leave the cell empty.
                    if (letter == '^') map.roofGrid.SetRoof(cell, Roof);
                    if (!Letters.TryGetValue(letter, out var def)) continue;
                    // Only walls get a stuff (Steel). Every other thing is made without one.
                    var thing = ThingMaker.MakeThing(def, letter == 'w' ? Steel : null);
                    // An 'i' cell is one stack of 75 steel; everything else is a single thing.
                    thing.stackCount = letter == 'i' ? 75 : 1;
                    GenSpawn.Spawn(thing, cell, map);
                }
            return map;
        }

        /// <summary>Chooses a destination, takes off, places the W x H ship with its corner at (x, z) and, when placed,
        /// starts the landing and runs the given number of world updates.</summary>
        public static AcceptanceReport Land(Map map, int x, int z, int w, int h, int updates = 3)
        {
            // The order matters: a destination is chosen and the ship takes off before the
            // designator is asked to place it.
            new CompPilotConsole().StartChoosingDestination();
            Controller.InitiateTakeoff(new PlanetTile());
            // The cells are offsets from (0, 0). With w = 3 and h = 3 that gives the nine cells
            // from (0,0) to (2,2), which the designator places with their corner at (x, z).
            var shipCells = (from dx in Enumerable.Range(0, w) from dz in Enumerable.Range(0, h) select new IntVec3(dx, 0, dz)).ToList();
            var report = new Designator_MoveGravship(Controller, map, shipCells).DesignateSingleCell(new IntVec3(x, 0, z));
            // A refused placement returns before the landing starts, so no world updates run.
            if (!report.Accepted) return report;
            Controller.InitiateLanding(map);
            // With updates = 0 the landing is started but no world update follows, which the tests
            // use to look at the map mid-landing.
            for (int i = 0; i < updates; i++) Controller.WorldComponentUpdate();
            return report;
        }

        public static IEnumerable<Thing> AllThings(Map map) =>
            from z in Enumerable.Range(0, map.Size.z)
            from x in Enumerable.Range(0, map.Size.x)
            from thing in map.thingGrid.ThingsListAt(new IntVec3(x, 0, z))
            select thing;

        /// <summary>The map in the letters of a map file, one row a line; a cell shows its last thing.</summary>
        public static string Picture(Map map) => string.Join("\n", Enumerable.Range(0, map.Size.z).Select(z =>
            string.Concat(Enumerable.Range(0, map.Size.x).Select(x => Letter(map, new IntVec3(x, 0, z))))));

        static char Letter(Map map, IntVec3 cell)
        {
            var thing = map.thingGrid.ThingsListAt(cell).LastOrDefault();
            // First throws InvalidOperationException when a thing's def is not one of the Letters
            // values.
            if (thing != null) return Letters.First(l => l.Value == thing.def).Key;
            // A roof only shows in a cell that holds no thing.
            return map.roofGrid.RoofAt(cell) != null ? '^' : '.';
        }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: MAPFILE X,Z,W,H [--click LABEL]...");
                return 2;
            }
            var content = new ModContentPack(Host.ModDir);
            var mods = Directory.GetFiles(Path.Combine(Host.ModDir, "Assemblies"), "*.dll")
                .SelectMany(dll => Host.StartMod(Assembly.LoadFrom(dll), content)).ToList();
            // Options are read in pairs from the third argument on. A "--click" with no label
            // after it is ignored.
            for (int i = 2; i + 1 < args.Length; i += 2)
                if (args[i] == "--click") Listing_Standard.Clicks.Add(args[i + 1]);
            foreach (var mod in mods)
            {
                Console.WriteLine("== Settings: " + mod.SettingsCategory());
                mod.DoSettingsWindowContents(new Rect(0, 0, 600, 400));
                mod.WriteSettings();
            }

            var map = Host.ReadMap(File.ReadAllLines(args[0]));
            // int.Parse throws on anything that is not a number, and fewer than four numbers
            // throws when the ship is read.
            var ship = args[1].Split(',').Select(int.Parse).ToArray();
            var report = Host.Land(map, ship[0], ship[1], ship[2], ship[3]);
            Console.WriteLine("== Place ship: " + (report.Accepted ? "accepted" : "refused " + report.Reason));
            Console.WriteLine("== Map after landing:\n" + Host.Picture(map));
            Console.WriteLine("== Things:");
            foreach (var thing in Host.AllThings(map))
                Console.WriteLine($"{thing.def.defName} x{thing.stackCount} at {thing.Position}");
            // Returns 0 even when the ship is refused; the refusal only shows in the printed
            // report.
            return 0;
        }
    }
}
