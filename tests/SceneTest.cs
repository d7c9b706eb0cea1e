/*
 * Loads the plugin once as the host does, and gives each test a fresh scene: time moved past the
 * plugin's 0.75 s and 2 s windows, a local player at the origin, and the last test's objects gone.
 */
using System;
using System.Collections.Generic;
using Dorvovik_Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using WelsaVik;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class SceneTest : IDisposable
{
    protected static GameObject Loader;

    protected readonly Player player;
    protected readonly ItemDrop wood = Program.Item("$item_wood", 1);
    protected readonly CraftingStation workbench;

    static SceneTest()
    {
        Loader = Load();
    }

    protected SceneTest()
    {
        Time.time += 3f;
        player = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer = player;
        workbench = new GameObject("piece_workbench").AddComponent<CraftingStation>();
        workbench.m_name = "$piece_workbench";
    }

    /// <summary>
    /// Does the loader's part: the core plugin, then this plugin, on one GameObject.
    /// </summary>
    protected static GameObject Load()
    {
        GameObject loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<CorePlugin>();
        loader.AddComponent<CraftFromContainersPlugin>();
        return loader;
    }

    protected Container Chest(float x, int woodStack)
    {
        Container chest = Program.Chest("chest", new Vector3(x, 0f, 0f));
        chest.GetInventory().AddItem("$item_wood", woodStack);
        return chest;
    }

    protected Recipe WoodRecipe(int amount)
    {
        return new Recipe { m_item = Program.Item("$item_thing", 1), m_resources = new[] { Program.Req(wood, amount) } };
    }

    protected Piece Wall(int amount, CraftingStation station)
    {
        Piece wall = new GameObject("wall").AddComponent<Piece>();
        wall.m_resources = new[] { Program.Req(wood, amount) };
        wall.m_craftingStation = station;
        return wall;
    }

    protected static string Saved(Container chest)
    {
        return chest.GetComponent<ZNetView>().GetZDO().GetString("items");
    }

    /// <summary>
    /// An open crafting panel with a disabled craft button, the selected recipe and its upgrade
    /// item, and one name row for each listed entry.
    /// </summary>
    protected static InventoryGui Panel(Recipe selected, ItemDrop.ItemData upgrade, params InventoryGui.RecipeEntry[] entries)
    {
        InventoryGui gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        InventoryGui.m_visible = true;
        gui.m_craftButton = new GameObject("craft").AddComponent<Button>();
        Traverse.Create(gui).Field("m_craftRecipe").SetValue(selected);
        Traverse.Create(gui).Field("m_craftUpgradeItem").SetValue(upgrade);
        foreach (InventoryGui.RecipeEntry entry in entries)
        {
            Traverse.Create(gui).Field("m_recipeList").GetValue<List<GameObject>>().Add(Program.Label(new GameObject("entry").transform, "name").transform.parent.gameObject);
            Traverse.Create(gui).Field("m_availableRecipes").GetValue<List<InventoryGui.RecipeEntry>>().Add(entry);
        }
        return gui;
    }

    protected static Color NameColour(InventoryGui gui, int row)
    {
        return Traverse.Create(gui).Field("m_recipeList").GetValue<List<GameObject>>()[row].transform.Find("name").GetComponent<Text>().color;
    }

    protected static void Learn(Player learner)
    {
        Traverse.Create(learner).Method("Update").GetValue();
    }

    public void Dispose()
    {
        foreach (Component component in UnityEngine.Object.FindObjectsOfType<Component>())
            if (component.gameObject != Loader) UnityEngine.Object.Destroy(component.gameObject);
        InventoryGui.m_visible = false;
    }
}
