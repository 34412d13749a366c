/*
 * Reorders the game's list of available recipes by biome and draws a divider above each biome's
 * group. Apply reads each entry's recipe and row object by reflection, ranks it through RankOf,
 * sorts by rank and then by original index, writes that order back into the game's list, and moves
 * each row's RectTransform down one slot at a time, with dividers taking slots of their own. The
 * cached properties, the rows buffer and the pool of dividers are static, so they persist from one
 * rebuild to the next. RankOf and BiomeName are also used by JatifyHeaders to split and title that
 * panel's sections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace SortedCrafting
{
    // Orders the panel's rows by biome and puts a divider above each biome's group.
    internal static class RecipeLayout
    {
        /// <summary>
        /// Child of each row that is cloned to make a divider, so the divider shares the row's
        /// label styling.
        /// </summary>
        private const string NameChild = "name";
        private const string HeaderObjectName = "SortedCraftingHeader";
        private const string HeaderFormat = "— {0} —";
        private const string UnknownTitle = "Other";

        // Recipes whose biome can't be worked out sort first or last.
        private const int UnknownFirst = int.MinValue;
        /// <summary>
        /// BiomeName recognises an unknown rank only by these two values, which is how such groups
        /// get the "Other" title.
        /// </summary>
        private const int UnknownLast = int.MaxValue;

        private static readonly Color HeaderColor = new Color(1f, 0.8f, 0.4f, 1f);

        /// <summary>
        /// Private game fields reached by reflection; if a lookup fails the field stays null and
        /// the ?. uses below fall through.
        /// </summary>
        private static readonly FieldInfo AvailableField = AccessTools.Field(typeof(InventoryGui), "m_availableRecipes");
        private static readonly FieldInfo BaseSizeField = AccessTools.Field(typeof(InventoryGui), "m_recipeListBaseSize");

        private static PropertyInfo recipeProperty;
        private static PropertyInfo elementProperty;

        // Reused from one rebuild to the next.
        private static readonly List<Row> rows = new List<Row>();

        // Dividers left over from earlier builds. They're reused rather than destroyed.
        private static readonly List<GameObject> headers = new List<GameObject>();

        internal static void Apply(InventoryGui gui)
        {
            // Returns without doing anything if the field is missing or its value isn't a list.
            if (!(AvailableField?.GetValue(gui) is IList available))
            {
                return;
            }

            // Dividers from an earlier build are hidden here, so none are left over when sorting
            // is off or the list is empty.
            if (!SortedCraftingPlugin.SortEnabled.Value || available.Count == 0)
            {
                HideHeadersFrom(0);
                return;
            }

            var tiers = BiomeTable.Tiers();

            // The properties are found from the first entry's runtime type, and every other entry
            // is read through them.
            if (tiers == null || !LookUpProperties(available[0]))
            {
                return;
            }

            rows.Clear();

            for (var i = 0; i < available.Count; i++)
            {
                var recipe = recipeProperty.GetValue(available[i], null) as Recipe;

                rows.Add(new Row
                {
                    Pair = available[i],
                    Rank = RankOf(recipe, tiers),
                    Position = i
                });
            }

            // List.Sort isn't stable, so the position is what keeps one biome's pairs in the order they came.
            rows.Sort((a, b) => a.Rank != b.Rank ? a.Rank.CompareTo(b.Rank) : a.Position.CompareTo(b.Position));

            var space = gui.m_recipeListSpace;
            var showHeaders = SortedCraftingPlugin.ShowHeaders.Value;

            // slot counts every vertical place used, by rows and dividers alike; divider is the
            // next index into the headers pool.
            var slot = 0;
            var divider = 0;
            // first forces a divider above the first row, because current starts at 0 and 0 could
            // be a real rank.
            var first = true;
            var current = 0;

            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // The sorted order is written back into the game's own list at the same index, so
                // the list matches the rows' order on screen.
                available[i] = row.Pair;

                var element = elementProperty.GetValue(row.Pair, null) as GameObject;

                // A row with no object keeps its place in the list but takes no slot, and it
                // doesn't change current, so it starts no divider.
                if (element == null)
                {
                    continue;
                }

                // Example: with ranks 0, 0 and 2, a divider goes in slot 0, the rows go in slots 1
                // and 2, a divider in slot 3, the last row in slot 4, and slot ends at 5.
                if (showHeaders && (first || row.Rank != current))
                {
                    PlaceHeader(gui, divider++, element, Title(row.Rank), slot * space);
                    slot++;
                }

                first = false;
                current = row.Rank;

                if (element.transform is RectTransform rect)
                {
                    // The y value is negative because rows run downward from the top of the list
                    // root.
                    rect.anchoredPosition = new Vector2(0f, -slot * space);
                }

                slot++;
            }

            rows.Clear();
            // Dividers past the ones used in this build are hidden, not destroyed, so they can be
            // reused later.
            HideHeadersFrom(divider);

            // The list is never smaller than its base size, and grows to fit the rows and the dividers.
            var baseSize = BaseSizeField?.GetValue(gui) is float size ? size : 0f;
            // Example: 5 slots with a spacing of 32 ask for a height of 160, unless the base size
            // is larger.
            gui.m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(baseSize, slot * space));
        }

        // A biome's tier is also the order its recipes run in.
        internal static int RankOf(Recipe recipe, Dictionary<string, int> tiers)
        {
            // Tiers are keyed by the crafted item's prefab name; a null recipe or item counts as
            // unknown.
            var item = recipe != null && recipe.m_item != null ? recipe.m_item.name : null;

            if (item != null && tiers.TryGetValue(item, out var tier))
            {
                return tier;
            }

            // The setting is read on every call, so changing it takes effect at the next rebuild.
            return SortedCraftingPlugin.UnknownLast.Value ? UnknownLast : UnknownFirst;
        }

        internal static string BiomeName(int rank)
        {
            return rank == UnknownFirst || rank == UnknownLast ? UnknownTitle : BiomeTable.DisplayName(rank);
        }

        private static bool LookUpProperties(object pair)
        {
            // Once both properties are found they are kept; if either is missing, the lookup runs
            // again on the next call.
            if (recipeProperty != null && elementProperty != null)
            {
                return true;
            }

            var type = pair.GetType();

            recipeProperty = AccessTools.Property(type, "Recipe");
            elementProperty = AccessTools.Property(type, "InterfaceElement");

            return recipeProperty != null && elementProperty != null;
        }

        private static string Title(int rank)
        {
            return string.Format(HeaderFormat, BiomeName(rank));
        }

        // The divider is cloned from a row's name label, so it keeps the panel's font and size.
        private static void PlaceHeader(InventoryGui gui, int index, GameObject row, string title, float depth)
        {
            // The pool is padded with nulls so that any index can be addressed.
            while (headers.Count <= index)
            {
                headers.Add(null);
            }

            var header = headers[index];

            // Unity's == also counts a destroyed GameObject as null, so a destroyed divider is
            // cloned again.
            if (header == null)
            {
                var template = row.transform.Find(NameChild);

                // A row with no name child yields no divider, and the slot the caller set aside
                // for it stays empty.
                if (template == null)
                {
                    return;
                }

                // The divider is parented to the list root, so it scrolls together with the rows.
                header = UnityEngine.Object.Instantiate(template.gameObject, gui.m_recipeListRoot);
                header.name = HeaderObjectName;

                headers[index] = header;
            }

            // Matched to the row every time it's placed.
            if (header.transform is RectTransform mine && row.transform is RectTransform theirs)
            {
                mine.anchorMin = theirs.anchorMin;
                mine.anchorMax = theirs.anchorMax;
                mine.pivot = theirs.pivot;
                mine.sizeDelta = theirs.sizeDelta;
                // The scale is reset because the template's scale is relative to the row it was
                // cloned from.
                mine.localScale = Vector3.one;
                mine.anchoredPosition = new Vector2(0f, -depth);
            }

            var text = header.GetComponent<TMP_Text>();

            if (text != null)
            {
                text.text = title;
                text.color = HeaderColor;
                text.alignment = TextAlignmentOptions.Center;
                // Turning off raycasts stops the divider from catching clicks on the rows
                // underneath it.
                text.raycastTarget = false;
            }

            // The divider is reactivated here, since HideHeadersFrom may have hidden it in an
            // earlier build.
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
        /// Position is the entry's index before sorting and breaks ties within a rank.
        /// </summary>
        private struct Row
        {
            internal object Pair;
            internal int Rank;
            internal int Position;
        }
    }
}
