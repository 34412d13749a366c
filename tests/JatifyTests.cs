using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jatify.UI;
using Xunit;

[Collection("Game")]
public class JatifyTests
{
    // Through the example in a process of its own: once Jatify UI's panel has shown, it takes
    // every click, which the other tests make on the game's own list.
    [Fact]
    public void Jatify_PanelIsSplitByBiome_AndItsTitlesCloseAndOpen()
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = Directory.CreateTempSubdirectory().FullName
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "example.dll"));
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "world.txt"));
        start.ArgumentList.Add("--jatify");
        using var example = Process.Start(start);
        example.StandardInput.Write("open\nclick SWAMP\nclick SWAMP\n");
        example.StandardInput.Close();
        var panels = example.StandardOutput.ReadToEnd().Split("\n\n").Select(panel =>
            panel.Split('\n').Select(line => line.Trim()).SkipWhile(line => line != "Jatify UI:").Skip(1).ToArray()).ToArray();
        example.WaitForExit();

        Assert.Equal(new[] { "0 Crafting · MEADOWS", "22 Club" }, panels[0].Take(2));
        Assert.Equal(new[] { "284 Crafting · SWAMP", "306 SwordIron", "336 BombOoze", "366 Crafting · MOUNTAIN" },
            panels[0].Skip(10).Take(4));
        Assert.Equal(new[] { "284 Crafting · SWAMP (2)", "306 Crafting · MOUNTAIN", "328 CapeWolf" }, panels[1].Skip(10).Take(3));
        Assert.Equal(panels[0], panels[2]);
    }

    [Fact]
    public void Jatify_WhoseSectionHasChanged_IsLeftUnpatchedWithAWarning()
    {
        // A build of Jatify UI whose Section returns nothing.
        var module = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("ChangedJatify"), AssemblyBuilderAccess.Run)
            .DefineDynamicModule("ChangedJatify");
        var view = module.DefineType("Jatify.UI.RecipeView", TypeAttributes.Public);
        view.DefineMethod("Section", MethodAttributes.Public).GetILGenerator().Emit(OpCodes.Ret);
        var changed = view.CreateType().Assembly;
        // The plug-in looks the panel up by name, and TypeResolve is asked before the loaded
        // assemblies are searched, so this build is the one it finds.
        ResolveEventHandler resolve = (sender, args) => args.Name == "Jatify.UI.RecipeView" ? changed : null;

        var section = AccessTools.Field("SortedCrafting.JatifyHeaders:section");
        var harmony = new Harmony("tests.changed-jatify");
        Chainloader.Load(typeof(JatifyPlugin));
        AppDomain.CurrentDomain.TypeResolve += resolve;
        Game.Log.GetStringBuilder().Clear();
        try
        {
            AccessTools.Method("SortedCrafting.JatifyHeaders:Patch").Invoke(null, new object[] { harmony });
            Assert.Contains("[Warning:Sorted Crafting] Jatify UI's crafting panel has changed", Game.Log.ToString());
            Assert.Empty(harmony.GetPatchedMethods());
        }
        finally
        {
            AppDomain.CurrentDomain.TypeResolve -= resolve;
            Chainloader.PluginInfos.Remove("jatify.ui");
            section.SetValue(null, null);
        }
    }
}
