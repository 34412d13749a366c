using System.Collections;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace SortedCrafting
{
    // Biome dividers for Jatify UI's crafting panel.
    internal static class JatifyHeaders
    {
        internal const string Guid = "jatify.ui";

        private const string TitleFormat = "{0} · {1}";
        private const char WordBreak = ' ';

        private static MethodInfo section;
        private static FieldInfo recipeField;

        // Set while the groups are being drawn, so the calls made from here pass straight through.
        private static bool drawingGroup;

        // Jatify UI draws its own recipe sections, so each section is split into one per biome. Section returns
        // how far down it drew, so the groups are drawn one under the other.
        internal static void Patch(Harmony harmony)
        {
            // Nothing is patched unless Jatify UI is loaded.
            if (!Chainloader.PluginInfos.ContainsKey(Guid))
            {
                return;
            }

            var type = AccessTools.TypeByName("Jatify.UI.RecipeView");

            section = type != null ? AccessTools.Method(type, "Section") : null;

            // The prefix hands back the depth as a float, so a Section with any other return type
            // is left alone.
            if (section == null || section.ReturnType != typeof(float))
            {
                SortedCraftingPlugin.Log.LogWarning("Jatify UI's crafting panel has changed; its recipes won't get biome headers.");
                return;
            }

            harmony.Patch(section, prefix: new HarmonyMethod(typeof(JatifyHeaders), nameof(SectionPrefix)));
        }

        /// <summary>
        /// Returns false to skip the original call; the groups have already been drawn and __result
        /// is the depth below the last one.
        /// </summary>
        private static bool SectionPrefix(object __instance, string title, Color c, object list, int sel, object g, float y, ref float __result)
        {
            if (drawingGroup || !SortedCraftingPlugin.SortEnabled.Value || !SortedCraftingPlugin.ShowHeaders.Value)
            {
                return true;
            }

            if (!(list is IList all) || all.Count == 0)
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
                recipeField = AccessTools.Field(all[0].GetType(), "Recipe");
            }

            if (recipeField == null)
            {
                return true;
            }

            var sectionName = SectionName(title);
            var depth = y;

            IList current = null;
            var currentRank = 0;

            // Draws whatever has been gathered up and leaves the next group to fill its own list.
            void Flush()
            {
                if (current != null)
                {
                    depth = Draw(__instance, sectionName, currentRank, c, current, sel, g, depth);
                }

                current = null;
            }

            // Draw calls Section again, so this flag sends those calls straight through. It's
            // reset in finally, so one failed draw can't turn the dividers off for good.
            drawingGroup = true;

            try
            {
                foreach (var pair in all)
                {
                    var rank = RecipeLayout.RankOf(recipeField.GetValue(pair) as Recipe, tiers);

                    // Only neighbouring pairs are grouped, and the list isn't sorted here, so one
                    // biome appearing in two places gets two groups.
                    if (current != null && rank != currentRank)
                    {
                        Flush();
                    }

                    if (current == null)
                    {
                        // Each group is a new list of the same type as the one passed in, so
                        // Section will take it. The type needs a parameterless constructor.
                        current = (IList) System.Activator.CreateInstance(list.GetType());
                        currentRank = rank;
                    }

                    current.Add(pair);
                }

                Flush();
            }
            finally
            {
                drawingGroup = false;
            }

            __result = depth;

            return false;
        }

        private static float Draw(object view, string sectionName, int rank, Color colour, IList group, int sel, object theme, float y)
        {
            var title = string.Format(TitleFormat, sectionName, RecipeLayout.BiomeName(rank).ToUpperInvariant());

            return (float) section.Invoke(view, new object[] { title, colour, group, sel, theme, y });
        }

        // Only the section's first word goes in front of the biome's name.
        private static string SectionName(string title)
        {
            var space = title.IndexOf(WordBreak);

            // "Weapons and armor" becomes "Weapons". A title with no space, or one that starts
            // with a space, is used whole.
            return space > 0 ? title.Substring(0, space) : title;
        }
    }
}
