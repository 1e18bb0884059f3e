/*
 * Tests the mod through Example.Host: each one reads a map from letter rows, sets the three
 * options through Mod.settings, lands a ship and checks the printed map, the things on it, the
 * saved records or the log. The static constructor points the config folder at a new temporary
 * folder, loads the mod's content once and starts the mod assembly, which also runs its startup
 * classes for the whole test run. Host.Controller and Mod.settings are shared by every test, so
 * each test that lands a ship first sets the options it depends on.
 */
using System;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;
using static Example.Host;

namespace JustFKLanding.Tests
{
    public class LandingTests
    {
        /// <summary>
        /// Built once, after the config folder has been replaced, and reused whenever a test
        /// restarts the mod.
        /// </summary>
        static readonly ModContentPack Content;

        // A 7 x 7 map; the 3 x 3 ship lands with its corner at (2, 2), over the middle rows.
        static readonly string[] Center = { ".......", ".......", "..#^i..", "..pbw..", "..xg#..", ".......", "......." };

        static LandingTests()
        {
            FreshConfigFolder();
            Content = new ModContentPack(ModDir);
            StartMod(typeof(Mod).Assembly, Content);
        }

        /// <summary>
        /// A new, unique folder holds no settings file, so the next StartMod loads every option at
        /// its default.
        /// </summary>
        static void FreshConfigFolder() => GenFilePaths.ConfigFolderPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        static void Options(bool postDestroy, bool pushRock, bool spawnThings)
        {
            Mod.settings.IsPostDestory = postDestroy;
            Mod.settings.IsPushRock = pushRock;
            Mod.settings.IsSpawnThings = spawnThings;
        }

        /// <summary>
        /// The original Console.Out is restored in finally, so a failing action does not swallow
        /// the output of later tests.
        /// </summary>
        static string Capture(Action action)
        {
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try { action(); } finally { Console.SetOut(console); }
            return output.ToString();
        }

        [Fact]
        public void ModStartsWithAllOptionsOnAndPatchesFiveMethods()
        {
            FreshConfigFolder();
            // Restarting the mod builds a new Mod that loads its settings from the empty folder,
            // so all three defaults must be on.
            StartMod(typeof(Mod).Assembly, Content);
            Assert.True(Mod.settings.IsPostDestory && Mod.settings.IsPushRock && Mod.settings.IsSpawnThings);
            Assert.Equal(new[] { "InitiateLanding", "InitiateTakeoff", "IsValidCell", "StartChoosingDestination", "WorldComponentUpdate" },
                HarmonyInit.PatchMain.instance.GetPatchedMethods().Select(m => m.Name).OrderBy(n => n));
        }

        [Fact]
        public void SettingsScreenTogglesSavesAndLoadsOptions()
        {
            FreshConfigFolder();
            var mod = StartMod(typeof(Mod).Assembly, Content).Single();
            // The click must match the translated label, so this depends on MF.IsPushRock
            // translating to "Push rocks out".
            Listing_Standard.Clicks.Add("Push rocks out");
            var rows = Capture(() => mod.DoSettingsWindowContents(new Rect(0, 0, 600, 400)));
            string Row(string box, string key) => $"[{box}] {key.Translate()} - {(key + "Desc").Translate()}\n";
            // Carriage returns are removed so the comparison also holds where Console writes
            // Windows line endings.
            Assert.Equal(Row("x", "MF.IsPostDestory") + Row(" ", "MF.IsPushRock") + Row("x", "MF.IsSpawnThings"), rows.Replace("\r", ""));
            Assert.Equal("Just FK Landing", mod.SettingsCategory());
            Assert.DoesNotContain("MF.", rows);

            mod.WriteSettings();
            // Restarting reads back the file just written, so the toggled IsPushRock stays off.
            StartMod(typeof(Mod).Assembly, Content);
            Assert.False(Mod.settings.IsPushRock);

            // A settings file that names only IsPostDestory: the two missing options fall back to
            // their defaults, which are on.
            File.WriteAllText(Directory.GetFiles(GenFilePaths.ConfigFolderPath).Single(), "<settings><IsPostDestory>false</IsPostDestory></settings>");
            StartMod(typeof(Mod).Assembly, Content);
            Assert.False(Mod.settings.IsPostDestory);
            Assert.True(Mod.settings.IsPushRock && Mod.settings.IsSpawnThings);
        }

        [Fact]
        public void ChoosingADestinationLetsTheNextLandingBeProcessed()
        {
            Options(true, true, true);
            // The first landing is on a throwaway map. Only the second map is checked, where the
            // pawn at (2,3) under the ship must have become a corpse.
            Land(ReadMap(Center), 2, 2, 3, 3);
            var map = ReadMap(Center);
            Land(map, 2, 2, 3, 3);
            Assert.Contains(AllThings(map), t => t.def == ThingDefOf.Corpse);
        }

        [Fact]
        public void PlacingTheShipAcceptsRockAndBuildingsButNotTheNoBuildEdge()
        {
            var map = ReadMap(Center);
            // With its corner at (1, 2) the ship covers x = 1 to 3, and x = 1 lies within two
            // cells of the edge, so it is refused. From (2, 2) it covers 2 to 4, and on a 7-wide
            // map every x from 2 to 4 is at least two cells from both edges.
            Assert.False(Land(map, 1, 2, 3, 3, updates: 0).Accepted);
            Assert.True(Land(map, 2, 2, 3, 3, updates: 0).Accepted);
            Controller.WorldComponentUpdate();
            Assert.Equal(new IntVec3(2, 0, 2), AllThings(map).Single(t => t.def == ThingDefOf.GravEngine).Position);
        }

        [Theory]
        [InlineData(false, true, "....i..|...bw..|..xg...", 7)]
        [InlineData(true, true, "..#.i..|...bw..|..xg#..", 7)]
        [InlineData(false, false, "..#^i..|..pbw..|..xg#..", 0)]
        public void LandingStartClearsTheShipCellsAndRecordsWhatStoodThere(bool postDestroy, bool spawnThings, string shipRows, int recorded)
        {
            Options(postDestroy, true, spawnThings);
            var map = ReadMap(Center);
            Land(map, 2, 2, 3, 3, updates: 0);
            // Compares rows 2 to 4. In the first case the two rocks, the roof and the pawn leave
            // the ship area; with postDestroy on the rocks stay for now; with both options off
            // nothing changes and nothing is recorded.
            Assert.Equal(shipRows, string.Join("|", Picture(map).Split('\n').Skip(2).Take(3)));
            Assert.Equal(recorded, GravshipLandingState.savedThings.TryGetValue(map, out var saved) ? saved.Count : 0);
        }

        [Theory]
        [InlineData(true, "Corpse 1, Granite 1, Granite 1, Steel 5, Steel 50, Steel 75")]
        [InlineData(false, "Corpse 1, Steel 5, Steel 50, Steel 75")]
        public void LandingCompletesByDroppingWhatStoodUnderTheShip(bool pushRock, string drops)
        {
            Options(true, pushRock, true);
            var map = ReadMap(Center);
            var lying = GenSpawn.Spawn(ThingMaker.MakeThing(ThingDefOf.Corpse), new IntVec3(3, 0, 3), map);
            var before = AllThings(map).ToList();
            var log = Capture(() => Land(map, 2, 2, 3, 3));
            Assert.True(lying.Spawned);  // placed again itself, so no corpse made anew is among the drops
            Assert.All(before.OfType<Mineable>(), rock => Assert.True(rock.Destroyed));
            Assert.DoesNotContain(AllThings(map), t => t.def == ThingDefOf.SteamGeyser);
            // Drops are the things that were not on the map before, minus the engine. Steel 5
            // comes from the wall's stuff cost, Steel 50 from the bench's cost list, Steel 75 is
            // the item, and one Granite per rock appears when pushRock is on.
            var dropped = AllThings(map).Except(before).Where(t => t.def != ThingDefOf.GravEngine);
            Assert.Equal(drops, string.Join(", ", dropped.Select(t => $"{t.def.defName} {t.stackCount}").OrderBy(s => s, StringComparer.Ordinal)));
            // The ruin has neither a cost list nor a stuff count, so it drops nothing and is only
            // logged.
            Assert.Contains("No costList or stuffCount for Ruin", log);
        }

        [Fact]
        public void DropsWaitForTheEngineThenLandOnTheRingAroundTheShip()
        {
            Options(true, true, true);
            var map = ReadMap(new[] { ".......", ".......", ".......", "...p...", ".......", ".......", "......." });
            Land(map, 2, 2, 3, 3, updates: 0);
            new WorldComponent_GravshipController().WorldComponentUpdate();  // a world update while the ship is still in the air
            Assert.DoesNotContain(AllThings(map), t => t.def == ThingDefOf.Corpse);

            Controller.WorldComponentUpdate();
            var cell = AllThings(map).Single(t => t.def == ThingDefOf.Corpse).Position;
            var distances = new[] { Math.Abs(cell.x - 3), Math.Abs(cell.z - 3) };
            // The ship covers 2 to 4 around the centre (3, 3), so a cell on the ring is two cells
            // away on one axis. Requiring the other axis to be at most 1 leaves out the four
            // corners, such as (1, 1).
            Assert.True(distances.Max() == 2 && distances.Min() <= 1, "not on the ring: " + cell);
        }
    }
}
