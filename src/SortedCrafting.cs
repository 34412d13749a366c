using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace SortedCrafting
{
    /// <summary>
    /// Puts crafting stations' recipes into groups, one per biome, Meadows first. Collapsible
    /// headers and where unknown and Jewelcrafting recipes go are set in the BepInEx configuration.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    // Soft dependency: this mod doesn't need Jatify UI, but when it's installed it has to be
    // loaded first so its crafting panel can be patched.
    [BepInDependency(JatifyHeaders.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public class SortedCraftingPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.drabevex.sortedcrafting";
        public const string Name = "Sorted Crafting";
        public const string Version = "1.0.1";

        internal static BepInEx.Logging.ManualLogSource Log;

        internal static ConfigEntry<bool> SortEnabled;
        internal static ConfigEntry<bool> UnknownLast;
        internal static ConfigEntry<bool> ShowHeaders;
        internal static ConfigEntry<bool> JewelcraftingLast;
        internal static ConfigEntry<string> BiomeOverrides;
        internal static ConfigEntry<bool> LogBiomes;

        private void Awake()
        {
            Log = Logger;

            SortEnabled = Config.Bind("General", "Enabled", true,
                "Sort the recipes at every crafting station by the biome they come from, "
                    + "Meadows first and the Deep North last.");
            UnknownLast = Config.Bind("General", "UnknownLast", true,
                "Recipes whose biome can't be worked out go at the end of the list. Off puts them at the start.");
            ShowHeaders = Config.Bind("General", "ShowHeaders", true,
                "Show a title with the biome's name above each biome's recipes.");
            JewelcraftingLast = Config.Bind("General", "JewelcraftingLast", true,
                "When Jewelcrafting is installed, put all of its items in their own Jewelcrafting group "
                    + "at the very end of the list.");
            BiomeOverrides = Config.Bind("General", "BiomeOverrides",
                "IronScrap=Swamp,SurtlingCore=BlackForest,AncientSeed=BlackForest,WitheredBone=Swamp,"
                    + "Crystal=Mountain,DragonEgg=Mountain,BlackMetalScrap=Plains,BugMeat=Mistlands,"
                    + "Carapace=Mistlands,BlackCore=Mistlands,Softtissue=Mistlands,Sap=Mistlands,"
                    + "RoyalJelly=Mistlands,DvergrNeedle=Mistlands,FlametalOreNew=AshLands",
                "Comma separated ItemPrefab=Biome pairs for items whose biome can't be worked out, "
                    + "mostly loot from dungeons. Anything crafted from them follows. "
                    + "Biomes: Meadows, BlackForest, Swamp, Ocean, Mountain, Plains, Mistlands, AshLands, DeepNorth.");
            LogBiomes = Config.Bind("Debug", "LogBiomes", false,
                "Write every item's biome to the log the first time a crafting station is opened.");
            BiomeOverrides.SettingChanged += (sender, args) => BiomeTable.Clear();
            // Re-sorts straight away, so the Jewelcrafting group appears or disappears without
            // reopening the station.
            JewelcraftingLast.SettingChanged += (sender, args) => Categories.Refresh();

            var harmony = new Harmony(Guid);
            harmony.PatchAll();
            // Returns without patching anything when Jatify UI isn't loaded.
            JatifyHeaders.Patch(harmony);
        }
    }

    /// <summary>
    /// Runs after the game has filtered and sorted the recipes, and reorders them so they come
    /// out grouped by biome.
    ///
    /// Priority.Last so the re-sort happens after the other postfixes on this method.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList))]
    internal static class UpdateRecipeListPatch
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(InventoryGui __instance)
        {
            // An exception here would otherwise escape into the game's UpdateRecipeList.
            try
            {
                RecipeLayout.Apply(__instance);
            }
            catch (Exception e)
            {
                SortedCraftingPlugin.Log.LogWarning("Sorting recipes failed: " + e);
            }
        }
    }

    /// <summary>
    /// Which groups are closed. A group's key is its title, so toggling one doesn't disturb
    /// the others.
    /// </summary>
    internal static class Categories
    {
        private static readonly HashSet<string> collapsed = new HashSet<string>(StringComparer.Ordinal);

        private const string CollapsedFormat = "{0} ({1})";

        internal static bool IsCollapsed(string key)
        {
            return collapsed.Contains(key);
        }

        /// <summary>
        /// A group's heading, with how many recipes it's hiding appended when it's closed -- so
        /// opening one just to count it is never necessary.
        /// </summary>
        internal static string Title(string key, string title, int hidden)
        {
            // For example, a closed "Swamp" holding 5 recipes reads "Swamp (5)".
            return IsCollapsed(key) ? string.Format(CollapsedFormat, title, hidden) : title;
        }

        /// <summary>
        /// Makes a heading open and close its group when clicked. The hit area is the heading
        /// itself, its text included.
        /// </summary>
        internal static void MakeClickable(UnityEngine.GameObject header, string key)
        {
            var label = header.GetComponent<TMPro.TMP_Text>();
            if (label != null)
            {
                // The button only gets clicks through a graphic that accepts raycasts, and the
                // label cloned from a row may have that switched off.
                label.raycastTarget = true;
            }

            var button = header.GetComponent<UnityEngine.UI.Button>()
                         ?? header.AddComponent<UnityEngine.UI.Button>();
            // No tint and no keyboard or gamepad navigation, so the heading looks and behaves like
            // plain text apart from being clickable.
            button.transition = UnityEngine.UI.Selectable.Transition.None;
            button.navigation = new UnityEngine.UI.Navigation { mode = UnityEngine.UI.Navigation.Mode.None };
            // Headings are reused across layouts and groups; without this one click would toggle
            // every key it had ever been given.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => Toggle(key));
        }

        private static void Toggle(string key)
        {
            // Remove returns false when the key wasn't there, so the same call both opens and
            // closes.
            if (!collapsed.Remove(key))
            {
                collapsed.Add(key);
            }

            Refresh();
        }

        /// <summary>
        /// Puts the list back, collapsed or not. Works for a Jatify UI panel by asking it to
        /// rebuild; for anything else it sorts again directly.
        /// </summary>
        internal static void Refresh()
        {
            // A Jatify UI panel takes precedence; the game's own list is only re-sorted when none
            // is showing.
            if (JatifyHeaders.Rebuild())
            {
                return;
            }

            var gui = InventoryGui.instance;
            // Nothing to lay out while the inventory is closed.
            if (gui == null || !InventoryGui.IsVisible())
            {
                return;
            }

            try
            {
                RecipeLayout.Apply(gui);
            }
            catch (Exception ex)
            {
                SortedCraftingPlugin.Log.LogWarning("Sorting recipes failed: " + ex);
            }
        }
    }

    /// <summary>
    /// Recognises Jewelcrafting's items so they can get a group of their own at the end.
    ///
    /// Reads the item list that mod keeps in a static field, so there's no compile-time
    /// dependency and it costs nothing when it's absent.
    /// </summary>
    internal static class JewelcraftingItems
    {
        private const string Guid = "org.bepinex.plugins.jewelcrafting";
        private const string RegistryType = "ItemManager.Item";

        private static ObjectDB builtFor;
        private static HashSet<string> names;

        internal static bool Contains(string prefab)
        {
            // When the setting is off, Jewelcrafting's items are ranked by their biome like any
            // others.
            if (!SortedCraftingPlugin.JewelcraftingLast.Value || prefab == null)
            {
                return false;
            }

            var set = Names();
            return set != null && set.Contains(prefab);
        }

        private static HashSet<string> Names()
        {
            // The set is cached per ObjectDB instance and collected again once the game replaces
            // it. While there's no ObjectDB, it's collected on every call.
            if (builtFor != null && builtFor == ObjectDB.instance)
            {
                return names;
            }

            builtFor = ObjectDB.instance;
            // A null result is cached too, so an absent or unreadable mod isn't looked for again
            // until ObjectDB changes.
            names = Collect();
            return names;
        }

        private static HashSet<string> Collect()
        {
            // Instance is null when the plugin is listed but hasn't been loaded.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue(Guid, out var info)
                || info.Instance == null)
            {
                return null;
            }

            try
            {
                var type = info.Instance.GetType().Assembly.GetType(RegistryType);
                var list = AccessTools.Field(type, "registeredItems")?.GetValue(null) as System.Collections.IEnumerable;
                if (list == null)
                {
                    return null;
                }

                var prefab = AccessTools.Field(type, "Prefab");
                var set = new HashSet<string>(StringComparer.Ordinal);
                foreach (var item in list)
                {
                    var go = prefab?.GetValue(item) as UnityEngine.GameObject;
                    if (go != null)
                    {
                        // The GameObject name is what RankOf compares against a recipe's item
                        // name.
                        set.Add(go.name);
                    }
                }

                return set;
            }
            catch (Exception ex)
            {
                // GetBaseException unwraps reflection's wrapper exceptions so the real cause is
                // logged.
                SortedCraftingPlugin.Log.LogWarning("Couldn't read Jewelcrafting's items: " + ex.GetBaseException().Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Reorders InventoryGui's recipe pairs so that recipes from the same biome sit together.
    /// The filtering and availability logic have already run; only the order and placement change.
    ///
    /// Pairs are never built or destroyed here, so this only ever rewrites the list in place.
    /// </summary>
    internal static class RecipeLayout
    {
        private const string NameChild = "name";
        private const string HeaderObjectName = "SortedCraftingHeader";
        private const string HeaderFormat = "— {0} —";
        private const string UnknownTitle = "Other";
        private readonly static UnityEngine.Color HeaderColor = new UnityEngine.Color(1f, 0.8f, 0.4f, 1f);

        private static readonly FieldInfo AvailableField =
            AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly FieldInfo BaseSizeField =
            AccessTools.Field(typeof(InventoryGui), "m_recipeListBaseSize");

        // Ranks for the groups that aren't biomes: unknown recipes go at either end, depending
        // on the configuration, and Jewelcrafting's after everything else.
        private const int UnknownFirst = int.MinValue;
        /// <summary>
        /// Sits one below JewelcraftingRank, so with UnknownLast on the unknown group still comes
        /// before Jewelcrafting's.
        /// </summary>
        private const int UnknownLast = int.MaxValue - 1;
        private const int JewelcraftingRank = int.MaxValue;

        private const string JewelcraftingTitle = "Jewelcrafting";

        private static PropertyInfo recipeProperty;
        private static PropertyInfo elementProperty;

        private struct Row
        {
            internal object Pair;
            internal int Rank;
            internal int Position;
        }

        private static readonly List<Row> rows = new List<Row>();

        // One per group displayed, reused and hidden rather than destroyed.
        private static readonly List<UnityEngine.GameObject> headers = new List<UnityEngine.GameObject>();

        // How many recipes each group holds, by rank.
        private static readonly Dictionary<int, int> rowsPerRank = new Dictionary<int, int>();

        /// <summary>
        /// Reorders the recipes the game has just listed and lays every row out again, with a
        /// header above each group.
        /// </summary>
        internal static void Apply(InventoryGui gui)
        {
            var available = AvailableField?.GetValue(gui) as System.Collections.IList;
            if (available == null)
            {
                return;
            }

            if (!SortedCraftingPlugin.SortEnabled.Value || available.Count == 0)
            {
                // Headings left from an earlier layout would otherwise stay on screen over an
                // unsorted or empty list.
                HideHeadersFrom(0);
                return;
            }

            var tiers = BiomeTable.Tiers();
            // The property lookups use the first pair's type and are cached for every later call.
            if (tiers == null || !LookUpProperties(available[0]))
            {
                return;
            }

            rows.Clear();
            for (var i = 0; i < available.Count; i++)
            {
                var recipe = recipeProperty.GetValue(available[i], null) as Recipe;
                rows.Add(new Row { Pair = available[i], Rank = RankOf(recipe, tiers), Position = i });
            }

            // Ranks reach int.MinValue and int.MaxValue, so they are compared with CompareTo;
            // subtracting them could overflow. List.Sort isn't stable, so the game's original
            // position breaks ties and keeps its order within a group.
            rows.Sort((a, b) => a.Rank != b.Rank ? a.Rank.CompareTo(b.Rank) : a.Position.CompareTo(b.Position));

            // What each group is hiding when closed, counted before collapsed rows are left out.
            rowsPerRank.Clear();
            foreach (var row in rows)
            {
                rowsPerRank[row.Rank] = rowsPerRank.TryGetValue(row.Rank, out var held) ? held + 1 : 1;
            }

            var spacing = gui.m_recipeListSpace;
            var showHeaders = SortedCraftingPlugin.ShowHeaders.Value;
            var displayed = 0;
            var headerIndex = 0;
            var starting = true;
            var groupRank = 0;

            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // rows holds exactly one entry per pair, so writing back by index puts the game's
                // own list into the grouped order.
                available[i] = row.Pair;

                var element = elementProperty.GetValue(row.Pair, null) as UnityEngine.GameObject;
                if (element == null)
                {
                    // A pair with no element keeps its sorted slot in the list but gets no heading
                    // and no position, and doesn't count as the start of a group.
                    continue;
                }

                // Both unknown ranks map to "Other", so they share one open or closed state.
                var key = BiomeName(row.Rank);

                // starting forces a heading on the first row even when its rank equals the initial
                // value of groupRank.
                if (showHeaders && (starting || row.Rank != groupRank))
                {
                    var title = Categories.Title(key, key, rowsPerRank[row.Rank]);
                    // The heading takes the row slot at the current depth, and displayed moves on
                    // so the recipes go below it.
                    PlaceHeader(gui, headerIndex++, element, string.Format(HeaderFormat, title), displayed * spacing, key);
                    displayed++;
                }

                starting = false;
                groupRank = row.Rank;

                // Collapsed groups keep their headers, which is how they get reopened, but their
                // recipes are out of the way.
                var collapsed = showHeaders && Categories.IsCollapsed(key);
                // SetActive is only called when the state actually changes.
                if (element.activeSelf == collapsed)
                {
                    element.SetActive(!collapsed);
                }

                if (collapsed)
                {
                    continue;
                }

                if (element.transform is UnityEngine.RectTransform rect)
                {
                    rect.anchoredPosition = new UnityEngine.Vector2(0f, -displayed * spacing);
                }

                displayed++;
            }

            rows.Clear();
            // Headings left over from a longer layout are hidden, not destroyed, so they can be
            // reused next time.
            HideHeadersFrom(headerIndex);

            // The list is never shorter than the game's base size. For example, 12 visible rows at
            // a spacing of 32 give 384.
            var baseSize = BaseSizeField?.GetValue(gui) is float size ? size : 0f;
            gui.m_recipeListRoot.SetSizeWithCurrentAnchors(
                UnityEngine.RectTransform.Axis.Vertical,
                UnityEngine.Mathf.Max(baseSize, displayed * spacing));
        }

        /// <summary>
        /// Finds (creating on first use, then reusing) the nth heading, sits it directly above
        /// its group's first recipe, and makes it open and close its group.
        /// </summary>
        private static void PlaceHeader(InventoryGui gui, int index, UnityEngine.GameObject row,
            string title, float depth, string key)
        {
            // Pads with empty slots so headers[index] exists; a slot is filled on first use.
            while (headers.Count <= index)
            {
                headers.Add(null);
            }

            var header = headers[index];
            // Unity's == also reports a destroyed object as null, so a heading that has been
            // destroyed is created again here.
            if (header == null)
            {
                // Cloned from the row's name label, so the text style is already set on it.
                var source = row.transform.Find(NameChild);
                if (source == null)
                {
                    // With no name label on the row there's nothing to clone, and no heading is
                    // made.
                    return;
                }

                header = UnityEngine.Object.Instantiate(source.gameObject, gui.m_recipeListRoot);
                header.name = HeaderObjectName;
                headers[index] = header;
            }

            if (header.transform is UnityEngine.RectTransform rect
                && row.transform is UnityEngine.RectTransform rowRect)
            {
                // Laid out like a recipe row, at the given depth.
                rect.anchorMin = rowRect.anchorMin;
                rect.anchorMax = rowRect.anchorMax;
                rect.pivot = rowRect.pivot;
                rect.sizeDelta = rowRect.sizeDelta;
                rect.localScale = UnityEngine.Vector3.one;
                rect.anchoredPosition = new UnityEngine.Vector2(0f, -depth);
            }

            var text = header.GetComponent<TMPro.TMP_Text>();
            if (text != null)
            {
                text.text = title;
                text.color = HeaderColor;
                text.alignment = TMPro.TextAlignmentOptions.Center;
            }

            // Called on every layout; MakeClickable clears old listeners first, so toggles don't
            // pile up.
            Categories.MakeClickable(header, key);
            header.SetActive(true);
        }

        private static void HideHeadersFrom(int first)
        {
            for (var i = first; i < headers.Count; i++)
            {
                if (headers[i] != null && headers[i].activeSelf)
                {
                    headers[i].SetActive(false);
                }
            }
        }

        /// <summary>
        /// The group a recipe belongs in, lowest first.
        /// </summary>
        internal static int RankOf(Recipe recipe, Dictionary<string, int> tiers)
        {
            // A missing recipe or item leaves prefab null, which puts the recipe in the unknown
            // group.
            var item = recipe != null ? recipe.m_item : null;
            var prefab = item != null ? item.name : null;

            // Jewelcrafting's items get one group of their own at the end, regardless of their
            // biome.
            if (JewelcraftingItems.Contains(prefab))
            {
                return JewelcraftingRank;
            }

            if (prefab != null && tiers.TryGetValue(prefab, out var rank))
            {
                return rank;
            }

            // No biome known for it; the biome overrides can give it one.
            return SortedCraftingPlugin.UnknownLast.Value ? UnknownLast : UnknownFirst;
        }

        internal static string BiomeName(int rank)
        {
            if (rank == JewelcraftingRank)
            {
                return JewelcraftingTitle;
            }

            // UnknownFirst and UnknownLast share the title "Other".
            return rank == UnknownFirst || rank == UnknownLast ? UnknownTitle : BiomeTable.DisplayName(rank);
        }

        private static bool LookUpProperties(object pair)
        {
            if (recipeProperty != null && elementProperty != null)
            {
                return true;
            }

            var type = pair.GetType();
            recipeProperty = AccessTools.Property(type, "Recipe");
            elementProperty = AccessTools.Property(type, "InterfaceElement");
            return recipeProperty != null && elementProperty != null;
        }
    }

    /// <summary>
    /// Keeps the grouping when Jatify UI's replacement crafting panel is what's showing. Each
    /// section the panel draws is split into one section per biome, each with its own title.
    ///
    /// A patch found by name rather than a reference, so this builds and ships on its own.
    /// </summary>
    internal static class JatifyHeaders
    {
        internal const string Guid = "jatify.ui";
        private const string TitleFormat = "{0} · {1}";
        private const char WordBreak = ' ';

        // The height a section's title takes up.
        private const float LabelAdvance = 22f;

        private static MethodInfo section;
        private static FieldInfo recipeField;
        private static FieldInfo contentField;
        private static FieldInfo keyField;

        // The panel the recipes were drawn into last time, kept so a group can be opened and
        // closed by asking it to rebuild.
        private static object lastView;
        /// <summary>
        /// Draw calls Section, which goes through this prefix again; while this is set, the nested
        /// call runs the panel's own method.
        /// </summary>
        private static bool drawingGroup;

        internal static void Patch(Harmony harmony)
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(Guid))
            {
                return;
            }

            var view = AccessTools.TypeByName("Jatify.UI.RecipeView");
            section = view != null ? AccessTools.Method(view, "Section") : null;
            // Draw casts Section's result to float and the prefix sets a float __result, so any
            // other return type is refused.
            if (section == null || section.ReturnType != typeof(float))
            {
                SortedCraftingPlugin.Log.LogWarning(
                    "Jatify UI's crafting panel has changed; its recipes won't get biome headers.");
                return;
            }

            contentField = AccessTools.Field(view, "_content");
            keyField = AccessTools.Field(view, "_key");

            harmony.Patch(section, prefix: new HarmonyMethod(typeof(JatifyHeaders), nameof(SectionPrefix)));
        }

        /// <summary>
        /// Makes the open panel rebuild its recipes. False when there's no panel up.
        /// </summary>
        internal static bool Rebuild()
        {
            if (lastView == null || keyField == null)
            {
                return false;
            }

            var content = contentField?.GetValue(lastView) as UnityEngine.Transform;
            if (content == null || !content.gameObject.activeInHierarchy)
            {
                return false;
            }

            // Forgetting which recipes it was showing is what makes the panel build them again
            // rather than find they haven't changed.
            keyField.SetValue(lastView, null);
            return true;
        }

        /// <summary>
        /// Replaces one call with one per biome, in order, each continuing at the height the
        /// previous one ended at.
        /// </summary>
        private static bool SectionPrefix(
            object __instance, string title, UnityEngine.Color c, object list, int sel,
            object g, float y, ref float __result)
        {
            if (drawingGroup || !SortedCraftingPlugin.SortEnabled.Value
                || !SortedCraftingPlugin.ShowHeaders.Value)
            {
                // True lets the panel's own Section run unchanged.
                return true;
            }

            var pairs = list as System.Collections.IList;
            if (pairs == null || pairs.Count == 0)
            {
                return true;
            }

            var tiers = BiomeTable.Tiers();
            if (tiers == null)
            {
                return true;
            }

            if (recipeField == null)
            {
                // Looked up from the first pair's type, then cached.
                recipeField = AccessTools.Field(pairs[0].GetType(), "Recipe");
            }

            if (recipeField == null)
            {
                return true;
            }

            // Remembered so Categories.Refresh can make this panel rebuild.
            lastView = __instance;

            var sectionName = SectionName(title);
            var height = y;
            System.Collections.IList group = null;
            var groupRank = 0;

            drawingGroup = true;
            try
            {
                // Only consecutive pairs of the same rank form one group. The list isn't reordered
                // here, so a rank that appears again after another one starts a new section with
                // the same title.
                foreach (var pair in pairs)
                {
                    var rank = RecipeLayout.RankOf(recipeField.GetValue(pair) as Recipe, tiers);

                    if (group != null && rank != groupRank)
                    {
                        height = Draw(__instance, sectionName, groupRank, c, group, sel, g, height);
                        group = null;
                    }

                    if (group == null)
                    {
                        // Each group is a new list of the panel's own list type, so Section
                        // receives the type it expects.
                        group = (System.Collections.IList)Activator.CreateInstance(list.GetType());
                        groupRank = rank;
                    }

                    group.Add(pair);
                }

                if (group != null)
                {
                    height = Draw(__instance, sectionName, groupRank, c, group, sel, g, height);
                }
            }
            finally
            {
                // Cleared even if drawing throws; otherwise every later call would fall through to
                // the panel's own method.
                drawingGroup = false;
            }

            __result = height;
            // False skips the original Section, since every group has already been drawn with the
            // combined height in __result.
            return false;
        }

        /// <summary>
        /// Draws one biome's recipes with its own title above them, and makes that title open and
        /// close that group. A closed group is drawn with only its first recipe, whose rows are
        /// then removed so only the title is left.
        /// </summary>
        private static float Draw(
            object view, string sectionName, int rank, UnityEngine.Color colour,
            System.Collections.IList group, int sel, object theme, float y)
        {
            // For example, section "Crafting" and rank Swamp give "Crafting · SWAMP".
            var title = string.Format(TitleFormat, sectionName, RecipeLayout.BiomeName(rank).ToUpperInvariant());
            // The key and the visible title are the same string, so each section's groups open and
            // close independently.
            var displayed = Categories.Title(title, title, group.Count);

            var content = contentField?.GetValue(view) as UnityEngine.Transform;
            // Child count before drawing, so the first new child is the heading Section creates.
            var first = content != null ? content.childCount : 0;
            var collapsed = Categories.IsCollapsed(title);
            // A closed group still passes one recipe, so the panel draws its heading.
            var shown = collapsed ? OnlyFirst(group) : group;

            var height = (float)section.Invoke(view, new object[] { displayed, colour, shown, sel, theme, y });

            // Nothing was drawn, so there's no heading to hook up.
            if (content == null || content.childCount <= first)
            {
                return height;
            }

            Categories.MakeClickable(content.GetChild(first).gameObject, title);
            if (!collapsed)
            {
                return height;
            }

            // Everything the panel just drew after that heading goes.
            for (var i = content.childCount - 1; i > first; i--)
            {
                var row = content.GetChild(i).gameObject;
                row.SetActive(false);
                UnityEngine.Object.Destroy(row);
            }

            // Only the heading's height remains.
            return y + LabelAdvance;
        }

        private static System.Collections.IList OnlyFirst(System.Collections.IList group)
        {
            var one = (System.Collections.IList)Activator.CreateInstance(group.GetType());
            // group always holds at least one pair, because a group is only created as a pair is
            // added to it.
            one.Add(group[0]);
            return one;
        }

        /// <summary>
        /// The title's first word, or the whole title when it doesn't contain a space past its
        /// first character.
        /// </summary>
        private static string SectionName(string title)
        {
            // IndexOf gives -1 when there's no space and 0 for a leading space; both keep the
            // whole title. For example, "Crafting available" gives "Crafting".
            var split = title.IndexOf(WordBreak);
            return split > 0 ? title.Substring(0, split) : title;
        }
    }

}
