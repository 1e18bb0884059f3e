// Stand-in of the game's gravship parts (namespaces RimWorld, RimWorld.Planet), not the game: only
// the members that src/ patches or calls, plus the designator's call that places the ship.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RimWorld.Planet;
using Verse;

namespace RimWorld.Planet
{
    public struct PlanetTile { public int tileId; }
}

namespace RimWorld
{
    public enum QualityCategory { Normal }

    public static class DamageDefOf
    {
        public static DamageDef Crush = new DamageDef { defName = "Crush" };
    }

    public static class ThingDefOf
    {
        public static ThingDef SteamGeyser = new ThingDef { defName = "SteamGeyser", category = ThingCategory.Building };
        public static ThingDef GravEngine = new ThingDef { defName = "GravEngine", thingClass = typeof(Building), category = ThingCategory.Building };
        public static ThingDef Corpse = new ThingDef { defName = "Corpse", thingClass = typeof(Corpse), category = ThingCategory.Item };
    }

    /// <summary>Where the ship will land: the marker's cell and the ship's cells as offsets from it.</summary>
    public class GravshipLandingMarker
    {
        public IntVec3 Position;
        public List<IntVec3> GravshipCells;
    }

    public static class GravshipUtility
    {
        internal static Thing engine;
        public static bool PlayerHasGravEngine() => engine != null && engine.Spawned;
    }

    public class CompPilotConsole
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartChoosingDestination() { }  // the world map's tile picker is the game's UI: nothing here
    }

    public class WorldComponent_GravshipController
    {
        private GravshipLandingMarker landingMarker;
        private Map landingMap;

        internal void SetLandingMarker(GravshipLandingMarker marker) => landingMarker = marker;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitiateLanding(Map map) => landingMap = map;

        /// <summary>The ship leaves its map: its grav engine is no longer spawned.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitiateTakeoff(PlanetTile targetTile)
        {
            if (GravshipUtility.PlayerHasGravEngine()) GravshipUtility.engine.DeSpawn();
        }

        /// <summary>The first update after InitiateLanding completes it: the grav engine spawns at the marker.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void WorldComponentUpdate()
        {
            if (landingMap == null) return;
            GravshipUtility.engine = GenSpawn.Spawn(ThingMaker.MakeThing(ThingDefOf.GravEngine), landingMarker.Position, landingMap);
            landingMap = null;
        }
    }

    public class Designator_MoveGravship
    {
        readonly WorldComponent_GravshipController controller;
        readonly Map map;
        readonly List<IntVec3> shipCells;

        public Designator_MoveGravship(WorldComponent_GravshipController controller, Map map, List<IntVec3> shipCells)
        {
            this.controller = controller;
            this.map = map;
            this.shipCells = shipCells;
        }

        /// <summary>The player places the ship with its marker at c: every ship cell must be valid.</summary>
        public AcceptanceReport DesignateSingleCell(IntVec3 c)
        {
            foreach (var offset in shipCells)
            {
                var report = IsValidCell(c + offset, map);
                if (!report.Accepted) return report;
            }
            controller.SetLandingMarker(new GravshipLandingMarker { Position = c, GravshipCells = shipCells });
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private AcceptanceReport IsValidCell(IntVec3 cell, Map map)
        {
            if (!cell.InBounds(map)) return "out of bounds";
            if (cell.InNoBuildEdgeArea(map)) return "too close to the map edge";
            foreach (var thing in map.thingGrid.ThingsListAt(cell))
                if (thing is Building) return "occupied by " + thing.def.defName;
            return true;
        }
    }
}
