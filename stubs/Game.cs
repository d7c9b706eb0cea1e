/*
 * Stand-in for the game's own classes (a host program, not rebuilt): plain classes with the members
 * the plugin reads. Each method the plugin patches does the game's plain part only, counting the
 * bag alone, so what the plugin adds can be seen. Patched methods are kept from inlining, so a
 * Harmony patch is reached from every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public class ItemDrop
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_quality = 1;
        public int m_stack = 1;

        public class SharedData
        {
            public string m_name = "";
            public int m_maxQuality = 1;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public void AddItem(string name, int stack)
    {
        ItemDrop.ItemData item = new ItemDrop.ItemData { m_stack = stack };
        item.m_shared.m_name = name;
        m_inventory.Add(item);
    }

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int CountItems(string name, int quality, bool matchWorldLevel)
    {
        return Count(name);
    }

    /// <summary>
    /// The stack total of an item, for the game's own checks and for the host.
    /// </summary>
    public int Count(string name)
    {
        int total = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) total += item.m_stack;
        return total;
    }

    /// <summary>
    /// Takes up to amount of the item from its stacks in order.
    /// </summary>
    public void RemoveItem(string name, int amount, int itemQuality, bool worldLevelBased)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name) continue;
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_shared.m_name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
        }
    }

    /// <summary>
    /// Tells the game's listeners that the inventory changed; this scene has none.
    /// </summary>
    private void Changed()
    {
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
    }

    public void Write(int value)
    {
        m_writer.Write(value);
    }

    public void Write(string value)
    {
        m_writer.Write(value);
    }

    public string GetBase64()
    {
        m_writer.Flush();
        return Convert.ToBase64String(m_stream.ToArray());
    }
}

public class ZDO
{
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

    public void Set(string name, string value)
    {
        m_strings[name] = value;
    }

    public string GetString(string name)
    {
        return m_strings.TryGetValue(name, out string value) ? value : null;
    }
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();
    /// <summary>
    /// Whether this client owns the object's ZDO.
    /// </summary>
    public bool m_owner = true;

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return m_owner;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }
}

public class Piece : MonoBehaviour
{
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;

        /// <summary>
        /// The amount for a new item at level 1, or for one upgrade to a higher level.
        /// </summary>
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;

    public int GetRequiredStationLevel(int quality)
    {
        return m_minStationLevel + quality - 1;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public int m_level = 1;
    public float m_buildRange = 20f;

    public int GetLevel(bool checkExtensions)
    {
        return m_level;
    }

    public static bool HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in FindObjectsOfType<CraftingStation>())
            if (station.m_name == name && Vector3.Distance(station.transform.position, point) <= station.m_buildRange) return true;
        return false;
    }
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory();
    public bool m_inUse;

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsInUse()
    {
        return m_inUse;
    }
}

public class EffectArea : MonoBehaviour
{
    public enum Type
    {
        PlayerBase
    }

    public Type m_type = Type.PlayerBase;
    public float m_radius;

    /// <summary>
    /// The first area of that type whose radius, widened by radius, reaches the point; else null.
    /// </summary>
    public static EffectArea IsPointInsideArea(Vector3 point, Type type, float radius)
    {
        foreach (EffectArea area in FindObjectsOfType<EffectArea>())
            if (area.m_type == type && Vector3.Distance(area.transform.position, point) <= area.m_radius + radius) return area;
        return null;
    }
}

public class Ship : MonoBehaviour
{
}

public class Vagon : MonoBehaviour
{
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    private readonly Inventory m_inventory = new Inventory();
    public bool m_dead;
    public bool m_inShelter;
    public CraftingStation m_currentStation;
    public readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    public readonly HashSet<string> m_knownStations = new HashSet<string>();
    /// <summary>
    /// How often the known recipe list was rebuilt.
    /// </summary>
    public int m_knownRecipesUpdates;

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public bool IsDead()
    {
        return m_dead;
    }

    public bool InShelter()
    {
        return m_inShelter;
    }

    public CraftingStation GetCurrentCraftingStation()
    {
        return m_currentStation;
    }

    public void AddKnownItem(ItemDrop.ItemData item)
    {
        m_knownMaterial.Add(item.m_shared.m_name);
    }

    private void AddKnownStation(CraftingStation station)
    {
        m_knownStations.Add(station.m_name);
    }

    private void UpdateKnownRecipesList()
    {
        m_knownRecipesUpdates++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel)
    {
        return BagCovers(recipe.m_resources, qualityLevel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece.Requirement[] requirements, bool discover, int qualityLevel)
    {
        return BagCovers(requirements, qualityLevel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece)
    {
        if (piece.m_craftingStation != null && !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position)) return false;
        return BagCovers(piece.m_resources, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality)
    {
        foreach (Piece.Requirement req in requirements)
            m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(itemQuality > 0 ? itemQuality : qualityLevel), -1, true);
    }

    /// <summary>
    /// The game's own check: the bag alone holds every amount at that level.
    /// </summary>
    internal bool BagCovers(Piece.Requirement[] requirements, int qualityLevel)
    {
        foreach (Piece.Requirement req in requirements)
            if (m_inventory.Count(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(qualityLevel)) return false;
        return true;
    }
}

public class InventoryGui : MonoBehaviour
{
    /// <summary>
    /// Whether the inventory window is open.
    /// </summary>
    public static bool m_visible;

    public Button m_craftButton;
#pragma warning disable 0649 // set by the game's own selection code, here by the host through reflection
    private Recipe m_craftRecipe;
    private ItemDrop.ItemData m_craftUpgradeItem;
#pragma warning restore 0649
    private readonly List<GameObject> m_recipeList = new List<GameObject>();
    private readonly List<RecipeEntry> m_availableRecipes = new List<RecipeEntry>();

    /// <summary>
    /// A recipe the player may craft, with the item it would upgrade, if any.
    /// </summary>
    public class RecipeEntry
    {
        public Recipe m_recipe;
        public ItemDrop.ItemData m_item;
    }

    public static bool IsVisible()
    {
        return m_visible;
    }

    /// <summary>
    /// Writes the plain amount needed into the row's res_amount label.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality)
    {
        elementRoot.Find("res_amount").GetComponent<Text>().text = req.GetAmount(quality).ToString();
    }

    /// <summary>
    /// Enables the craft button when the bag alone pays for the selected recipe.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCraftingPanel()
    {
        int quality = m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;
        m_craftButton.interactable = m_craftRecipe != null && Player.m_localPlayer.BagCovers(m_craftRecipe.m_resources, quality);
    }
}

public class Hud : MonoBehaviour
{
    public GameObject[] m_requirementItems = new GameObject[0];

    /// <summary>
    /// Shows a row for each of the piece's requirements with its plain level-1 amount.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupPieceInfo(Piece piece)
    {
        for (int i = 0; i < m_requirementItems.Length; i++)
        {
            bool used = i < piece.m_resources.Length;
            m_requirementItems[i].SetActive(used);
            if (used) m_requirementItems[i].transform.Find("res_amount").GetComponent<Text>().text = piece.m_resources[i].GetAmount(1).ToString();
        }
    }
}
