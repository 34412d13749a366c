// Stand-in for Jatify UI, another mod: its plug-in and its crafting panel, which draws the recipes
// in sections, a line each. Sorted Crafting patches the panel by name.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;

namespace Jatify.UI
{
    [BepInPlugin("jatify.ui", "Jatify UI", "1.0.0")]
    public class JatifyPlugin : BaseUnityPlugin
    {
        public RecipeView View { get; private set; }

        private void Awake()
        {
            View = new GameObject("JatifyRecipeView").AddComponent<RecipeView>();
        }
    }

    public class RecipeView : MonoBehaviour
    {
        public class Entry
        {
            public Recipe Recipe;
        }

        private const float TitleHeight = 22f;
        private const float RowHeight = 30f;

        // The panel's lines go under it; active while the panel shows.
        public Transform _content;
        // Which recipes were drawn last; a change makes the next frame draw them again.
        private string _key;

        private void Awake()
        {
            _content = new GameObject("Content", typeof(RectTransform)).transform;
            _content.SetParent(transform);
        }

        // One frame: the panel shows with the crafting panel, and draws the recipes it is handed
        // when they aren't the ones it drew last.
        public void Frame(List<Recipe> recipes)
        {
            var showing = InventoryGui.IsVisible();
            _content.gameObject.SetActive(showing);
            var key = string.Join(",", recipes.Select(recipe => recipe.name));
            if (!showing || key == _key)
            {
                return;
            }

            _key = key;
            while (_content.childCount > 0)
            {
                Destroy(_content.GetChild(0).gameObject);
            }

            var entries = recipes.Select(recipe => new Entry { Recipe = recipe }).ToList();
            Section("Crafting available", new Color(1f, 1f, 1f, 1f), entries, -1, null, 0f);
        }

        // A title, then a line per entry, from depth y down; returns the depth under the last.
        public float Section(string title, Color c, List<Entry> list, int sel, object g, float y)
        {
            Line(title, y).color = c;
            y += TitleHeight;
            foreach (var entry in list)
            {
                Line(entry.Recipe.m_item.name, y);
                y += RowHeight;
            }

            return y;
        }

        private TMP_Text Line(string text, float y)
        {
            var line = new GameObject("Line", typeof(RectTransform), typeof(TMP_Text));
            line.transform.SetParent(_content);
            ((RectTransform)line.transform).anchoredPosition = new Vector2(0f, -y);
            var label = line.GetComponent<TMP_Text>();
            label.text = text;
            return label;
        }
    }
}
