// The start: does the host's part and no more. It loads the plug-ins as BepInEx does, makes the
// world from a world file, and plays the game's part for the commands it reads, one a line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jatify.UI;
using Jewelcrafting;
using SortedCrafting;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class Program
{
    // Jatify UI's crafting panel, when it is installed.
    private static RecipeView jatifyPanel;

    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: example WORLD [--jatify] [--jewelcrafting]");
            return 2;
        }

        Load(args.Contains("--jatify"), args.Contains("--jewelcrafting"));
        using (var file = File.OpenText(args[0]))
        {
            MakeWorld(file);
        }

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // A blank line after each command's print.
            Console.WriteLine(Run(line));
        }

        return 0;
    }

    // The game keeps one InventoryGui; BepInEx then loads the plug-ins, the other mods first.
    public static void Load(bool jatify, bool jewelcrafting)
    {
        new GameObject("InventoryGui").AddComponent<InventoryGui>();
        if (jatify)
        {
            jatifyPanel = ((JatifyPlugin)Chainloader.Load(typeof(JatifyPlugin))).View;
        }

        if (jewelcrafting)
        {
            Chainloader.Load(typeof(JewelcraftingPlugin));
        }

        Chainloader.Load(typeof(SortedCraftingPlugin));
    }

    // With Jewelcrafting installed, the world's Jewelcrafting items are registered with it.
    public static void MakeWorld(TextReader file)
    {
        var world = World.Read(file);
        if (Chainloader.PluginInfos.Values.Any(info => info.Instance is JewelcraftingPlugin))
        {
            foreach (var name in world.Jewelcrafting)
            {
                new ItemManager.Item(ZNetScene.instance.GetPrefab(name));
            }
        }
    }

    // Runs one command and returns what it prints.
    public static string Run(string command)
    {
        var words = command.Split((char[])null, 4, StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            case null:
                return "";
            case "open":
                InventoryGui.instance.UpdateRecipeList(ObjectDB.instance.m_recipes);
                break;
            case "click" when words.Length > 1:
                var text = command.Trim().Substring("click".Length).Trim();
                if (!Click(text))
                {
                    return "no title shows " + text + "\n";
                }

                break;
            case "set" when words.Length == 4:
                // What an in-game configuration manager does.
                Chainloader.PluginInfos[SortedCraftingPlugin.Guid].Instance.Config[words[1], words[2]]
                    .SetSerializedValue(words[3]);
                break;
            default:
                return "unknown command: " + command + "\n";
        }

        // Jatify UI's frame, with the recipes the game lists, in their order.
        var listed = Traverse.Create(InventoryGui.instance).Field<List<InventoryGui.RecipeDataPair>>("m_availableRecipes").Value;
        jatifyPanel?.Frame(listed.Select(pair => pair.Recipe).ToList());
        return Panel();
    }

    private static string Panel()
    {
        var text = new StringBuilder();
        var root = InventoryGui.instance.m_recipeListRoot;
        Lines(root, text);
        text.AppendLine("height " + root.sizeDelta.y);
        if (jatifyPanel != null)
        {
            text.AppendLine("Jatify UI:");
            Lines(jatifyPanel._content, text);
        }

        return text.ToString();
    }

    // Clicks the shown title whose text holds text, as Unity's event system would.
    private static bool Click(string text)
    {
        var roots = new[] { InventoryGui.instance.m_recipeListRoot, jatifyPanel?._content };
        var title = roots.Where(root => root != null && root.gameObject.activeInHierarchy).SelectMany(Shown)
            .FirstOrDefault(line => line.GetComponent<Button>() != null && Label(line).text.Contains(text));
        title?.GetComponent<Button>().onClick.Invoke();
        return title != null;
    }

    // The shown lines under root, top to bottom.
    private static IEnumerable<Transform> Shown(Transform root)
    {
        return Enumerable.Range(0, root.childCount).Select(root.GetChild)
            .Where(line => line.gameObject.activeSelf)
            .OrderBy(Depth);
    }

    // Each shown line under root with its depth and text.
    private static void Lines(Transform root, StringBuilder text)
    {
        foreach (var line in Shown(root))
        {
            text.AppendLine($"{Depth(line),6} {Label(line).text}");
        }
    }

    // Lines go down from their parent's top; 0 - y keeps the top one at 0 rather than -0.
    private static float Depth(Transform line)
    {
        return 0f - ((RectTransform)line).anchoredPosition.y;
    }

    // A title holds its own text; a recipe row holds it in its name label.
    private static TMP_Text Label(Transform line)
    {
        return line.GetComponent<TMP_Text>() ?? line.Find("name").GetComponent<TMP_Text>();
    }
}
