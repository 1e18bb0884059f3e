// Stand-in of the game's core (namespace Verse) and its engine (UnityEngine), not the game: only
// the members that src/ calls, plus what the example needs to build a map, doing the work plainly.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}

namespace Verse
{
    public struct IntVec3 : IEquatable<IntVec3>
    {
        public int x, y, z;
        public IntVec3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);
        public bool Equals(IntVec3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is IntVec3 other && Equals(other);
        public override int GetHashCode() => (x * 397 + y) * 397 + z;
        public override string ToString() => $"({x}, {y}, {z})";
        public Vector3 ToVector3Shifted() => new Vector3(x + 0.5f, y, z + 0.5f);

        /// <summary>In bounds and at least margin cells away from every map edge.</summary>
        public bool InBounds(Map map, int margin = 0) =>
            x >= margin && z >= margin && x < map.Size.x - margin && z < map.Size.z - margin;

        public bool InNoBuildEdgeArea(Map map) => !InBounds(map, Map.NoBuildEdgeWidth);

        public IEnumerable<IntVec3> AdjacentCells8Way()
        {
            for (int dx = -1; dx <= 1; dx++)
                for (int dz = -1; dz <= 1; dz++)
                    if (dx != 0 || dz != 0) yield return new IntVec3(x + dx, y, z + dz);
        }
    }

    public static class GenAdj
    {
        public static readonly IntVec3[] CardinalDirections =
            { new IntVec3(0, 0, 1), new IntVec3(1, 0, 0), new IntVec3(0, 0, -1), new IntVec3(-1, 0, 0) };
    }

    public struct Rot4 { }
    public enum ThingCategory { None, Pawn, Item, Building }
    public enum DestroyMode { Vanish, Deconstruct }
    public enum ThingPlaceMode { Near }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public struct AcceptanceReport
    {
        public bool Accepted;
        public string Reason;
        public static implicit operator AcceptanceReport(bool accepted) => new AcceptanceReport { Accepted = accepted };
        public static implicit operator AcceptanceReport(string reason) => new AcceptanceReport { Reason = reason };
    }

    public class RoofDef { public string defName; }
    public class DamageDef { public string defName; }
    public class BuildingProperties { public bool IsDeconstructible = true; }

    public class ThingDefCountClass
    {
        public ThingDef thingDef;
        public int count;
        public ThingDefCountClass(ThingDef thingDef, int count) { this.thingDef = thingDef; this.count = count; }
    }

    public class ThingDef
    {
        public string defName;
        public Type thingClass = typeof(Thing);
        public ThingCategory category;
        public BuildingProperties building = new BuildingProperties();
        public List<ThingDefCountClass> costList;
        public bool MadeFromStuff;
        public int costStuffCount;
        public bool IsBuildingArtificial =>
            typeof(Building).IsAssignableFrom(thingClass) && !typeof(Mineable).IsAssignableFrom(thingClass);
    }

    public struct DamageInfo
    {
        public enum SourceCategory { ThingOrUnknown }
        public float Amount;

        public DamageInfo(DamageDef def, float amount, float armorPenetration, float angle, Thing instigator,
            object hitPart, ThingDef weapon, SourceCategory category, Thing intendedTarget, bool instigatorGuilty,
            bool spawnFilth, QualityCategory weaponQuality, bool checkForJobOverride, bool preventCascade)
        {
            Amount = amount;
        }
    }

    public class Thing
    {
        public ThingDef def;
        public ThingDef Stuff;
        public int stackCount = 1;
        public IntVec3 Position;
        public Rot4 Rotation;
        public Map Map;
        public bool Destroyed;
        public bool Spawned => Map != null;

        public void DeSpawn(DestroyMode mode = DestroyMode.Vanish)
        {
            Map.thingGrid.ThingsListAt(Position).Remove(this);
            Map = null;
        }

        public void Destroy(DestroyMode mode = DestroyMode.Vanish)
        {
            if (Spawned) DeSpawn(mode);
            Destroyed = true;
        }
    }

    public class Building : Thing { }
    public class Mineable : Building { }
    public class Corpse : Thing { }

    public class Pawn : Thing
    {
        public float health = 100f;
        public Corpse Corpse;

        /// <summary>Damage at or over its health kills the pawn: it leaves the map and its corpse spawns in its cell.</summary>
        public void TakeDamage(DamageInfo dinfo)
        {
            health -= dinfo.Amount;
            if (health > 0f || Corpse != null) return;
            Map map = Map;
            DeSpawn();
            Corpse = new Corpse { def = ThingDefOf.Corpse };
            GenSpawn.Spawn(Corpse, Position, map);
        }
    }

    public class Map
    {
        /// <summary>
        /// Two cells here. The game's no-build edge is wider, so a ship this stub lets sit near the
        /// edge can be refused in the game.
        /// </summary>
        public const int NoBuildEdgeWidth = 2;
        public IntVec3 Size;
        public RoofGrid roofGrid = new RoofGrid();
        public ThingGrid thingGrid = new ThingGrid();
        public Map(int width, int height) { Size = new IntVec3(width, 1, height); }
    }

    public class RoofGrid
    {
        readonly Dictionary<IntVec3, RoofDef> roofs = new Dictionary<IntVec3, RoofDef>();
        public RoofDef RoofAt(IntVec3 c) => roofs.TryGetValue(c, out var roof) ? roof : null;

        public void SetRoof(IntVec3 c, RoofDef def)
        {
            if (def == null) roofs.Remove(c);
            else roofs[c] = def;
        }
    }

    public class ThingGrid
    {
        readonly Dictionary<IntVec3, List<Thing>> cells = new Dictionary<IntVec3, List<Thing>>();

        public List<Thing> ThingsListAt(IntVec3 c)
        {
            if (!cells.TryGetValue(c, out var list)) cells[c] = list = new List<Thing>();
            return list;
        }
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 cell, Map map)
        {
            thing.Position = cell;
            thing.Map = map;
            map.thingGrid.ThingsListAt(cell).Add(thing);
            return thing;
        }
    }

    public static class ThingMaker
    {
        /// <summary>
        /// Stores the given stuff as is. The game's MakeThing also checks the stuff against
        /// MadeFromStuff and runs the new thing's post-make setup.
        /// </summary>
        public static Thing MakeThing(ThingDef def, ThingDef stuff = null)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.Stuff = stuff;
            return thing;
        }
    }

    public static class GenPlace
    {
        /// <summary>Spawns the thing on the in-bounds cell nearest to center that holds no building and no item.</summary>
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode)
        {
            var free = Enumerable.Range(0, map.Size.x * map.Size.z)
                .Select(i => new IntVec3(i % map.Size.x, 0, i / map.Size.x))
                .Where(c => !map.thingGrid.ThingsListAt(c).Any(t => t is Building || t.def.category == ThingCategory.Item))
                .OrderBy(c => (c.x - center.x) * (c.x - center.x) + (c.z - center.z) * (c.z - center.z))
                .ToList();
            if (free.Count == 0) return false;
            GenSpawn.Spawn(thing, free[0], map);
            return true;
        }
    }

    public static class FleckMaker
    {
        public static void ThrowDustPuff(Vector3 loc, Map map, float scale) { }  // a renderer's work: draws nothing here
    }

    public static class Log
    {
        /// <summary>
        /// Prints to standard output, where the tests can capture it. The game's Log.Message goes
        /// to its own log instead.
        /// </summary>
        public static void Message(string text) => Console.WriteLine(text);
    }

    public static class GenCollection
    {
        static readonly Random random = new Random();
        public static IEnumerable<T> InRandomOrder<T>(this IEnumerable<T> source) => source.OrderBy(_ => random.Next()).ToList();
        public static bool NullOrEmpty<T>(this List<T> list) => list == null || list.Count == 0;
        public static bool DestroyedOrNull(this Thing thing) => thing == null || thing.Destroyed;
    }

    public static class Translator
    {
        public static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();
        public static string Translate(this string key) => keyed.TryGetValue(key, out var text) ? text : key;
    }

    /// <summary>A loaded mod's folder: its packageId from About/About.xml, its keyed strings added to Translator.</summary>
    public class ModContentPack
    {
        public readonly string RootDir, PackageId;

        public ModContentPack(string rootDir)
        {
            RootDir = rootDir;
            PackageId = XDocument.Load(Path.Combine(rootDir, "About", "About.xml")).Root.Element("packageId").Value;
            foreach (var file in Directory.GetFiles(Path.Combine(rootDir, "Languages", "English", "Keyed"), "*.xml"))
                foreach (var entry in XDocument.Load(file).Root.Elements())
                    Translator.keyed[entry.Name.LocalName] = entry.Value;
        }
    }

    public static class GenFilePaths
    {
        public static string ConfigFolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ModHost", "Config");
    }

    public abstract class ModSettings
    {
        public virtual void ExposeData() { }
    }

    public static class Scribe_Values
    {
        internal static XElement node;
        internal static bool saving;

        public static void Look<T>(ref T value, string label, T defaultValue = default, bool forceSave = false)
        {
            if (saving)
            {
                if (forceSave || !Equals(value, defaultValue)) node.Add(new XElement(label, value));
                return;
            }
            var element = node.Element(label);
            value = element == null ? defaultValue : (T)Convert.ChangeType(element.Value, typeof(T));
        }
    }

    public abstract class Mod
    {
        ModSettings modSettings;
        public ModContentPack Content { get; }
        protected Mod(ModContentPack content) { Content = content; }

        string SettingsFile => Path.Combine(GenFilePaths.ConfigFolderPath, $"Mod_{Content.PackageId}_{GetType().Name}.xml");

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T();
                Scribe_Values.saving = false;
                Scribe_Values.node = File.Exists(SettingsFile) ? XElement.Load(SettingsFile) : new XElement("settings");
                modSettings.ExposeData();
            }
            return (T)modSettings;
        }

        public void WriteSettings()
        {
            Scribe_Values.saving = true;
            Scribe_Values.node = new XElement("settings");
            modSettings.ExposeData();
            Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
            Scribe_Values.node.Save(SettingsFile);
        }

        public virtual void DoSettingsWindowContents(Rect inRect) { }
        public virtual string SettingsCategory() => "";
    }

    public class Listing_Standard
    {
        /// <summary>Labels the host clicked; a row with such a label toggles its box once.</summary>
        public static readonly List<string> Clicks = new List<string>();

        /// <summary>
        /// Begin and End do nothing here, while the game's versions open and close a GUI layout
        /// area inside the rect.
        /// </summary>
        public void Begin(Rect rect) { }
        public void End() { }

        /// <summary>
        /// Nothing is drawn and no mouse is read, unlike the game's interactive checkbox. Instead,
        /// a label queued in Clicks toggles the box once and is then removed, and the row is
        /// printed as text.
        /// </summary>
        public void CheckboxLabeled(string label, ref bool checkOn, string tooltip = null)
        {
            if (Clicks.Remove(label)) checkOn = !checkOn;
            Console.WriteLine($"[{(checkOn ? "x" : " ")}] {label} - {tooltip}");
        }
    }
}
