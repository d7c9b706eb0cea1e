/*
 * One test for each job of the plugin, each making the game's call as the game would.
 */
using System.Linq;
using System.Reflection;
using Dorvovik_Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using WelsaVik;
using Xunit;

/// <summary>
/// xUnit builds a new instance for each test, but static state such as settings, Ayarlar and
/// Time.time carries over between tests.
/// </summary>
public class JobTests : SceneTest
{
    [Fact]
    public void Load_BindsSettingsListsThemAndPatchesEveryGameMethod()
    {
        Assert.True(CraftFromContainersPlugin.ModAktif.Value);
        Assert.Equal(30f, CraftFromContainersPlugin.TaramaMenzili.Value);
        // Ayarlar is static and each load appends to it, so Last takes the newest entry bound to
        // this setting.
        CorePlugin.Ayar active = CorePlugin.Ayarlar.Last(a => a.Girdi == CraftFromContainersPlugin.ModAktif);
        CorePlugin.Ayar range = CorePlugin.Ayarlar.Last(a => a.Girdi == CraftFromContainersPlugin.TaramaMenzili);
        Assert.Equal("Sandiktan Uretim", active.Grup);
        Assert.Equal(("Sandiktan Uretim", 5f, 60f), (range.Grup, range.Min.Value, range.Max.Value));

        // The argument types pick each HaveRequirements overload apart.
        MethodBase[] targets =
        {
            AccessTools.Method(typeof(Player), "HaveRequirements", new[] { typeof(Recipe), typeof(bool), typeof(int) }),
            AccessTools.Method(typeof(Player), "HaveRequirements", new[] { typeof(Piece.Requirement[]), typeof(bool), typeof(int) }),
            AccessTools.Method(typeof(Player), "HaveRequirements", new[] { typeof(Piece) }),
            AccessTools.Method(typeof(Player), "ConsumeResources"),
            AccessTools.Method(typeof(Player), "Update"),
            AccessTools.Method(typeof(Inventory), "CountItems"),
            AccessTools.Method(typeof(InventoryGui), "SetupRequirement"),
            AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel"),
            AccessTools.Method(typeof(Hud), "SetupPieceInfo")
        };
        // GetPatchInfo gives null for an unpatched method, so an empty owner list makes the check
        // fail cleanly.
        foreach (MethodBase target in targets)
            Assert.Contains(CraftFromContainersPlugin.ModGUID, Harmony.GetPatchInfo(target)?.Owners.ToArray() ?? new string[0]);
    }

    [Fact]
    public void CraftCheck_CountsBagAndChests()
    {
        player.GetInventory().AddItem("$item_wood", 2);
        Chest(10f, 4);
        // The bag's 2 and the chest's 4 meet exactly 6, and 7 is one too many.
        Assert.True(player.HaveRequirements(WoodRecipe(6), false, 1));
        Assert.False(player.HaveRequirements(WoodRecipe(7), false, 1));
    }

    [Fact]
    public void RequirementListCheck_CountsBagAndChests()
    {
        player.GetInventory().AddItem("$item_wood", 2);
        Chest(10f, 4);
        Assert.True(player.HaveRequirements(new[] { Program.Req(wood, 6) }, false, 1));
        Assert.False(player.HaveRequirements(new[] { Program.Req(wood, 7) }, false, 1));
    }

    [Fact]
    public void BuildCheck_CountsChestsWithTheStationInRange()
    {
        Chest(10f, 4);
        Piece wall = Wall(4, workbench);
        // The bag is empty, so the 4 wood can only come from the chest.
        Assert.True(player.HaveRequirements(wall));
    }

    [Fact]
    public void Pay_TakesTheBagThenOwnedChestsInOrderAndSavesEach()
    {
        player.GetInventory().AddItem("$item_wood", 2);
        Container first = Chest(10f, 3);
        Container second = Chest(12f, 10);
        // Paying 7 takes 2 from the bag, the first chest's 3, then 2 of the second's 10, leaving
        // 0, 0 and 8.
        player.ConsumeResources(new[] { Program.Req(wood, 7) }, 1, -1);
        Assert.Equal((0, 0, 8), (player.GetInventory().Count("$item_wood"), first.GetInventory().Count("$item_wood"), second.GetInventory().Count("$item_wood")));

        ZPackage expected = new ZPackage();
        second.GetInventory().Save(expected);
        // The saved string must equal the Base64 of Inventory.Save taken after payment.
        Assert.Equal(expected.GetBase64(), Saved(second));
        // An emptied chest is still expected to be saved.
        Assert.NotNull(Saved(first));
    }

    [Fact]
    public void Count_AddsChestStockToTheLocalBagOnly()
    {
        player.GetInventory().AddItem("$item_wood", 3);
        Container chest = Chest(10f, 8);
        // The bag's 3 plus the chest's 8 give 11; the chest's own count stays 8, so chest stock is
        // added to the player's bag count only.
        Assert.Equal(11, player.GetInventory().CountItems("$item_wood", -1, true));
        Assert.Equal(8, chest.GetInventory().CountItems("$item_wood", -1, true));
    }

    [Fact]
    public void RequirementRow_ShowsTotalOverNeededInWhiteOrRed()
    {
        player.GetInventory().AddItem("$item_wood", 2);
        Chest(10f, 3);
        Text label = Program.Label(new GameObject("row").transform, "res_amount");
        InventoryGui.SetupRequirement(label.transform.parent, Program.Req(wood, 6), player, true, 1);
        // 2 + 3 = 5 against 6 shows red; the same label is then rewritten as 5/5 in white.
        Assert.Equal(("5/6", Color.red), (label.text, label.color));
        InventoryGui.SetupRequirement(label.transform.parent, Program.Req(wood, 5), player, true, 1);
        Assert.Equal(("5/5", Color.white), (label.text, label.color));
    }

    [Fact]
    public void CraftingPanel_EnablesTheButtonAndColoursNames()
    {
        player.GetInventory().AddItem("$item_wood", 2);
        Chest(10f, 4);
        player.m_currentStation = workbench;
        Recipe affordable = WoodRecipe(6);
        affordable.m_craftingStation = workbench;
        InventoryGui gui = Panel(affordable, null, new InventoryGui.RecipeEntry { m_recipe = affordable }, new InventoryGui.RecipeEntry { m_recipe = WoodRecipe(7) });
        gui.UpdateCraftingPanel();
        Assert.True(gui.m_craftButton.interactable);
        Assert.Equal(Color.white, NameColour(gui, 0));
        // WoodRecipe(7) needs one more than the 6 on hand, so its name is expected to be grey.
        Assert.Equal(new Color(0.55f, 0.55f, 0.55f, 1f), NameColour(gui, 1));
    }

    [Fact]
    public void BuildHud_ShowsTotalOverNeededInActiveRows()
    {
        Chest(10f, 3);
        Piece piece = new GameObject("piece").AddComponent<Piece>();
        piece.m_resources = new[] { Program.Req(wood, 3), Program.Req(Program.Item("$item_stone", 1), 2) };
        Hud hud = new GameObject("Hud").AddComponent<Hud>();
        Text woodRow = Program.Label(new GameObject("row 0").transform, "res_amount");
        Text stoneRow = Program.Label(new GameObject("row 1").transform, "res_amount");
        hud.m_requirementItems = new[] { woodRow.transform.parent.gameObject, stoneRow.transform.parent.gameObject };
        hud.SetupPieceInfo(piece);
        Assert.Equal(("3/3", Color.white), (woodRow.text, woodRow.color));
        // No stone exists anywhere, so the stone row shows 0 of 2 in red.
        Assert.Equal(("0/2", Color.red), (stoneRow.text, stoneRow.color));
    }

    [Fact]
    public void Learning_TeachesHomeChestItemsAndStationsAtMostEvery2Seconds()
    {
        Container home = Program.Chest("home", new Vector3(10f, 0f, 0f));
        home.GetInventory().AddItem("$item_resin", 1);
        // The renamed workbench is the station the learning pass is expected to record.
        workbench.m_name = "$piece_cauldron";
        player.m_inShelter = true;
        Learn(player);
        Assert.Equal(new[] { "$item_resin" }, player.m_knownMaterial);
        Assert.Equal(new[] { "$piece_cauldron" }, player.m_knownStations);
        Assert.Equal(1, player.m_knownRecipesUpdates);

        home.GetInventory().AddItem("$item_flint", 1);
        // After 1.9 seconds nothing new is learned; 0.1 more reaches 2 seconds, and flint is
        // learned on that pass.
        Time.time += 1.9f;
        Learn(player);
        Assert.DoesNotContain("$item_flint", player.m_knownMaterial);
        Time.time += 0.1f;
        Learn(player);
        Assert.Contains("$item_flint", player.m_knownMaterial);
        Assert.Equal(2, player.m_knownRecipesUpdates);
    }

    [Fact]
    public void Settings_RangeIsTheInclusiveScanRadius()
    {
        // The setting is static and shared by all tests, so finally restores the default of 30.
        CraftFromContainersPlugin.TaramaMenzili.Value = 10f;
        try
        {
            Chest(10f, 4);
            // At 10.01 this chest is just past the radius of 10; its 100 wood would show up if it
            // were counted.
            Chest(10.01f, 100);
            Assert.Equal(4, player.GetInventory().CountItems("$item_wood", -1, true));
        }
        finally { CraftFromContainersPlugin.TaramaMenzili.Value = 30f; }
    }

    [Fact]
    public void Unload_RemovesThePatchesAndReloadingRestoresThem()
    {
        Chest(10f, 4);
        // Destroy calls OnDestroy on the loader's components; afterwards only the empty bag is
        // counted.
        UnityEngine.Object.Destroy(Loader);
        Assert.Equal(0, player.GetInventory().CountItems("$item_wood", -1, true));
        Loader = Load();
        Assert.Equal(4, player.GetInventory().CountItems("$item_wood", -1, true));
    }
}
