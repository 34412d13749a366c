// Stand-in for Jewelcrafting, another mod: its plug-in and, in the same assembly, the list of the
// items it registers, which Sorted Crafting reads by name.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace Jewelcrafting
{
    [BepInPlugin("org.bepinex.plugins.jewelcrafting", "Jewelcrafting", "1.0.0")]
    public class JewelcraftingPlugin : BaseUnityPlugin
    {
    }
}

namespace ItemManager
{
    public class Item
    {
        private static readonly List<Item> registeredItems = new List<Item>();

        public GameObject Prefab;

        public Item(GameObject prefab)
        {
            Prefab = prefab;
            registeredItems.Add(this);
        }
    }
}
