/*
 * Clears a gravship's landing footprint on the target map and returns what was there as loot
 * around the ship's edge. A prefix on landing start clears roofs inside the footprint and records
 * buildings, pawns and items in GravshipLandingState, killing pawns and lifting corpses as it does
 * so. A postfix on the world component's per-frame update later takes those records once. It
 * removes geysers and rock under the ship, then drops corpses, building costs, rock or item copies
 * at random cells bordering the footprint. Choosing a new destination resets the shared state, and
 * three mod settings switch the parts on or off.
 */
using Verse;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using System;

namespace JustFKLanding
{
    /// <summary>
    /// Snapshot of one thing cleared from the footprint, holding enough to remake an item or refund
    /// a building later, plus the live reference and, for pawns and corpses, the corpse to place
    /// again.
    /// </summary>
    public class SavedThingData
    {
        public ThingDef def;
        public int stackCount;
        public IntVec3 position;
        public Rot4 rotation;
        public bool isPawn;
        /// <summary>
        /// Kept even after the thing is destroyed; the respawn step reads its Stuff and tests it
        /// for Mineable.
        /// </summary>
        public Thing originalThing;
        public Thing corpse;  // 存储尸体

        /// <summary>
        /// Constructing this record changes the map: a pawn is killed here and its corpse
        /// despawned, as is a corpse already lying there, so saving either already removes it.
        /// </summary>
        public SavedThingData(Thing thing, Map map)
        {
            this.def = thing.def;
            this.stackCount = thing.stackCount;
            this.position = thing.Position;
            this.rotation = thing.Rotation;
            this.isPawn = thing is Pawn;
            this.originalThing = thing;

            // Only pawns and corpses are changed here; other kinds of things are just read.
            if (this.isPawn)
            {
                Pawn pawn = thing as Pawn;
                if (pawn != null)
                {
                    // 对 Pawn 造成巨大伤害，让其死亡
                    var overkillDamage = new DamageInfo(
                        DamageDefOf.Crush,
                        99999f,
                        0f,
                        -1f,
                        null,
                        null,
                        null,
                        DamageInfo.SourceCategory.ThingOrUnknown,
                        null,
                        true,
                        true,
                        QualityCategory.Normal,
                        true,
                        false
                    );
                    // Crush damage of 99999 is meant to kill outright and leave a corpse; the
                    // respawn step only places something for a pawn record if this corpse exists.
                    pawn.TakeDamage(overkillDamage);

                    // 获取 Pawn 死亡后生成的尸体
                    this.corpse = pawn.Corpse;

                    // 将尸体从地图上移除，以便稍后重新生成
                    if (this.corpse != null && !this.corpse.DestroyedOrNull() && this.corpse.Spawned)
                    {
                        // Vanish takes the corpse off the map without destroying it, so the same
                        // object can be spawned again later; the guard skips a pawn that left no
                        // spawned corpse.
                        this.corpse.DeSpawn(DestroyMode.Vanish);
                    }
                }
            }
            else if (thing is Corpse)
            {
                // The corpse itself is kept, with its inner pawn, to be placed again.
                this.corpse = thing;
                thing.DeSpawn(DestroyMode.Vanish);
            }
        }
    }

    /// <summary>
    /// Static state shared by the patches: the landing prefix fills it, the update postfix drains
    /// it, and the pilot console prefix wipes it. HasLandedAndProcessed makes the drain happen once
    /// per Save.
    /// </summary>
    public static class GravshipLandingState
    {
        public static Dictionary<Map, List<SavedThingData>> savedThings = new Dictionary<Map, List<SavedThingData>>();
        public static Map CurrentLandingMap;
        public static bool HasLandedAndProcessed = false;
        public static GravshipLandingMarker CurrentLandingMarker;

        public static void Save(Map map, IEnumerable<Thing> things)
        {
            // Save appends, so two Saves for one map before a TakeAndClear pile their records
            // together.
            if (!savedThings.ContainsKey(map))
            {
                savedThings[map] = new List<SavedThingData>();
            }

            foreach (Thing thing in things)
            {
                savedThings[map].Add(new SavedThingData(thing, map));
            }

            // Clearing the flag arms the update postfix to process this map.
            HasLandedAndProcessed = false;
        }

        public static List<SavedThingData> TakeAndClear(Map map)
        {
            // Null, not an empty list, signals that nothing is pending; the caller stops on it.
            if (!savedThings.ContainsKey(map))
            {
                return null;
            }
            var things = savedThings[map];
            savedThings.Remove(map);
            // Setting the flag stops the update postfix and any further landing prefix; Save also
            // clears it, but the landing prefix returns before reaching Save while it is set, so
            // only Reset reopens it.
            HasLandedAndProcessed = true;
            return things;
        }

        public static void Reset()
        {
            savedThings.Clear();
            CurrentLandingMap = null;
            CurrentLandingMarker = null;
            HasLandedAndProcessed = false;
        }
    }
    

    [HarmonyPatch(typeof(WorldComponent_GravshipController), nameof(WorldComponent_GravshipController.InitiateLanding))]
    public static class GravshipController_InitiateLanding_Patch
    {
        /// <summary>
        /// Runs before the original, so the footprint is cleared and recorded before landing
        /// proceeds.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(WorldComponent_GravshipController __instance, Map map)
        {
            if (Mod.settings.IsSpawnThings)
            {
                if (map == null) return;
                // Once a landing has been processed, later calls are ignored until Reset.
                if (GravshipLandingState.HasLandedAndProcessed) return;

                GravshipLandingState.CurrentLandingMap = map;

                // landingMarker is not public, so it is read by reflection; a null marker ends the
                // prefix with nothing recorded.
                FieldInfo landingMarkerField = AccessTools.Field(typeof(WorldComponent_GravshipController), "landingMarker");
                GravshipLandingMarker landingMarker = landingMarkerField.GetValue(__instance) as GravshipLandingMarker;

                if (landingMarker == null) return;

                GravshipLandingState.CurrentLandingMarker = landingMarker;

                // GravshipCells are offsets from the marker, so adding its Position gives map
                // cells, e.g. offset (2,1) with the marker at (50,40) is cell (52,41).
                var gravshipCells = landingMarker.GravshipCells.Select(c => c + landingMarker.Position);
                // A set, because a multi-cell building shows up in the list of every cell it
                // covers and would otherwise be saved, and refunded, once per cell.
                HashSet<Thing> things = new HashSet<Thing>();
                foreach (var cell in gravshipCells)
                {
                    if (!cell.InBounds(map)) continue;

                    // 清除 Roof
                    if (map.roofGrid.RoofAt(cell) != null)
                    {
                        map.roofGrid.SetRoof(cell, null);
                        FleckMaker.ThrowDustPuff(cell.ToVector3Shifted(), map, 1.2f);
                    }

                    // Copied with ToList since destroying a rock changes the cell's list while it
                    // is being walked.
                    foreach (var thing in map.thingGrid.ThingsListAt(cell).ToList())
                    {
                        // Skips things destroyed earlier in this pass.
                        if (thing.Destroyed) continue;

                        if (thing is Building || thing is Pawn || thing.def.category == ThingCategory.Item)
                        {
                            // Rocks are destroyed now only when IsPostDestory is off; otherwise
                            // they stay until the update postfix removes them. Either way the
                            // record is kept, so IsPushRock can bring them back.
                            if (thing is Mineable)
                            {
                                if (Mod.settings.IsPostDestory == false)
                                {
                                    thing.Destroy(DestroyMode.Deconstruct);
                                    FleckMaker.ThrowDustPuff(thing.Position.ToVector3Shifted(), map, 1.2f);
                                    things.Add(thing);
                                }
                                else
                                {
                                    things.Add(thing);
                                }
                            }

                            // Adding again is harmless in a set; every matching thing, rock or
                            // not, ends up recorded once.
                            things.Add(thing);
                        }
                    }
                }
                // Building the records here kills pawns and despawns corpses, as SavedThingData
                // does in its constructor.
                GravshipLandingState.Save(map, things);
            }
        }
    }

    [HarmonyPatch(typeof(WorldComponent_GravshipController), nameof(WorldComponent_GravshipController.InitiateTakeoff))]
    public static class GravshipController_InitiateTakeoff_Patch
    {
        [HarmonyPostfix]
        public static void Postfix(WorldComponent_GravshipController __instance, PlanetTile targetTile)
        {
        }
    }

    [HarmonyPatch(typeof(WorldComponent_GravshipController), "WorldComponentUpdate")]
    public static class GravshipController_WorldComponentUpdatePost_Patch
    {
        /// <summary>
        /// Runs after every world component update, so it polls each frame until a pending map has
        /// been processed once.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(WorldComponent_GravshipController __instance)
        {
            if (Mod.settings.IsSpawnThings)
            {
                // 只允许降落完成后再允许产出
                if (!GravshipUtility.PlayerHasGravEngine()) return;

                if (GravshipLandingState.HasLandedAndProcessed) return;

                var map = GravshipLandingState.CurrentLandingMap;
                if (map == null || GravshipLandingState.HasLandedAndProcessed) return;

                // From here the records are gone from the state, so any later return drops them
                // without placing anything.
                var savedThings = GravshipLandingState.TakeAndClear(map);
                if (savedThings == null) return;

                GravshipLandingMarker landingMarker = GravshipLandingState.CurrentLandingMarker;
                if (landingMarker == null) return;

                // 获取飞船实体范围格
                HashSet<IntVec3> substructure = landingMarker.GravshipCells.Select(c => c + landingMarker.Position).ToHashSet();

                // 计算外围一圈的 cell
                HashSet<IntVec3> outerRing = new HashSet<IntVec3>();

                // 遍历飞船所有实体格
                foreach (var cell in substructure)
                {
                    // 获取8方向的邻接 cell
                    foreach (var adj in cell.AdjacentCells8Way())
                    {
                        // 跳过越界格
                        if (!adj.InBounds(map)) continue;
                        // 跳过飞船实体格
                        if (substructure.Contains(adj)) continue;

                        // 判断至少有一个直接邻居是实体格
                        bool isAdjacentToSubstructure = GenAdj.CardinalDirections
                            .Any(dir => substructure.Contains(adj + dir));

                        // For a lone footprint cell at (5,5), diagonal neighbour (6,6) has
                        // cardinal neighbours (7,6), (5,6), (6,7) and (6,5), none in the
                        // footprint, so the ring is just the four orthogonal cells.
                        if (isAdjacentToSubstructure)
                        {
                            outerRing.Add(adj);
                        }
                    }
                }
                // With no ring cell there is nowhere to drop loot, so the taken records are
                // discarded.
                if (outerRing.Count == 0) return;

                // Second clearing pass over the footprint: geysers are removed without being
                // destroyed, and rocks left standing when IsPostDestory is on are destroyed now.
                foreach (var cell in landingMarker.GravshipCells.Select(c => c + landingMarker.Position))
                {
                    if (!cell.InBounds(map)) continue;
                    foreach (var th in map.thingGrid.ThingsListAt(cell).ToList())
                    {
                        if (th.Destroyed) continue;
                        if (th.def == ThingDefOf.SteamGeyser)
                        {
                            if (th.Spawned) th.DeSpawn(DestroyMode.Vanish);
                            continue;
                        }
                        if (th is Mineable)
                        {
                            th.Destroy(DestroyMode.Deconstruct);
                            FleckMaker.ThrowDustPuff(th.Position.ToVector3Shifted(), map, 1.2f);
                            continue;

                        }
                    }
                }

                foreach (var data in savedThings)
                {
                    // Each record gets its own random ring cell, so loot is scattered around the
                    // ship; the list is never empty because of the ring count check above.
                    var unoccupied = outerRing.Where(c => !substructure.Contains(c)).ToList();
                    var cells = unoccupied.InRandomOrder().ToList(); 
                    var pos = cells[0];
		    // Pawn and corpse records only place their saved corpse near pos; a pawn that left no
		    // corpse yields nothing.
		    if (data.isPawn || data.corpse != null)
                    	{
                        // 如果有尸体，直接生成尸体
                        if (data.corpse != null)
                        {
                            // 直接重新生成尸体，不通过 PawnGenerator
                            GenPlace.TryPlaceThing(data.corpse, pos, map, ThingPlaceMode.Near);
                        }
                    	}
			else if (data.def.IsBuildingArtificial && data.def.building.IsDeconstructible)
                    {
                        // Artificial deconstructible buildings come back as their full cost, not
                        // rebuilt: a def with a costList of 50 steel and costStuffCount 30, built
                        // from wood, drops 50 steel and 30 wood.
                        ThingDef stuffDef = null;
                        if (data.originalThing != null)
                        {
                            stuffDef = data.originalThing.Stuff;
                        }

                        // 尝试使用 costList
                        var costList = data.def.costList;
                        if (!costList.NullOrEmpty())
                        {
                            foreach (var cost in costList)
                            {
                                if (cost.thingDef != null && cost.count > 0)
                                {
                                    Thing costThing = ThingMaker.MakeThing(cost.thingDef);
                                    costThing.stackCount = cost.count;
                                    GenPlace.TryPlaceThing(costThing, pos, map, ThingPlaceMode.Near);
                                }
                            }
                        }
                        // Stuff is refunded only when the def is stuff-made, has a positive stuff
                        // cost and the original had a stuff.
                        if (data.def.MadeFromStuff && data.def.costStuffCount > 0 && stuffDef != null)
                        {
                            // 可以由材料构成时，也生成主材料
                            Thing materialThing = ThingMaker.MakeThing(stuffDef);
                            materialThing.stackCount = data.def.costStuffCount;
                            GenPlace.TryPlaceThing(materialThing, pos, map, ThingPlaceMode.Near);
                        }
                        else if (costList.NullOrEmpty())
                        {
                            // 没有可执行的拆解规则，不做任何事
                            Log.Message("[GravshipLanding] No costList or stuffCount for " + data.def.defName + ", nothing dropped.");
                        }
                    }
		    else if (data.originalThing is Mineable)
                    {
                        // Only natural rock reaches this branch, since artificial buildings are
                        // caught above; it comes back as a new thing of the same def only when
                        // IsPushRock is on.
                        if (Mod.settings.IsPushRock == true)
                        {
                             Thing newRock = ThingMaker.MakeThing(data.def, data.originalThing?.Stuff);
                             newRock.stackCount = data.stackCount;
                             GenPlace.TryPlaceThing(newRock, pos, map, ThingPlaceMode.Near);
                        }
                    }
                    else
                    {
                        // Everything else, mostly items, is remade from def, stuff and stack count
                        // alone, so only those three carry over.
                        Thing newThing = ThingMaker.MakeThing(data.def, data.originalThing?.Stuff);
                        newThing.stackCount = data.stackCount;
                        GenPlace.TryPlaceThing(newThing, pos, map, ThingPlaceMode.Near);
                    }
                }
            }
        }
    }

    [HarmonyPatch(typeof(CompPilotConsole), nameof(CompPilotConsole.StartChoosingDestination))]
    public static class Patch_CompPilotConsole_StartChoosingDestination
    {
        /// <summary>
        /// Wiping all state when a destination is being picked lets the next landing record again.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix()
        {
            GravshipLandingState.Reset();
        }
    }

    [HarmonyPatch]
    public static class Gravship_IsValidCell_Patch
    {
        public static MethodBase TargetMethod()
        {
            // IsValidCell is reached by name through AccessTools since it is not public.
            return AccessTools.Method(typeof(Designator_MoveGravship), "IsValidCell", null, null);
        }

        [HarmonyPrefix]
        public static bool Prefix(ref AcceptanceReport __result, IntVec3 cell, Map map)
        {
            // Returning false skips the original, so these bounds and edge tests alone decide:
            // cells inside the map and outside the no-build edge area are accepted, all others
            // refused.
            if (!cell.InBounds(map) || !cell.InBounds(map, 1) || cell.InNoBuildEdgeArea(map))
            {
                __result = false;
                return false;
            }
            __result = true;
            return false;
        }
    }

    public class HarmonyInit
    {
        [StaticConstructorOnStartup]
        public class PatchMain
        {
            public static Harmony instance;

            static PatchMain()
            {
                // PatchAll applies every HarmonyPatch class in this assembly under this id, once
                // at startup.
                instance = new Harmony("FKLanding.Harmony");
                instance.PatchAll(Assembly.GetExecutingAssembly());
            }
        }
    }
    public class Mod : global::Verse.Mod
    {
        public static Settings settings;
        public Mod(ModContentPack content) : base(content)
        {
            // Settings are held in a static field so the static patches can read them.
            Mod.settings = this.GetSettings<Settings>();
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            base.DoSettingsWindowContents(inRect);
            Mod.settings.DoWindowContents(inRect);
        }

        public override string SettingsCategory()
        {
            return "MF.JustFKLanding".Translate();
        }
    }

    public class Settings : ModSettings
    {
        public bool IsPostDestory;
        public bool IsPushRock;
        public bool IsSpawnThings;

        public void DoWindowContents(Rect wrect)
        {
            var options = new Listing_Standard();

            // Begin and End must pair; each checkbox writes straight into its field through ref.
            options.Begin(wrect);
            options.CheckboxLabeled("MF.IsPostDestory".Translate(), ref this.IsPostDestory, "MF.IsPostDestoryDesc".Translate());
            options.CheckboxLabeled("MF.IsPushRock".Translate(), ref this.IsPushRock, "MF.IsPushRockDesc".Translate());
            options.CheckboxLabeled("MF.IsSpawnThings".Translate(), ref this.IsSpawnThings, "MF.IsSpawnThingsDesc".Translate());
            options.End();
        }

        public override void ExposeData()
        {
            // Missing values load as true, so on first use all three features are on; the last
            // argument writes them to the file even when they equal that default.
            Scribe_Values.Look(ref this.IsPostDestory, "IsPostDestory", true, true);
            Scribe_Values.Look(ref this.IsPushRock, "IsPushRock", true, true);
            Scribe_Values.Look(ref this.IsSpawnThings, "IsSpawnThings", true, true);
        }
    }

}
