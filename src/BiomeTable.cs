/*
 * Builds and caches a table from item prefab names to biome ranks, the index of the earliest biome
 * in `BiomeOrder` where each item turns up. `Tiers` rebuilds it through `FindTiers` whenever the
 * `ObjectDB` instance changes or after `Clear`. `FindTiers` first seeds ranks by walking, through
 * `AddSource`, the drop-producing components of enabled vegetation, enabled creature spawners and
 * the listed boss prefabs. It then merges narrow and broad sources and applies config overrides.
 * Finally it runs repeated passes that rank conversion outputs and crafted items from their
 * inputs, and records where each rank came from for `LogTable`.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SortedCrafting
{
    /// Finds the earliest biome, in Valheim's own order, where an item can be
    /// obtained, so tabs and filters can follow progression. Boss prefabs
    /// are listed by hand.
    internal static class BiomeTable
    {
        /// <summary>
        /// A biome mask that shares no flag with `BiomeOrder` gets this rank, and
        /// `AddSource`/`AddTier` then credit nothing for that source.
        /// </summary>
        const int NoRank = -1;
        /// <summary>
        /// Passed to `GetAmount`, so ingredient amounts are those for crafting the item at its
        /// first quality level.
        /// </summary>
        const int BaseQuality = 1;
        // A source whose biome mask covers more biomes than this counts as
        // broad, and only fills entries that no narrow source reached.
        const int MostBiomesForNarrowSource = 2;
        /// <summary>
        /// Keys must parse as biome enum names; values are looked up as prefab names in
        /// `ZNetScene`. A key that doesn't parse skips its pair.
        /// </summary>
        const string BossPrefabs =
            "Meadows=Eikthyr,BlackForest=gd_king,Swamp=Bonemass,Mountain=Dragon," +
            "Plains=GoblinKing,Mistlands=SeekerQueen,AshLands=Fader,DeepNorth=FrozenKing";

        // Budget of derivation passes over conversions and recipes.
        const int MostTierPasses = 20;
        // Furthest-removed drops still worth crediting.
        const int DeepestDropChain = 4;

        // Progression order; an index here is a rank.
        static readonly Heightmap.Biome[] BiomeOrder =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Ocean, Heightmap.Biome.Mountain, Heightmap.Biome.Plains,
            Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };
        /// <summary>
        /// Only biomes whose enum name differs from the shown text need an entry; the rest fall
        /// back to `ToString`.
        /// </summary>
        static readonly Dictionary<Heightmap.Biome, string> DisplayNames =
            new Dictionary<Heightmap.Biome, string>
            {
                [Heightmap.Biome.BlackForest] = "Black Forest",
                [Heightmap.Biome.AshLands] = "Ashlands",
                [Heightmap.Biome.DeepNorth] = "Deep North"
            };

        /// <summary>
        /// The `ObjectDB` the cached table was built against; a different instance forces a
        /// rebuild.
        /// </summary>
        static ObjectDB builtFor;
        /// <summary>
        /// Item prefab name to rank, where the rank is an index into `BiomeOrder`.
        /// </summary>
        static Dictionary<string, int> tiers;
        /// <summary>
        /// Per item, the text naming the source that set its rank; replaced wholesale by each
        /// `FindTiers` and read only by `LogTable`.
        /// </summary>
        static Dictionary<string, string> origins = new Dictionary<string, string>(StringComparer.Ordinal);

        // The scan's running state, threaded through its recursive helpers.
        sealed class TierScan
        {
            /// <summary>
            /// Rank of the source being walked; `NoRank` makes the walk credit nothing.
            /// </summary>
            internal int Rank;
            /// <summary>
            /// Chooses which pair of dictionaries `AddTier` writes into.
            /// </summary>
            internal bool IsBroad;
            // What vegetation, spawn list, or boss prefab the current chain
            // of sources begins at, for the log's attribution.
            internal string Origin;
            /// <summary>
            /// Lowest rank per item name reached from any narrow source.
            /// </summary>
            internal readonly Dictionary<string, int> Narrow =
                new Dictionary<string, int>(StringComparer.Ordinal);
            /// <summary>
            /// Lowest rank per item name reached from broad sources, kept apart so it can't
            /// override a narrow result.
            /// </summary>
            internal readonly Dictionary<string, int> Broad =
                new Dictionary<string, int>(StringComparer.Ordinal);
            // Which source set each entry, shown in the log so a placement
            // can be traced back to its cause.
            internal readonly Dictionary<string, string> NarrowFrom =
                new Dictionary<string, string>(StringComparer.Ordinal);
            internal readonly Dictionary<string, string> BroadFrom =
                new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>
            /// Prefabs already walked for the current source. `Begin` clears it, so the same prefab
            /// can still be credited from another source, while within one source it stops loops
            /// between spawned prefabs.
            /// </summary>
            internal readonly HashSet<GameObject> Visited = new HashSet<GameObject>();
        }

        /// <summary>
        /// Forces the next `Tiers` call to rebuild even if `ObjectDB` hasn't changed.
        /// </summary>
        internal static void Clear()
        {
            builtFor = null;
            tiers = null;
        }

        // Null until game data exists, so lookups made before then don't
        // cache an empty table.
        internal static Dictionary<string, int> Tiers()
        {
            // `FindTiers` reads all three singletons, so any one missing means no table yet.
            ObjectDB db = ObjectDB.instance;
            if (db == null || ZNetScene.instance == null || ZoneSystem.instance == null)
                return null;

            // A cache hit needs both the same `ObjectDB` instance and a built table.
            if (builtFor == db && tiers != null)
                return tiers;

            builtFor = db;
            tiers = FindTiers(db);
            // Logging happens only on a rebuild, not on cached lookups.
            if (SortedCraftingPlugin.LogBiomes.Value)
                LogTable();
            return tiers;
        }

        internal static string DisplayName(int rank)
        {
            // Out-of-range ranks are clamped, so -1 shows as Meadows and anything past the end
            // shows as the last biome.
            var biome = BiomeOrder[Mathf.Clamp(rank, 0, BiomeOrder.Length - 1)];
            return DisplayNames.TryGetValue(biome, out string name) ? name : biome.ToString();
        }

        static int Rank(Heightmap.Biome biome)
        {
            // Returns the earliest biome in the mask; for example Swamp|Mountain gives 2 (Swamp),
            // not 4.
            for (int rank = 0; rank < BiomeOrder.Length; rank++)
                if ((biome & BiomeOrder[rank]) != 0) return rank;
            return NoRank;
        }

        // Broad sources rank by the latest biome they cover.
        static int HighestRank(Heightmap.Biome biome)
        {
            // For example Meadows|Plains|Mistlands gives 6, the Mistlands index.
            for (int rank = BiomeOrder.Length - 1; rank >= 0; rank--)
                if ((biome & BiomeOrder[rank]) != 0) return rank;
            return NoRank;
        }

        /// <summary>
        /// Counts only the nine flags in `BiomeOrder`; any other bits in the mask are ignored.
        /// </summary>
        static int BiomeCount(Heightmap.Biome biome)
        {
            int count = 0;

            foreach (var flag in BiomeOrder)
                if ((biome & flag) != 0) count++;

            return count;
        }

        // Valheim's enum names, compared case-insensitively.
        static bool TryParseBiome(string text, out Heightmap.Biome biome)
            => Enum.TryParse(text.Trim(), true, out biome) && biome != 0;

        // Comma-separated Key=Value pairs.
        static Dictionary<string, string> ParsePairs(string raw)
        {
            // Keys compare case-insensitively, and a repeated key keeps its last value.
            var pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string item in (raw ?? "").Split(','))
            {
                int split = item.IndexOf('=');
                // Skips items with no `=` or nothing before it; the value keeps any later `=`
                // characters.
                if (split <= 0) continue;
                var key = item.Substring(0, split).Trim();
                var value = item.Substring(split + 1).Trim();
                if (key.Length > 0 && value.Length > 0)
                    pairs[key] = value;
            }
            return pairs;
        }

        static void Begin(TierScan scan, Heightmap.Biome biome, string origin)
        {
            // Must run before each root `AddSource`. For example, a spawner covering Meadows,
            // Black Forest and Swamp has three biomes, more than two, so it is broad and ranks at
            // Swamp (2) rather than Meadows.
            scan.IsBroad = BiomeCount(biome) > MostBiomesForNarrowSource;
            scan.Rank = scan.IsBroad ? HighestRank(biome) : Rank(biome);
            scan.Origin = origin;
            // Without this, a prefab walked for an earlier source would be skipped for every later
            // one.
            scan.Visited.Clear();
        }

        static void AddTier(TierScan scan, GameObject prefab)
        {
            // Only the prefab itself is credited here; it is not walked further.
            if (prefab == null || scan.Rank < 0) return;

            // Not an item drop: the caller still walks the prefab's own components.
            if (prefab.GetComponent<ItemDrop>() == null) return;

            var key = prefab.name;
            var target = scan.IsBroad ? scan.Broad : scan.Narrow;
            var from = scan.IsBroad ? scan.BroadFrom : scan.NarrowFrom;
            // The lowest rank wins, and on a tie the first source's origin stays.
            if (!target.TryGetValue(key, out int known) || scan.Rank < known)
            {
                target[key] = scan.Rank;
                from[key] = scan.Origin;
            }
        }

        static void AddDropTable(TierScan scan, DropTable table, int depth)
        {
            // Each drop's item is walked one level deeper than the table's owner.
            if (table?.m_drops is null) return;

            foreach (var drop in table.m_drops)
                AddSource(scan, drop.m_item, depth + 1);
        }

        static void AddSource(TierScan scan, GameObject prefab, int depth)
        {
            // Roots start at depth 0, so prefabs up to four steps from the root are walked; a
            // prefab already in `Visited` returns here.
            if (prefab == null || scan.Rank < 0 || depth > DeepestDropChain
                || !scan.Visited.Add(prefab))
                return;

            // Runs before the component checks so that a prefab which is itself an item drop is
            // credited too.
            AddTier(scan, prefab);

            if (prefab.GetComponent<Pickable>() is Pickable pickable)
            {
                // The picked item is credited without being walked, so neither the depth limit nor
                // `Visited` applies to it.
                AddTier(scan, pickable.m_itemPrefab);
                AddDropTable(scan, pickable.m_extraDrops, depth);
            }
            if (prefab.GetComponent<DropOnDestroyed>() is DropOnDestroyed drop)
                AddDropTable(scan, drop.m_dropWhenDestroyed, depth);
            if (prefab.GetComponent<MineRock>() is MineRock mineRock)
                AddDropTable(scan, mineRock.m_dropItems, depth);
            if (prefab.GetComponent<MineRock5>() is MineRock5 mineRock5)
                AddDropTable(scan, mineRock5.m_dropItems, depth);
            if (prefab.GetComponent<TreeBase>() is TreeBase tree)
            {
                AddDropTable(scan, tree.m_dropWhenDestroyed, depth);
                // The log prefab is walked as a full source, so its own drops and sub-logs are
                // reached through the `TreeLog` branch.
                AddSource(scan, tree.m_logPrefab, depth + 1);
            }
            if (prefab.GetComponent<TreeLog>() is TreeLog treeLog)
            {
                AddDropTable(scan, treeLog.m_dropWhenDestroyed, depth);
                AddSource(scan, treeLog.m_subLogPrefab, depth + 1);
            }
            if (prefab.GetComponent<Destructible>() is Destructible destructible)
                AddSource(scan, destructible.m_spawnWhenDestroyed, depth + 1);
            // Creature drops are credited directly and not walked further.
            if (prefab.GetComponent<CharacterDrop>() is CharacterDrop characterDrop && characterDrop.m_drops != null)
                foreach (var creatureDrop in characterDrop.m_drops)
                    AddTier(scan, creatureDrop.m_prefab);
        }

        static Dictionary<string, int> FindTiers(ObjectDB db)
        {
            var scan = new TierScan();

            // Planted vegetation, including trees.
            foreach (var entry in ZoneSystem.instance.m_vegetation)
            {
                // Disabled or empty vegetation entries contribute nothing.
                if (entry is null || !entry.m_enable || entry.m_prefab == null) continue;
                Begin(scan, entry.m_biome, "vegetation " + entry.m_prefab.name);
                AddSource(scan, entry.m_prefab, 0);
            }
            foreach (var spawnSystem in SpawnSystems())
            {
                foreach (var list in spawnSystem.m_spawnLists)
                {
                    if (list == null) continue;
                    foreach (var spawner in list.m_spawners)
                    {
                        if (spawner is null || !spawner.m_enabled || spawner.m_prefab == null) continue;
                        Begin(scan, spawner.m_biome, "creature " + spawner.m_prefab.name);
                        AddSource(scan, spawner.m_prefab, 0);
                    }
                }
            }

            // Boss prefabs are treated like any other source, ranked by the biome in their key.
            foreach (var boss in ParsePairs(BossPrefabs))
                if (TryParseBiome(boss.Key, out var biome))
                {
                    Begin(scan, biome, "boss " + boss.Value);
                    // `GetPrefab` may return null for an unknown name; `AddSource` then returns at
                    // once.
                    AddSource(scan, ZNetScene.instance.GetPrefab(boss.Value), 0);
                }

            // Narrow results form the base; broad ones are merged in below.
            var tiers = new Dictionary<string, int>(scan.Narrow, StringComparer.Ordinal);
            var tierFrom = new Dictionary<string, string>(scan.NarrowFrom, StringComparer.Ordinal);

            // Broad sources only fill entries with no narrow source at all.
            foreach (var entry in scan.Broad)
            {
                if (tiers.ContainsKey(entry.Key)) continue;
                tiers[entry.Key] = entry.Value;
                // The suffix marks in the log that the rank came from a source spanning many
                // biomes.
                tierFrom[entry.Key] = scan.BroadFrom[entry.Key] + " (many biomes)";
            }

            // Overrides win, and their items are never derived below;
            // anything unrecognized keeps the computed rank.
            var locked = new HashSet<string>(StringComparer.Ordinal);
            // Override keys are matched against item names ordinally, so their case must match the
            // prefab name exactly; a value that isn't a biome name leaves the pair out.
            foreach (var pair in ParsePairs(SortedCraftingPlugin.BiomeOverrides.Value))
            {
                if (!TryParseBiome(pair.Value, out var biome))
                    continue;
                // A multi-biome override value ranks at its earliest biome, as `Rank` picks it.
                tiers[pair.Key] = Rank(biome);
                tierFrom[pair.Key] = "BiomeOverrides";
                locked.Add(pair.Key);
            }

            // Only outputs of conversions or usable recipes are queued for derivation, and locked
            // override items never are.
            var conversions = Conversions();
            var queued = new HashSet<string>(StringComparer.Ordinal);
            foreach (var conversion in conversions)
                if (conversion.To != null && !locked.Contains(conversion.To.name))
                    queued.Add(conversion.To.name);
            foreach (var recipe in db.m_recipes)
                if (Usable(recipe) && !locked.Contains(recipe.m_item.name))
                    queued.Add(recipe.m_item.name);

            // Ranks known before derivation cap what conversions and recipes
            // derive for the same item.
            var floor = new Dictionary<string, int>(tiers, StringComparer.Ordinal);

            // Recipe progression: an item ranks by its latest known ingredient
            // with a nonzero amount, so repeat passes follow chains. A pass
            // with no change ends the loop; the budget only guards against a
            // pathological cycle.
            bool changed = true;
            for (int pass = 0; pass < MostTierPasses && changed; pass++)
            {
                changed = false;
                // Each pass reads `tiers` as left by earlier passes, so a chain of N conversions
                // or crafting steps takes N passes to reach its end.
                var derived = new Dictionary<string, int>(StringComparer.Ordinal);
                var derivedFrom = new Dictionary<string, string>(StringComparer.Ordinal);

                // A conversion output takes its input's rank; when several conversions make the
                // same item, the lowest rank wins.
                foreach (var conversion in conversions)
                    if (conversion.From != null && conversion.To != null
                        && queued.Contains(conversion.To.name)
                        && tiers.TryGetValue(conversion.From.name, out int from)
                        && (!derived.TryGetValue(conversion.To.name, out int known) || from < known))
                    {
                        derived[conversion.To.name] = from;
                        derivedFrom[conversion.To.name] = "made from " + conversion.From.name;
                    }

                foreach (var recipe in db.m_recipes)
                {
                    if (!Usable(recipe) || !queued.Contains(recipe.m_item.name)) continue;

                    // The recipe's rank is the highest among its ranked ingredients; for example
                    // ingredients at 0 and 2 give 2.
                    int rank = NoRank;
                    string via = null;
                    foreach (var requirement in recipe.m_resources)
                    {
                        // Ingredients needing nothing at the base quality don't hold the item
                        // back.
                        if (requirement is null || requirement.m_resItem == null || requirement.GetAmount(BaseQuality) <= 0)
                            continue;
                        if (tiers.TryGetValue(requirement.m_resItem.name, out int r) && r > rank)
                        { rank = r; via = requirement.m_resItem.name; }
                    }
                    // Needs at least one ranked ingredient; unranked ingredients are simply
                    // ignored. Conversions and recipes compete here, so the lowest rank among them
                    // stands.
                    if (rank >= 0
                        && (!derived.TryGetValue(recipe.m_item.name, out int known) || rank < known))
                    {
                        derived[recipe.m_item.name] = rank;
                        derivedFrom[recipe.m_item.name] = "crafted from " + via;
                    }
                }

                foreach (var derivedTier in derived)
                {
                    int rank = derivedTier.Value;
                    // For example, an item seeded at 0 but crafted from a Swamp ingredient (2)
                    // stays 0, while an item seeded at 4 and derived at 1 becomes 1. A pinned item
                    // keeps its original origin text.
                    bool pinned = floor.TryGetValue(derivedTier.Key, out int pin) && pin <= rank;
                    if (pinned) rank = pin;
                    // Skipping unchanged ranks lets `changed` go false once a pass settles, which
                    // ends the loop.
                    if (tiers.TryGetValue(derivedTier.Key, out int current) && current == rank)
                        continue;
                    tiers[derivedTier.Key] = rank;
                    if (!pinned)
                        tierFrom[derivedTier.Key] = derivedFrom[derivedTier.Key];
                    changed = true;
                }
            }

            // The origins are published alongside the returned table, ready for `LogTable`.
            origins = tierFrom;
            return tiers;
        }

        /// <summary>
        /// The same filter decides which recipes are queued, which are derived and which are
        /// logged.
        /// </summary>
        static bool Usable(Recipe recipe)
            => recipe != null && recipe.m_enabled && recipe.m_item != null
               && recipe.m_resources != null && recipe.m_resources.Length > 0;

        /// <summary>
        /// Gathers spawn systems both from registered prefabs and from the `m_instances` field read
        /// through reflection; `seen` keeps a system found both ways from being scanned twice.
        /// </summary>
        static IEnumerable<SpawnSystem> SpawnSystems()
        {
            var seen = new HashSet<SpawnSystem>();

            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                var found = prefab != null ? prefab.GetComponent<SpawnSystem>() : null;
                if (found != null && seen.Add(found))
                    yield return found;
            }

            var list = AccessTools.Field(typeof(SpawnSystem), "m_instances")?.GetValue(null) as List<SpawnSystem>;
            // If the field is missing or holds another type, only the prefab-attached systems are
            // used.
            if (list is null) yield break;
            foreach (var found in list)
                if (found != null && seen.Add(found))
                    yield return found;
        }

        /// <summary>
        /// One input-to-output pair from a station; either side may be null and is checked where
        /// used.
        /// </summary>
        struct Conversion { internal ItemDrop From, To; }

        // `m_conversion` is public on all three station types, so reflection
        // isn't needed.
        static List<Conversion> Conversions()
        {
            // Collects conversions from smelters, cooking stations and fermenters on every
            // registered prefab, in prefab order.
            var found = new List<Conversion>();

            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null) continue;

                if (prefab.GetComponent<Smelter>() is Smelter smelter && smelter.m_conversion != null)
                    foreach (var conversion in smelter.m_conversion)
                        found.Add(new Conversion { From = conversion.m_from, To = conversion.m_to });
                if (prefab.GetComponent<CookingStation>() is CookingStation cooker && cooker.m_conversion != null)
                    foreach (var conversion in cooker.m_conversion)
                        found.Add(new Conversion { From = conversion.m_from, To = conversion.m_to });
                if (prefab.GetComponent<Fermenter>() is Fermenter barrel && barrel.m_conversion != null)
                    foreach (var conversion in barrel.m_conversion)
                        found.Add(new Conversion { From = conversion.m_from, To = conversion.m_to });
            }

            return found;
        }

        /// <summary>
        /// Reads `builtFor`, `tiers` and `origins`, so it must run after `Tiers` has set all three;
        /// labels use raw enum names rather than `DisplayName`.
        /// </summary>
        static void LogTable()
        {
            var lines = new List<string>();
            foreach (var recipe in builtFor.m_recipes)
            {
                if (!Usable(recipe)) continue;
                var key = recipe.m_item.name;
                var label = tiers.TryGetValue(key, out int rank)
                    ? BiomeOrder[rank].ToString()
                    : "unknown";
                string origin = origins.TryGetValue(key, out string from) ? " (" + from + ")" : "";
                lines.Add(key + ": " + label + origin);
            }
            // Sorting by the full line orders the log by item name.
            lines.Sort(StringComparer.Ordinal);
            SortedCraftingPlugin.Log.LogInfo("Recipe biomes:\n" + string.Join("\n", lines));
        }
    }
}
