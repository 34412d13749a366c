using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jewelcrafting;
using Xunit;

[Collection("Game")]
public class SortingTests
{
    [Fact]
    public void Loading_ReadsTheConfigFileAndPatchesTheGame()
    {
        var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipeList)));
        Assert.Contains(patches.Postfixes, patch => patch.owner == "com.drabevex.sortedcrafting");

        // LogBiomes is off unless the config file turns it on; the table is logged at the first
        // opening only.
        Game.Log.GetStringBuilder().Clear();
        Game.MakeWorld(File.ReadAllText("world.txt"));
        Game.Run("open");
        Assert.Contains("SwordIron: Swamp (crafted from Iron)\n", Game.Log.ToString());
        Assert.Contains("CoinPouch: unknown\n", Game.Log.ToString());
        Game.Log.GetStringBuilder().Clear();
        Game.Run("open");
        Assert.DoesNotContain("Recipe biomes", Game.Log.ToString());
    }

    [Fact]
    public void Open_GroupsRecipesByBiomeUnderTitles()
    {
        Game.MakeWorld(File.ReadAllText("world.txt"));
        Assert.Equal(new[]
        {
            "0 — Meadows —", "32 Club", "64 AxeFlint", "96 ArmorLeatherChest", "128 PickaxeAntler",
            "160 — Black Forest —", "192 KnifeCopper", "224 Bronze", "256 AxeBronze", "288 JC_Ring_Purple",
            "320 — Swamp —", "352 SwordIron", "384 BombOoze",
            "416 — Mountain —", "448 CapeWolf", "480 JC_Necklace_Red",
            "512 — Other —", "544 CoinPouch",
            "height 576"
        }, Game.Run("open"));

        // A short list keeps the game's base size.
        Game.MakeWorld("item Wood Club\ntree Beech Wood\nvegetation Meadows Beech\nrecipe Club Wood:6");
        Assert.Equal(new[] { "0 — Meadows —", "32 Club", "height 320" }, Game.Run("open"));
    }

    [Fact]
    public void Click_ClosesAndOpensAGroup()
    {
        Game.MakeWorld(File.ReadAllText("world.txt"));
        var opened = Game.Run("open");

        Assert.Equal(new[] { "320 — Swamp (2) —", "352 — Mountain —", "384 CapeWolf", "416 JC_Necklace_Red" },
            Game.Run("click Swamp").Skip(10).Take(4));
        Assert.Equal(opened, Game.Run("click Swamp"));
    }

    [Fact]
    public void Jewelcrafting_ItsItemsGoLastWhileInstalled()
    {
        Chainloader.Load(typeof(JewelcraftingPlugin));
        try
        {
            Game.MakeWorld(File.ReadAllText("world.txt"));
            Assert.Equal(new[] { "448 — Other —", "480 CoinPouch", "512 — Jewelcrafting —", "544 JC_Ring_Purple", "576 JC_Necklace_Red" },
                Game.Run("open").Skip(14).Take(5));

            // Re-sorted at once.
            Assert.Equal("Mountain", Game.Groups(Game.Run("set General JewelcraftingLast false"))["JC_Necklace_Red"]);
        }
        finally
        {
            Game.Run("set General JewelcraftingLast true");
            Chainloader.PluginInfos.Remove("org.bepinex.plugins.jewelcrafting");
        }

        // Without the mod, nothing changes.
        Game.MakeWorld(File.ReadAllText("world.txt"));
        Assert.Equal("Mountain", Game.Groups(Game.Run("open"))["JC_Necklace_Red"]);
    }

    [Fact]
    public void BiomeTable_PlacesItemsByTheirSources()
    {
        // Dummy comes from nowhere, so a recipe made from it shows its item's own biome.
        Game.MakeWorld(@"
            item Dummy Berries Seeds Log Ore Hide Feather Shell Trophy
            pickable BerryBush Berries Seeds
            pickable ShellPile Shell
            tree Pine Log
            rock OreRock Ore
            creature Boar Hide
            creature Bird Feather
            creature Crab Shell
            creature Bonemass Trophy
            vegetation Mountain BerryBush
            vegetation Plains Pine
            vegetation BlackForest Pine
            vegetation Mistlands OreRock
            vegetation Mountain ShellPile
            spawn Mountain|Swamp Boar
            spawn Meadows|BlackForest|Swamp Bird
            spawn Meadows|BlackForest|Swamp Crab
            recipe Berries Dummy:1
            recipe Seeds Dummy:1
            recipe Log Dummy:1
            recipe Ore Dummy:1
            recipe Hide Dummy:1
            recipe Feather Dummy:1
            recipe Shell Dummy:1
            recipe Trophy Dummy:1");
        var groups = Game.Groups(Game.Run("open"));

        Assert.Equal("Mountain", groups["Berries"]);
        Assert.Equal("Mountain", groups["Seeds"]);
        // Of two places a tree grows, the earlier biome.
        Assert.Equal("Black Forest", groups["Log"]);
        Assert.Equal("Mistlands", groups["Ore"]);
        // Two biomes are narrow and rank by the earlier; three are broad and rank by the latest.
        Assert.Equal("Swamp", groups["Hide"]);
        Assert.Equal("Swamp", groups["Feather"]);
        // A narrow source wins over an earlier broad one.
        Assert.Equal("Mountain", groups["Shell"]);
        // Bonemass is placed by the boss table.
        Assert.Equal("Swamp", groups["Trophy"]);
    }

    [Fact]
    public void BiomeTable_DerivesConvertedAndCraftedItems()
    {
        Game.MakeWorld(@"
            item Dummy Ore Gem Herb Stone Meat Crystal Bar Tool Upgrade Better Jerky Potion Fancy
            item IronScrap Iron IronNails DragonEgg
            rock OreRock Ore Gem
            pickable Bush Herb Stone Meat Crystal
            vegetation Mountain OreRock
            vegetation Meadows Bush
            smelter Ore Bar
            smelter IronScrap Iron
            cooking Meat Jerky
            recipe Better Upgrade:1
            recipe Upgrade Tool:1
            recipe Tool Bar:2 Herb:1
            recipe Jerky Ore:1
            recipe Potion Herb:1 Ore:0
            recipe Fancy Herb:1 Dummy:1
            recipe Stone Ore:1
            recipe Gem Herb:1
            recipe IronNails Iron:1
            recipe Crystal Dummy:1
            recipe DragonEgg Herb:1");
        var groups = Game.Groups(Game.Run("open"));

        // The latest ingredient counts, down a chain that takes several passes.
        Assert.Equal("Mountain", groups["Tool"]);
        Assert.Equal("Mountain", groups["Better"]);
        // Of a conversion and a recipe, the earlier; no ingredient that isn't needed or known.
        Assert.Equal("Meadows", groups["Jerky"]);
        Assert.Equal("Meadows", groups["Potion"]);
        Assert.Equal("Meadows", groups["Fancy"]);
        // A rank known before derivation caps it, and an earlier one replaces it.
        Assert.Equal("Meadows", groups["Stone"]);
        Assert.Equal("Meadows", groups["Gem"]);
        // BiomeOverrides place what nothing else does, win over sources and aren't derived over.
        Assert.Equal("Swamp", groups["IronNails"]);
        Assert.Equal("Mountain", groups["Crystal"]);
        Assert.Equal("Mountain", groups["DragonEgg"]);
    }

    [Fact]
    public void Settings_TakeEffect()
    {
        Game.MakeWorld(File.ReadAllText("world.txt"));
        try
        {
            // Applies from the next opening.
            Game.Run("open");
            Assert.Equal("Swamp", Game.Groups(Game.Run("set General BiomeOverrides IronScrap=Mountain"))["SwordIron"]);
            Assert.Equal("Mountain", Game.Groups(Game.Run("open"))["SwordIron"]);

            Game.Run("set General Enabled false");
            Assert.Equal(new[] { "0 Club", "32 KnifeCopper", "64 SwordIron", "96 AxeFlint" }, Game.Run("open").Take(4));
            Game.Run("set General Enabled true");

            Game.Run("set General UnknownLast false");
            Assert.Equal(new[] { "0 — Other —", "32 CoinPouch", "64 — Meadows —" }, Game.Run("open").Take(3));
            Game.Run("set General UnknownLast true");

            Game.Run("set General ShowHeaders false");
            Assert.Equal(new[] { "0 Club", "32 AxeFlint", "64 ArmorLeatherChest", "96 PickaxeAntler", "128 KnifeCopper" },
                Game.Run("open").Take(5));
            Game.Run("set General ShowHeaders true");
        }
        finally
        {
            Game.Run("set General Enabled true");
            Game.Run("set General UnknownLast true");
            Game.Run("set General ShowHeaders true");
            Game.Run("set General BiomeOverrides " + Game.Overrides);
        }
    }

    [Fact]
    public void Open_WhenSortingFails_LogsItAndShowsTheGamesList()
    {
        Game.MakeWorld(File.ReadAllText("world.txt"));
        // A broken world: the biome table can't be built from it.
        ZoneSystem.instance.m_vegetation = null;
        Game.Log.GetStringBuilder().Clear();

        Assert.Equal(new[] { "0 Club", "32 KnifeCopper", "64 SwordIron" }, Game.Run("open").Take(3));
        Assert.Contains("[Warning:Sorted Crafting] Sorting recipes failed: System.NullReferenceException", Game.Log.ToString());
    }
}
