/*
 * The rules the jobs rest on, related cases grouped.
 */
using UnityEngine;
using UnityEngine.UI;
using WelsaVik;
using Xunit;

/// <summary>
/// Each test builds chests, recipes and pieces in the fresh scene SceneTest provides, then checks
/// the game's own requirement, counting, consuming, panel and learning calls as the loaded plugin
/// changes them.
/// </summary>
public class RuleTests : SceneTest
{
    /// <summary>
    /// In these tests the player's bag starts empty, yet the count rises when chests are placed, so
    /// this total includes wood held in chests near the player and not just the bag.
    /// </summary>
    private int BagCount()
    {
        return player.GetInventory().CountItems("$item_wood", -1, true);
    }

    [Fact]
    public void ChestsInUseAreSkipped()
    {
        // The chest holds 4 wood, but while it is marked in use none of it is counted.
        Chest(10f, 4).m_inUse = true;
        Assert.Equal(0, BagCount());
    }

    [Fact]
    public void ChestListIsReusedFor075SecondsAndDropsDestroyedChests()
    {
        Container first = Chest(10f, 4);
        Assert.Equal(4, BagCount());
        // The chest list built by the previous count is still within its 0.75 s window, so this
        // second chest is not seen and the total stays 4.
        Chest(12f, 5);
        Assert.Equal(4, BagCount());
        UnityEngine.Object.Destroy(first.gameObject);
        // After 0.7 s the old list is still reused, but the destroyed chest drops out of it,
        // giving 0 rather than 4.
        Time.time += 0.7f;
        Assert.Equal(0, BagCount());
        // The total now reaches 0.75 s, so the list is rebuilt and finds the chest at x = 12 with
        // its 5 wood.
        Time.time += 0.05f;
        Assert.Equal(5, BagCount());
    }

    [Fact]
    public void DiscoveryChecksAndOtherPlayersKeepTheGamesAnswer()
    {
        player.GetInventory().AddItem("$item_wood", 2);
        Container chest = Chest(10f, 4);
        // Bag 2 plus chest 4 would make 6, but with the discovery flag set the game's own false
        // answer stands.
        Assert.False(player.HaveRequirements(WoodRecipe(6), true, 1));
        Assert.False(player.HaveRequirements(new[] { Program.Req(wood, 6) }, true, 1));

        // This player is not the local one, so only its own 2 wood count, and consuming 6 leaves
        // the chest's 4 in place.
        Player other = new GameObject("Other").AddComponent<Player>();
        other.GetInventory().AddItem("$item_wood", 2);
        Piece wall = Wall(6, null);
        Assert.False(other.HaveRequirements(WoodRecipe(6), false, 1));
        Assert.False(other.HaveRequirements(new[] { Program.Req(wood, 6) }, false, 1));
        Assert.False(other.HaveRequirements(wall));
        Assert.Equal(2, other.GetInventory().CountItems("$item_wood", -1, true));
        other.ConsumeResources(new[] { Program.Req(wood, 6) }, 1, -1);
        Assert.Equal(4, chest.GetInventory().Count("$item_wood"));
    }

    [Fact]
    public void PieceWhoseStationIsOutOfBuildRangeStaysFalse()
    {
        Chest(10f, 4);
        // Chest wood would cover the 4 the wall needs, but with the workbench moved to x = 25 the
        // answer stays false.
        workbench.transform.position = new Vector3(25f, 0f, 0f);
        Piece wall = Wall(4, workbench);
        Assert.False(player.HaveRequirements(wall));
    }

    [Fact]
    public void ChestsThisClientDoesNotOwnAreNeitherCountedTakenFromNorSaved()
    {
        Container foreign = Chest(10f, 5);
        foreign.GetComponent<ZNetView>().m_owner = false;
        Container owned = Chest(12f, 5);
        // Only the owned chest's 5 wood counts, which is short of 6, because the foreign chest is
        // skipped.
        Assert.False(player.HaveRequirements(new[] { Program.Req(wood, 6) }, false, 1));
        player.ConsumeResources(new[] { Program.Req(wood, 5) }, 1, -1);
        // All 5 are taken from the owned chest. Only that chest gets its items written to its ZDO,
        // as the Saved checks show.
        Assert.Equal((5, 0), (foreign.GetInventory().Count("$item_wood"), owned.GetInventory().Count("$item_wood")));
        Assert.Null(Saved(foreign));
        Assert.NotNull(Saved(owned));
    }

    [Fact]
    public void WhenTheBagIsEnoughChestsStayUntouched()
    {
        player.GetInventory().AddItem("$item_wood", 6);
        Container chest = Chest(10f, 5);
        player.ConsumeResources(new[] { Program.Req(wood, 6) }, 1, -1);
        Assert.Equal((0, 5), (player.GetInventory().Count("$item_wood"), chest.GetInventory().Count("$item_wood")));
        // Nothing is taken from the chest, so nothing is written for it.
        Assert.Null(Saved(chest));
    }

    [Fact]
    public void PositiveItemQualityPicksTheAmounts()
    {
        player.GetInventory().AddItem("$item_wood", 2);
        Container chest = Chest(10f, 10);
        Piece.Requirement req = Program.Req(wood, 1);
        req.m_amountPerLevel = 3;
        // With quality 3 and 3 per level, 6 are needed: the 2 in the bag go first, then 4 come
        // from the chest, leaving 6.
        player.ConsumeResources(new[] { req }, 1, 3);
        Assert.Equal((0, 6), (player.GetInventory().Count("$item_wood"), chest.GetInventory().Count("$item_wood")));
    }

    [Fact]
    public void PanelUsesUpgradeQualityPlusOneAndRespectsMaximumQualityAndStation()
    {
        Chest(10f, 20);
        Recipe recipe = WoodRecipe(30);
        recipe.m_resources[0].m_amountPerLevel = 5;
        recipe.m_item.m_itemData.m_shared.m_maxQuality = 2;
        recipe.m_craftingStation = workbench;
        ItemDrop.ItemData levelOne = new ItemDrop.ItemData { m_quality = 1 };
        player.m_currentStation = workbench;

        // Row 0 upgrades to quality 2, needing 5 wood, which the chest's 20 covers, so its name is
        // white. Row 1 crafts anew and needs 30, so it is greyed.
        InventoryGui gui = Panel(recipe, levelOne, new InventoryGui.RecipeEntry { m_recipe = recipe, m_item = levelOne }, new InventoryGui.RecipeEntry { m_recipe = recipe });
        gui.UpdateCraftingPanel();
        Assert.False(gui.m_craftButton.interactable);
        Assert.Equal(Color.white, NameColour(gui, 0));
        Assert.Equal(new Color(0.55f, 0.55f, 0.55f, 1f), NameColour(gui, 1));

        // At the workbench's starting level the upgrade stays disabled. Raising the level to 2
        // enables it.
        workbench.m_level = 2;
        gui.UpdateCraftingPanel();
        Assert.True(gui.m_craftButton.interactable);

        workbench.m_level = 3;
        // A quality 2 item would upgrade to 3, past the maximum of 2, so the button stays off even
        // at level 3.
        gui = Panel(recipe, new ItemDrop.ItemData { m_quality = 2 });
        gui.UpdateCraftingPanel();
        Assert.False(gui.m_craftButton.interactable);

        CraftingStation forge = new GameObject("forge").AddComponent<CraftingStation>();
        forge.m_name = "$piece_forge";
        forge.m_level = 5;
        // The recipe names the workbench, so standing at a differently named station keeps the
        // button off.
        player.m_currentStation = forge;
        gui = Panel(recipe, levelOne);
        gui.UpdateCraftingPanel();
        Assert.False(gui.m_craftButton.interactable);
    }

    [Fact]
    public void OnlyHomeChestsTeachTheLocalLivingPlayer()
    {
        GameObject ship = new GameObject("ship");
        ship.AddComponent<Ship>();
        Container onShip = Program.Chest("on ship", new Vector3(5f, 0f, 0f));
        onShip.transform.parent = ship.transform;
        onShip.GetInventory().AddItem("$item_ship", 1);
        Container loose = new GameObject("loose").AddComponent<Container>();
        loose.GetInventory().AddItem("$item_loose", 1);
        Container outside = Program.Chest("outside", new Vector3(20f, 0f, 0f));
        outside.GetInventory().AddItem("$item_outside", 1);
        EffectArea area = new GameObject("base").AddComponent<EffectArea>();
        area.transform.position = new Vector3(-10f, 0f, 0f);
        area.m_radius = 10f;
        Container inBase = Program.Chest("in base", new Vector3(-10f, 0f, 0f));
        inBase.GetInventory().AddItem("$item_base", 1);

        Player other = new GameObject("Other").AddComponent<Player>();
        // The non-local player learns nothing, and neither does the dead local player.
        Learn(other);
        player.m_dead = true;
        Learn(player);
        Assert.Empty(other.m_knownMaterial);
        Assert.Empty(player.m_knownMaterial);

        player.m_dead = false;
        Learn(player);
        // Only the chest inside the 10 m effect area around x = −10 is learned from. The ship,
        // loose and outside chests are not.
        Assert.Equal(new[] { "$item_base" }, player.m_knownMaterial);

        player.m_inShelter = true;
        // Moving time 2 s ahead lets the next learning pass run. In shelter, the chest at x = 20
        // is also learned from, but the ship and loose chests still are not.
        Time.time += 2f;
        Learn(player);
        Assert.Equal(new[] { "$item_base", "$item_outside" }, player.m_knownMaterial);
    }

    [Fact]
    public void ModAktifOffLeavesEveryResultAlone()
    {
        CraftFromContainersPlugin.ModAktif.Value = false;
        try
        {
            player.GetInventory().AddItem("$item_wood", 2);
            Container chest = Chest(10f, 10);
            chest.GetInventory().AddItem("$item_off", 1);
            player.m_inShelter = true;
            player.m_currentStation = workbench;
            Piece wall = Wall(6, null);
            Hud hud = new GameObject("Hud").AddComponent<Hud>();
            Text hudRow = Program.Label(new GameObject("hud row").transform, "res_amount");
            hud.m_requirementItems = new[] { hudRow.transform.parent.gameObject };
            Text row = Program.Label(new GameObject("row").transform, "res_amount");
            InventoryGui gui = Panel(WoodRecipe(6), null, new InventoryGui.RecipeEntry { m_recipe = WoodRecipe(6) });

            Assert.False(player.HaveRequirements(WoodRecipe(6), false, 1));
            Assert.False(player.HaveRequirements(new[] { Program.Req(wood, 6) }, false, 1));
            Assert.False(player.HaveRequirements(wall));
            Assert.Equal(2, BagCount());
            InventoryGui.SetupRequirement(row.transform.parent, Program.Req(wood, 6), player, true, 1);
            hud.SetupPieceInfo(wall);
            // With the plugin off, both rows show only the required 6.
            Assert.Equal(("6", "6"), (row.text, hudRow.text));
            gui.UpdateCraftingPanel();
            Assert.False(gui.m_craftButton.interactable);
            // The name row keeps its default colour because the panel does not paint it.
            Assert.Equal(default(Color), NameColour(gui, 0));
            Learn(player);
            Assert.Empty(player.m_knownMaterial);
            player.ConsumeResources(new[] { Program.Req(wood, 6) }, 1, -1);
            Assert.Equal(10, chest.GetInventory().Count("$item_wood"));
        }
        finally { CraftFromContainersPlugin.ModAktif.Value = true; }
    }
}
