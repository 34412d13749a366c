using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

// Harmony's patches and the plug-in's static state last for the whole process, so every test
// shares one loading of the plug-in and one InventoryGui, and none runs in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("Game")]
public class GameCollection : ICollectionFixture<Game>
{
}

public class Game
{
    // Written to the config file before loading; a test that changes it sets it back.
    public const string Overrides = "IronScrap=Swamp,Crystal=Mountain,DragonEgg=Mountain";

    public static readonly StringWriter Log = new StringWriter();

    public Game()
    {
        Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
        File.WriteAllText(Path.Combine("BepInEx", "config", "com.drabevex.sortedcrafting.cfg"),
            "[General]\n# the tests' own overrides\nBiomeOverrides = " + Overrides + "\n\n[Debug]\nLogBiomes = true\n");
        Console.SetOut(Log);
        Program.Load(jatify: false, jewelcrafting: false);
    }

    public static void MakeWorld(string text)
    {
        Program.MakeWorld(new StringReader(text));
    }

    // The lines the example prints for a command, each "depth text", and "height N" last.
    public static string[] Run(string command)
    {
        return Program.Run(command).Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Trim()).ToArray();
    }

    // Each shown recipe's group, by the title above it.
    public static Dictionary<string, string> Groups(string[] lines)
    {
        var groups = new Dictionary<string, string>();
        var title = "";
        foreach (var text in lines.Where(line => !line.StartsWith("height")).Select(line => line.Substring(line.IndexOf(' ') + 1)))
        {
            if (text.StartsWith("—"))
            {
                title = text.Trim('—', ' ');
            }
            else
            {
                groups[text] = title;
            }
        }

        return groups;
    }
}
