// Stand-in for the game's world data: reads a world file (one entry a line, `#` starts a comment;
// the README lists the entries) into the game's objects, so the example and the tests make a
// world the same way.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class World
{
    private readonly ObjectDB db;
    private readonly ZNetScene scene;
    private readonly ZoneSystem zones;
    private readonly SpawnSystemList spawners;
    private int lineNumber;

    private World()
    {
        var main = new GameObject("_GameMain");
        db = main.AddComponent<ObjectDB>();
        scene = main.AddComponent<ZNetScene>();
        zones = main.AddComponent<ZoneSystem>();
        var zoneControl = Prefab("_ZoneCtrl", typeof(SpawnSystem), typeof(SpawnSystemList));
        spawners = zoneControl.GetComponent<SpawnSystemList>();
        zoneControl.GetComponent<SpawnSystem>().m_spawnLists.Add(spawners);
    }

    // The items that Jewelcrafting registers, when it is installed.
    public List<string> Jewelcrafting { get; } = new List<string>();

    public static World Read(TextReader reader)
    {
        var world = new World();
        string line;
        while ((line = reader.ReadLine()) != null)
        {
            world.lineNumber++;
            var words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 0)
            {
                world.Add(words[0], words.Skip(1).ToArray());
            }
        }

        return world;
    }

    private void Add(string kind, string[] args)
    {
        switch (kind)
        {
            case "item":
                foreach (var name in args)
                {
                    Prefab(name, typeof(ItemDrop));
                }

                break;
            case "pickable":
                var pickable = Prefab(args[0], typeof(Pickable)).GetComponent<Pickable>();
                pickable.m_itemPrefab = Find(args[1]);
                pickable.m_extraDrops = Drops(args.Skip(2));
                break;
            case "tree":
                Prefab(args[0], typeof(TreeBase)).GetComponent<TreeBase>().m_dropWhenDestroyed = Drops(args.Skip(1));
                break;
            case "rock":
                Prefab(args[0], typeof(MineRock5)).GetComponent<MineRock5>().m_dropItems = Drops(args.Skip(1));
                break;
            case "creature":
                Prefab(args[0], typeof(CharacterDrop)).GetComponent<CharacterDrop>().m_drops =
                    args.Skip(1).Select(name => new CharacterDrop.Drop { m_prefab = Find(name) }).ToList();
                break;
            case "vegetation":
                zones.m_vegetation.Add(new ZoneSystem.ZoneVegetation { m_biome = Biome(args[0]), m_prefab = Find(args[1]) });
                break;
            case "spawn":
                spawners.m_spawners.Add(new SpawnSystem.SpawnData { m_biome = Biome(args[0]), m_prefab = Find(args[1]) });
                break;
            case "smelter":
                // Each line makes its own station prefab holding a single conversion, whereas a
                // station in the game lists all its conversions on one prefab.
                Prefab("smelter " + args[0], typeof(Smelter)).GetComponent<Smelter>().m_conversion.Add(Conversion(args));
                break;
            case "cooking":
                Prefab("cooking " + args[0], typeof(CookingStation)).GetComponent<CookingStation>().m_conversion.Add(Conversion(args));
                break;
            case "fermenter":
                Prefab("fermenter " + args[0], typeof(Fermenter)).GetComponent<Fermenter>().m_conversion.Add(Conversion(args));
                break;
            case "recipe":
                db.m_recipes.Add(new Recipe
                {
                    name = "Recipe_" + args[0],
                    m_item = Item(args[0]),
                    m_resources = args.Skip(1).Select(Requirement).ToArray()
                });
                break;
            case "jewelcrafting":
                Jewelcrafting.AddRange(args.Select(name => Item(name).name));
                break;
            default:
                throw Error("unknown entry " + kind);
        }
    }

    private GameObject Prefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name, components);
        scene.m_prefabs.Add(prefab);
        return prefab;
    }

    private GameObject Find(string name)
    {
        return scene.GetPrefab(name) ?? throw Error("no prefab named " + name);
    }

    private ItemDrop Item(string name)
    {
        return Find(name).GetComponent<ItemDrop>() ?? throw Error(name + " is not an item");
    }

    private DropTable Drops(IEnumerable<string> names)
    {
        return new DropTable { m_drops = names.Select(name => new DropTable.DropData { m_item = Find(name) }).ToList() };
    }

    // A station turning args[0] into args[1].
    private Smelter.ItemConversion Conversion(string[] args)
    {
        return new Smelter.ItemConversion { m_from = Item(args[0]), m_to = Item(args[1]) };
    }

    private Piece.Requirement Requirement(string text)
    {
        var split = text.Split(':');
        return new Piece.Requirement { m_resItem = Item(split[0]), m_amount = int.Parse(split[1]) };
    }

    private static Heightmap.Biome Biome(string text)
    {
        return text.Split('|').Aggregate(Heightmap.Biome.None,
            (mask, name) => mask | (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), name));
    }

    private FormatException Error(string message)
    {
        return new FormatException("world file, line " + lineNumber + ": " + message);
    }
}
