// Stand-in for Valheim's Game, ObjectDB, Recipe, CraftingStation, CookingStation, Smelter and Localization (the game
// is not available here): the world level, the item and recipe lists, what stations turn items into, and $token
// translation from words the host adds, in the language it selects.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class CookingStation : MonoBehaviour
{
    [System.Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new();
}

public class Smelter : MonoBehaviour
{
    [System.Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new();
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();
    public List<Recipe> m_recipes = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(i => i && i.name.GetStableHashCode() == hash);
}

public class Localization
{
    static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();
    readonly Dictionary<string, string> m_translations = new();
    string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    /// <summary>Adds the text for a token (given without its $).</summary>
    public void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>Replaces each $token with its text; unknown tokens stay as they are.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => m_translations.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}
