/*
 * The start: does the host's part and no more. Like BepInEx it adds the core plugin and then the
 * plugin to a GameObject; like the game it builds a small scene and makes the game's calls,
 * printing what comes back.
 */
using System;
using System.Collections.Generic;
using Dorvovik_Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using WelsaVik;

/// <summary>
/// Item, Req, Chest and Label are public because the tests build their scenes with them too; Show
/// and ColourName only serve the printout.
/// </summary>
public static class Program
{
    public static void Main()
    {
        // The loader.
        GameObject loader = new GameObject("BepInEx_Manager");
        // AddComponent calls Awake at once, so each plugin starts up on this line, the core plugin
        // first.
        loader.AddComponent<CorePlugin>();
        loader.AddComponent<CraftFromContainersPlugin>();
        Console.WriteLine("Core settings menu:");
        // Ayarlar is static and only grows, so it holds every setting added by the plugins loaded
        // above, in the order they added them.
        foreach (CorePlugin.Ayar ayar in CorePlugin.Ayarlar)
        {
            // Only the float overload of AyarEkle sets Min and Max, so bool settings print with no
            // bounds.
            string bounds = ayar.Min.HasValue ? string.Format(" [{0}..{1}]", ayar.Min, ayar.Max) : "";
            // Girdi is typed object and may hold a ConfigEntry of bool or float, so Value is read
            // by reflection instead of by a cast.
            Console.WriteLine("  {0} / {1} = {2}{3}", ayar.Grup, ayar.Etiket, Traverse.Create(ayar.Girdi).Property("Value").GetValue(), bounds);
        }

        // The scene.
        ItemDrop wood = Item("$item_wood", 1);
        ItemDrop stone = Item("$item_stone", 1);
        Player player = new GameObject("Player").AddComponent<Player>();
        // UpdateCraftingPanel reads Player.m_localPlayer, so it must be set before the panel call
        // below.
        Player.m_localPlayer = player;
        // With 2 wood the bag alone cannot pay the club's 6, so the game's own BagCovers check
        // would say false.
        player.GetInventory().AddItem("$item_wood", 2);

        CraftingStation workbench = new GameObject("piece_workbench").AddComponent<CraftingStation>();
        workbench.m_name = "$piece_workbench";
        workbench.transform.position = new Vector3(5f, 0f, 0f);
        EffectArea baseArea = workbench.gameObject.AddComponent<EffectArea>();
        // The player's transform stays at the origin, 5 from the workbench, inside both this
        // radius of 20 and the bench's default build range of 20.
        baseArea.m_radius = 20f;

        Container home = Chest("home chest", new Vector3(10f, 0f, 0f));
        home.GetInventory().AddItem("$item_wood", 10);
        home.GetInventory().AddItem("$item_stone", 5);
        // At 40 this chest is further than the default TaramaMenzili of 30 from both the player
        // and the workbench.
        Container far = Chest("far chest", new Vector3(40f, 0f, 0f));
        far.GetInventory().AddItem("$item_wood", 50);

        Recipe club = new Recipe { m_item = Item("$item_club", 1), m_craftingStation = workbench };
        club.m_resources = new[] { Req(wood, 6), Req(stone, 2) };
        // Even all three stores together (2 + 10 + 50 = 62) fall short of 100 wood, so the raft
        // stays unaffordable.
        Recipe raft = new Recipe { m_item = Item("$item_raft", 1), m_resources = new[] { Req(wood, 100) } };
        Piece wall = new GameObject("wood_wall").AddComponent<Piece>();
        wall.m_resources = new[] { Req(wood, 4) };
        wall.m_craftingStation = workbench;

        // The game's calls.
        Time.time = 5f;
        // Update is private, hence the Traverse call; Time.time is set first because the learning
        // test expects at most one learning pass every 2 seconds.
        Traverse.Create(player).Method("Update").GetValue();
        // The game's Update body is empty, so any names in these sets came from the patched
        // Update.
        Console.WriteLine("Player.Update: known items [{0}], known stations [{1}], recipe list rebuilt {2} time(s)",
            string.Join(", ", player.m_knownMaterial), string.Join(", ", player.m_knownStations), player.m_knownRecipesUpdates);

        Console.WriteLine("HaveRequirements(club: 6 wood, 2 stone; bag has {0} wood) = {1}",
            player.GetInventory().Count("$item_wood"), player.HaveRequirements(club, false, 1));

        // itemQuality -1 makes GetAmount use qualityLevel 1, the plain m_amount. If the
        // bag-then-chests order from the pay test holds, wood goes 2 from the bag and 4 from the
        // home chest (10 to 6), stone 5 to 3, and the far chest stays at 50.
        player.ConsumeResources(club.m_resources, 1, -1);
        // GetString gives null until the key is set, hence the fallback.
        Console.WriteLine("ConsumeResources(club): bag wood {0}; home chest wood {1}, stone {2}; far chest wood {3}; home chest saved \"items\": {4}",
            player.GetInventory().Count("$item_wood"), home.GetInventory().Count("$item_wood"), home.GetInventory().Count("$item_stone"),
            far.GetInventory().Count("$item_wood"), home.GetComponent<ZNetView>().GetZDO().GetString("items") ?? "(none)");

        Console.WriteLine("HaveRequirements(wood wall: 4 wood, needs workbench) = {0}", player.HaveRequirements(wall));

        // Label hangs a res_amount child under a new row, and SetupRequirement finds it by name
        // from the row, so the row is passed, not the label.
        Text woodRow = Label(new GameObject("wood row").transform, "res_amount");
        InventoryGui.SetupRequirement(woodRow.transform.parent, club.m_resources[0], player, true, 1);
        Text stoneRow = Label(new GameObject("stone row").transform, "res_amount");
        Piece.Requirement fiveStone = Req(stone, 5);
        InventoryGui.SetupRequirement(stoneRow.transform.parent, fiveStone, player, true, 1);
        Console.WriteLine("SetupRequirement: wood row {0}, stone row (5 needed) {1}", Show(woodRow), Show(stoneRow));

        Hud hud = new GameObject("Hud").AddComponent<Hud>();
        Text hudRow = Label(new GameObject("hud row 0").transform, "res_amount");
        // The wall has one requirement, so SetupPieceInfo only deactivates row 1 and never looks
        // for a label in it.
        hud.m_requirementItems = new[] { hudRow.transform.parent.gameObject, new GameObject("hud row 1") };
        hud.SetupPieceInfo(wall);
        Console.WriteLine("SetupPieceInfo(wood wall): row 0 {0}, row 1 active {1}", Show(hudRow), hud.m_requirementItems[1].activeSelf);

        InventoryGui gui = new GameObject("InventoryGui").AddComponent<InventoryGui>();
        InventoryGui.m_visible = true;
        // The club is bound to the workbench; the panel test sets the current station the same
        // way.
        player.m_currentStation = workbench;
        gui.m_craftButton = new GameObject("craft").AddComponent<Button>();
        // The craft recipe and the recipe lists are private, so they are set through Traverse;
        // m_craftUpgradeItem stays null, giving quality 1.
        Traverse.Create(gui).Field("m_craftRecipe").SetValue(club);
        Text clubName = Label(new GameObject("club entry").transform, "name");
        Text raftName = Label(new GameObject("raft entry").transform, "name");
        // The entry objects and m_availableRecipes are filled in the same order, club then raft.
        Traverse.Create(gui).Field("m_recipeList").GetValue<List<GameObject>>().AddRange(new[] { clubName.transform.parent.gameObject, raftName.transform.parent.gameObject });
        Traverse.Create(gui).Field("m_availableRecipes").GetValue<List<InventoryGui.RecipeEntry>>().AddRange(new[]
        {
            new InventoryGui.RecipeEntry { m_recipe = club },
            new InventoryGui.RecipeEntry { m_recipe = raft }
        });
        gui.UpdateCraftingPanel();
        Console.WriteLine("UpdateCraftingPanel: craft button enabled {0}; club name {1}, raft name (100 wood) {2}",
            gui.m_craftButton.interactable, ColourName(clubName.color), ColourName(raftName.color));
    }

    /// <summary>
    /// ItemDrop here is a plain class, so it is made with new; requirements match items by
    /// m_shared.m_name alone.
    /// </summary>
    public static ItemDrop Item(string name, int maxQuality)
    {
        ItemDrop item = new ItemDrop();
        item.m_itemData.m_shared.m_name = name;
        item.m_itemData.m_shared.m_maxQuality = maxQuality;
        return item;
    }

    /// <summary>
    /// m_amountPerLevel stays 1, so at level 1 GetAmount returns the given amount unchanged.
    /// </summary>
    public static Piece.Requirement Req(ItemDrop item, int amount)
    {
        return new Piece.Requirement { m_resItem = item, m_amount = amount };
    }

    /// <summary>
    /// A built chest: a Piece with its network view and container.
    /// </summary>
    public static Container Chest(string name, Vector3 position)
    {
        GameObject go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<Piece>();
        // The ZNetView supplies the ZDO where the saved items string is kept; m_owner defaults to
        // true.
        go.AddComponent<ZNetView>();
        return go.AddComponent<Container>();
    }

    /// <summary>
    /// Gives the row a child holding a label of that name.
    /// </summary>
    public static Text Label(Transform row, string name)
    {
        GameObject child = new GameObject(name);
        // The parent setter adds the child to the row's children list, which Transform.Find
        // searches.
        child.transform.parent = row;
        return child.AddComponent<Text>();
    }

    private static string Show(Text label)
    {
        return string.Format("\"{0}\" {1}", label.text, ColourName(label.color));
    }

    /// <summary>
    /// Channels are compared exactly, so any other colour prints as grey with its red value, for
    /// example 0.55 as grey 0.55.
    /// </summary>
    private static string ColourName(Color c)
    {
        if (c.r == 1f && c.g == 1f && c.b == 1f) return "white";
        if (c.r == 1f && c.g == 0f && c.b == 0f) return "red";
        return string.Format("grey {0}", c.r);
    }
}
