// Stand-in for the game (Valheim): the types and members Sorted Crafting reads, under the game's
// names, and InventoryGui's part of opening a crafting station. World.cs fills them from a file.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }
}

public class ItemDrop : MonoBehaviour
{
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public bool m_enabled = true;
    public Piece.Requirement[] m_resources;
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;

        // Upgrades aren't modelled, so every quality takes the amount of the first.
        public int GetAmount(int qualityLevel)
        {
            return m_amount;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public List<Recipe> m_recipes = new List<Recipe>();

    public static ObjectDB instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }
}

public class ZNetScene : MonoBehaviour
{
    public List<GameObject> m_prefabs = new List<GameObject>();

    public static ZNetScene instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name)
    {
        return m_prefabs.Find(prefab => prefab.name == name);
    }
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneVegetation
    {
        public GameObject m_prefab;
        public bool m_enable = true;
        public Heightmap.Biome m_biome;
    }

    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();

    public static ZoneSystem instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public Heightmap.Biome m_biome;
    }

    public List<SpawnSystemList> m_spawnLists = new List<SpawnSystemList>();
}

public class SpawnSystemList : MonoBehaviour
{
    public List<SpawnSystem.SpawnData> m_spawners = new List<SpawnSystem.SpawnData>();
}

public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
    }

    public List<DropData> m_drops = new List<DropData>();
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public DropTable m_extraDrops = new DropTable();
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class TreeBase : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_logPrefab;
}

public class TreeLog : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public GameObject m_subLogPrefab;
}

public class Destructible : MonoBehaviour
{
    public GameObject m_spawnWhenDestroyed;
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
    }

    public List<Drop> m_drops = new List<Drop>();
}

public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class CookingStation : MonoBehaviour
{
    public List<Smelter.ItemConversion> m_conversion = new List<Smelter.ItemConversion>();
}

public class Fermenter : MonoBehaviour
{
    public List<Smelter.ItemConversion> m_conversion = new List<Smelter.ItemConversion>();
}

public class InventoryGui : MonoBehaviour
{
    public class RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, GameObject element)
        {
            Recipe = recipe;
            InterfaceElement = element;
        }

        public Recipe Recipe { get; }

        public GameObject InterfaceElement { get; }
    }

    public RectTransform m_recipeListRoot;
    public float m_recipeListSpace = 32f;
    private float m_recipeListBaseSize = 320f;
    private readonly List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    // The rows made last time; the list root also holds what mods put there.
    private readonly List<GameObject> m_recipeList = new List<GameObject>();
    private bool visible;

    public static InventoryGui instance { get; private set; }

    private void Awake()
    {
        instance = this;
        m_recipeListRoot = (RectTransform)new GameObject("RecipeList", typeof(RectTransform)).transform;
        m_recipeListRoot.SetParent(transform);
    }

    // True once a crafting station's panel is open.
    public static bool IsVisible()
    {
        // This stays true after the first UpdateRecipeList, since nothing here hides the panel, as
        // the game does when the panel is closed.
        return instance != null && instance.visible;
    }

    public void UpdateRecipeList(List<Recipe> recipes)
    {
        visible = true;
        foreach (var old in m_recipeList)
        {
            Destroy(old);
        }

        m_recipeList.Clear();
        m_availableRecipes.Clear();
        foreach (var recipe in recipes)
        {
            // Rows are built directly rather than instantiated from the game's recipe element
            // prefab, so each holds only a name label.
            var row = new GameObject("RecipeElement", typeof(RectTransform));
            row.transform.SetParent(m_recipeListRoot);
            ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, -m_recipeList.Count * m_recipeListSpace);
            var label = new GameObject("name", typeof(RectTransform), typeof(TMP_Text));
            label.transform.SetParent(row.transform);
            // The label shows the prefab name, whereas the game shows the item's localized display
            // name.
            label.GetComponent<TMP_Text>().text = recipe.m_item.name;
            m_recipeList.Add(row);
            m_availableRecipes.Add(new RecipeDataPair(recipe, row));
        }

        m_recipeListRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
            Mathf.Max(m_recipeListBaseSize, m_recipeList.Count * m_recipeListSpace));
    }
}
