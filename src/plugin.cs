/*
 * Sets up the plugin: it binds the settings that RecipeLayout and JatifyHeaders read, then applies
 * the Harmony patches. PatchAll applies the attribute patch on InventoryGui.UpdateRecipeList,
 * while the Jatify UI patch is applied separately and only when that plugin is loaded. The soft
 * dependency makes this plugin load after Jatify UI when it is installed, so the check in
 * JatifyHeaders.Patch can find it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SortedCrafting
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(JatifyHeaders.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public class SortedCraftingPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// This is also used as the Harmony instance id.
        /// </summary>
        public const string Guid = "com.drabevex.sortedcrafting";
        public const string Name = "Sorted Crafting";
        public const string Version = "1.0.0";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> SortEnabled;
        internal static ConfigEntry<bool> UnknownLast;
        internal static ConfigEntry<bool> ShowHeaders;
        internal static ConfigEntry<string> BiomeOverrides;
        internal static ConfigEntry<bool> LogBiomes;

        private void Awake()
        {
            Log = base.Logger;

            // These entries are read on every list rebuild, so a change shows the next time the
            // recipe list updates.
            SortEnabled = Config.Bind("General", "Enabled", true,
                "Sort the recipes at every crafting station by the biome they come from, Meadows first and the Deep North last.");
            UnknownLast = Config.Bind("General", "UnknownLast", true,
                "Recipes whose biome can't be worked out go at the end of the list. Off puts them at the start.");
            ShowHeaders = Config.Bind("General", "ShowHeaders", true,
                "Show a title with the biome's name above each biome's recipes.");
            // A single comma separated string; parsing it is left to BiomeTable.
            BiomeOverrides = Config.Bind("General", "BiomeOverrides",
                "IronScrap=Swamp,SurtlingCore=BlackForest,AncientSeed=BlackForest,WitheredBone=Swamp,Crystal=Mountain," +
                "DragonEgg=Mountain,BlackMetalScrap=Plains,BugMeat=Mistlands,Carapace=Mistlands,BlackCore=Mistlands," +
                "Softtissue=Mistlands,Sap=Mistlands,RoyalJelly=Mistlands,DvergrNeedle=Mistlands,FlametalOreNew=AshLands",
                "Comma separated ItemPrefab=Biome pairs for items whose biome can't be worked out, mostly loot from dungeons. " +
                "Anything crafted from them follows. Biomes: " +
                "Meadows, BlackForest, Swamp, Ocean, Mountain, Plains, Mistlands, AshLands, DeepNorth.");
            LogBiomes = Config.Bind("Debug", "LogBiomes", false,
                "Write every item's biome to the log the first time a crafting station is opened.");

            // Clears BiomeTable whenever the overrides change, so nothing built from the old
            // string is kept.
            BiomeOverrides.SettingChanged += (sender, args) => BiomeTable.Clear();

            var harmony = new Harmony(Guid);
            // PatchAll finds UpdateRecipeListPatch through its attributes in this assembly.
            harmony.PatchAll();
            // This is done separately because its target method is looked up by name at run time
            // and may not exist.
            JatifyHeaders.Patch(harmony);
        }
    }

    // Runs after the game has built the list, so anything this mod didn't make can be put in order too.
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
    internal static class UpdateRecipeListPatch
    {
        /// <summary>
        /// Priority.Last runs this postfix after other postfixes, so rows that they add are sorted
        /// too.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(InventoryGui __instance)
        {
            // Any exception is logged rather than passed on, so a failed sort doesn't break the
            // game's own update.
            try
            {
                RecipeLayout.Apply(__instance);
            }
            catch (System.Exception e)
            {
                SortedCraftingPlugin.Log.LogWarning("Sorting recipes failed: " + e);
            }
        }
    }
}
