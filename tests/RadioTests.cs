using System.Linq;
using UnityEngine;
using Xunit;
using static Game;

public class RadioTests
{
    /// <summary>
    /// Each prefab is a 20 × 10 × 20 box starting at (x, 0, 0), so a prefab at x = 100 spans x 100
    /// to 120 and z 0 to 20; it is flagged as a trader area unless _trader is false.
    /// </summary>
    static PrefabInstance Prefab(int _id, int _x, string _name, bool _trader = true)
    {
        var prefab = new PrefabInstance { id = _id, prefab = new Prefab { PrefabName = _name, bTraderArea = _trader }, boundingBoxPosition = new Vector3i(_x, 0, 0), boundingBoxSize = new Vector3i(20, 10, 20) };
        GameManager.Instance.GetDynamicPrefabDecorator().GetDynamicPrefabs().Add(prefab);
        return prefab;
    }

    static void Enter(EntityPlayerLocal _player, PrefabInstance _prefab)
    {
        // The player is placed 5 blocks in along x and z, for example at (105, 0, 5) for a prefab
        // at x = 100, and then one frame runs.
        _player.SetPosition(_prefab.boundingBoxPosition + new Vector3i(5, 0, 5));
        Frames(1);
    }

    // The player walks into each prefab and back.
    static void Visit(EntityPlayerLocal _player, params PrefabInstance[] _prefabs)
    {
        // After the prefabs, the player returns to the start with one more frame, so a test
        // records visits without leaving the player inside a trader.
        Vector3 from = _player.position;
        foreach (PrefabInstance prefab in _prefabs) Enter(_player, prefab);
        _player.SetPosition(from);
        Frames(1);
    }

    // The player places a radio beside them, looks at it and uses its first activation command.
    static bool Activate(EntityPlayerLocal _player)
    {
        // The radio goes 2 blocks off along x and z from the player's block, so a player at the
        // origin gets it at (2, 0, 2); activation counts only if the first command is enabled and
        // OnBlockActivated returns true.
        Vector3i pos = World.worldToBlockPos(_player.position) + new Vector3i(2, 0, 2);
        var radio = new BlockValue { Block = Block.GetBlockByName("radioHam") };
        _player.world.SetBlockRPC(pos, radio);
        _player.LookAt(pos);
        BlockActivationCommand command = radio.Block.GetBlockActivationCommands(_player.world, radio, 0, pos, _player)[0];
        return command.enabled && radio.Block.OnBlockActivated(command.text, _player.world, 0, pos, radio, _player);
    }

    static XUiC_DialogWindowGroup Window(EntityPlayerLocal _player) => (XUiC_DialogWindowGroup)_player.PlayerUI.windowManager.windows["dialog"];

    static string[] OpenRadio(EntityPlayerLocal _player)
    {
        Assert.True(Activate(_player));
        return Window(_player).responseWindow.Responses.Select(r => r.Response.Text).ToArray();
    }

    static XUiM_PlayerInventory Dukes(EntityPlayerLocal _player, int _count)
    {
        _player.PlayerUI.xui.PlayerInventory.AddItem(new ItemStack(ItemClass.GetItem(TraderInfo.CurrencyItem), _count));
        return _player.PlayerUI.xui.PlayerInventory;
    }

    static int Left(XUiM_PlayerInventory _inventory) => _inventory.GetItemCount(ItemClass.GetItem(TraderInfo.CurrencyItem));

    /// <summary>
    /// The first flag is the map area's open state and the second is the quests view's visibility;
    /// both are false for the radio dialog and true for an ordinary NPC dialog.
    /// </summary>
    static (bool, bool) TraderMapOpen(EntityPlayerLocal _player) => (Window(_player).traderMap[0].IsOpen, Window(_player).traderMap[1].ViewComponent.IsVisible);

    static string RespondentName(EntityPlayerLocal _player)
    {
        string name = "";
        Window(_player).children.OfType<XUiC_DialogRespondentName>().Single().GetBindingValue(ref name, "respondentname");
        return name;
    }

    [Fact]
    public void RadioBlockFromBlocksXml()
    {
        // The load log must show the FastTravel Harmony patch, and radioHam must be the mod's own
        // block class from the TranportationRadio assembly with TravelCost 100.
        Assert.Contains("INF  Loading Patch: Harmony.FastTravel", LoadLog);
        Block radio = Block.GetBlockByName("radioHam");
        Assert.Equal(("BlockFastTravelRadio", "TranportationRadio", 100), (radio.GetType().Name, radio.GetType().Assembly.GetName().Name, radio.Properties.GetInt("TravelCost")));
    }

    [Fact]
    public void TradersVisited()
    {
        EntityPlayerLocal player = Start();
        // Visits are read from ft_<prefab id> cvars after an activation: trader 1 was entered (1);
        // prefab 2 was entered but is not a trader (0); trader 3 was never entered but has an
        // automatic waypoint at (305, 0, 5) inside its box (1); trader 4 has only an ordinary
        // waypoint (0).
        Visit(player, Prefab(1, 100, "Trader Jen"), Prefab(2, 200, "House", false));
        player.Waypoints.Collection.list.Add(new Waypoint { pos = new Vector3i(305, 0, 5), bIsAutoWaypoint = true });
        player.Waypoints.Collection.list.Add(new Waypoint { pos = new Vector3i(405, 0, 5) });
        Prefab(3, 300, "Trader Bob");
        Prefab(4, 400, "Trader Rekt");
        Activate(player);
        Assert.Equal(new[] { 1f, 0f, 1f, 0f }, new[] { 1, 2, 3, 4 }.Select(id => player.GetCVar("ft_" + id)));
    }

    [Fact]
    public void RadioBlock()
    {
        EntityPlayerLocal player = Start();
        // Activation opens the dialog and adds a radioHam nav object at the placed block's centre,
        // (2.5, 0, 2.5).
        Assert.True(Activate(player));
        Assert.True(player.PlayerUI.windowManager.IsWindowOpen("dialog"));
        Assert.Contains(NavObjectManager.Instance.NavObjectList, n => n.className == "radioHam" && n.transform.position == new Vector3(2.5f, 0, 2.5f));
        BlockValue radio = player.HitInfo.hit.blockValue;
        Assert.Equal("Use Ham Radio", radio.Block.GetActivationText(player.world, radio, 0, player.HitInfo.hit.blockPos, player));
        // While the helicopter buff is on, the radio shows no activation text and cannot be
        // activated; after 301 more frames, activation succeeds again.
        player.Buffs.AddBuff("buffHelicopter", -1, true, false, -1f);
        Assert.Equal("", radio.Block.GetActivationText(player.world, radio, 0, player.HitInfo.hit.blockPos, player));
        Assert.False(Activate(player));
        Frames(301);
        Assert.True(Activate(player));
    }

    [Fact]
    public void DialogWindow()
    {
        EntityPlayerLocal player = Start();
        Assert.Equal(new[] { "npcFastTravel_done" }, OpenRadio(player));
        // Outside any trader, the only response is the closing one, the dialog is npcFastTravel at
        // its start statement, the respondent is Radio Operator and the cost cvar is 150; inside
        // trader Jen, the cvar drops to 100.
        Assert.Equal(("npcFastTravel", "start", "Radio Operator", 150f), (Window(player).CurrentDialog.ID, Window(player).CurrentDialog.CurrentStatement.ID, RespondentName(player), player.GetCVar("$FastTravelCost")));
        Assert.Equal(new Vector3(2.5f, -0.25f, 2.5f), player.OverrideLookAt);
        Assert.Equal((false, false), TraderMapOpen(player));
        Enter(player, Prefab(1, 100, "Trader Jen"));
        OpenRadio(player);
        Assert.Equal(100f, player.GetCVar("$FastTravelCost"));

        // The same window, opened for an ordinary NPC's dialog with a fresh hit info, shows that
        // NPC's dialog and name, and this time it opens the trader map.
        player.PlayerUI.windowManager.CloseAllOpenWindows();
        ModManager.LoadDialog(System.Xml.Linq.XElement.Parse("<dialog id='trader' startstatementid='start'><statement id='start' text='Hi' /></dialog>"));
        player.PlayerUI.xui.Dialog.Respondent = new EntityNPC { EntityName = "Jen", DialogID = "trader" };
        player.HitInfo = new WorldRayHitInfo();
        player.PlayerUI.windowManager.Open("dialog", true, false, true);
        Assert.Equal(("trader", "Jen", (true, true)), (Window(player).CurrentDialog.ID, RespondentName(player), TraderMapOpen(player)));
    }

    [Fact]
    public void Destinations()
    {
        EntityPlayerLocal player = Start();
        PrefabInstance jen = Prefab(1, 100, "Trader Jen");
        Visit(player, jen, Prefab(2, 2000, "Trader Bob"));
        player.markerPosition = new Vector3i(30, 0, 0);
        // Each entry gives a name, coordinates written as z N then x E and measured from the
        // prefab's box corner, the distance from the player and a price; the marker is listed as
        // xuiQuickWaypoint, last before the closing response.
        Assert.Equal(new[] { "Fly to Trader Jen (0 N 100 E), 100.0 m away, for 157 Dukes", "Fly to Trader Bob (0 N 2000 E), 2.0 km away, for 300 Dukes",
            "Fly to xuiQuickWaypoint (0 N 30 E), 30.0 m away, for 302 Dukes", "npcFastTravel_done" }, OpenRadio(player));
        player.markerPosition = new Vector3i(0, 0, 1000);
        // From inside Jen's box at (105, 0, 5), Jen drops out of the list and Bob, 2000 − 105 =
        // 1895 m away, shows as 1.9 km for 194 Dukes, while the marker, now at z = 1000, is not
        // offered.
        Enter(player, jen);
        Assert.Equal(new[] { "Fly to Trader Bob (0 N 2000 E), 1.9 km away, for 194 Dukes", "npcFastTravel_done" }, OpenRadio(player));
    }

    [Fact]
    public void PaidFlightToATradersHelipad()
    {
        EntityPlayerLocal player = Start();
        // A block whose IndexName is Helipad sits at (1010, 0, 10), inside Bob's box, which spans
        // x 1000 to 1020.
        player.world.SetBlockRPC(new Vector3i(1010, 0, 10), new BlockValue { Block = new Block { Properties = { Values = { ["IndexName"] = "Helipad" } } } });
        Visit(player, Prefab(2, 1000, "Trader Bob"));
        XUiM_PlayerInventory inventory = Dukes(player, 1000);
        Assert.EndsWith("for 225 Dukes", OpenRadio(player)[0]);
        Window(player).responseWindow.SelectResponse(0);
        // Paying 225 of 1000 Dukes leaves 775 and starts the helicopter buff; 20 frames later, the
        // player stands one block above the helipad.
        Assert.Equal((775, true), (Left(inventory), player.Buffs.HasBuff("buffHelicopter")));
        Frames(20);
        Assert.Equal(new Vector3(1010, 1, 10), player.position);
    }

    [Fact]
    public void MarkerNoMoneyAndNoHelipad()
    {
        EntityPlayerLocal player = Start();
        XUiM_PlayerInventory inventory = Dukes(player, 310);
        // The horde chance belongs to the shared radioHam block, so it is raised to 1 for this
        // flight and reset to 0.25 before any assert; a failing assert therefore cannot leave it
        // at 1. The flight to the marker costs 302 of 310 Dukes, leaving 8, and logs the horde one
        // block below the marker.
        Block.GetBlockByName("radioHam").Properties.Values["SpawnHordeOnWaypointChance"] = "1";
        player.markerPosition = new Vector3i(30, 0, 0);
        OpenRadio(player);
        Window(player).responseWindow.SelectResponse(0);
        Frames(30);
        Block.GetBlockByName("radioHam").Properties.Values["SpawnHordeOnWaypointChance"] = "0.25";
        Assert.Equal((8, new Vector3(30, 0, 0)), (Left(inventory), player.position));
        Assert.Contains("INF Game event helicopter_horde at (30.0, -1.0, 0.0)", Log.Lines);

        player = Start();
        inventory = Dukes(player, 10);
        Visit(player, Prefab(3, 1000, "Trader Rekt"));
        // With 10 Dukes, the flight to Rekt is refused: the Dukes, the position and the buff stay
        // as they were, and a tooltip and the denied sound are logged. After 1000 more Dukes, the
        // same response lands the player at (1000, 2, 0), the box corner, since this prefab has no
        // helipad.
        OpenRadio(player);
        Window(player).responseWindow.SelectResponse(0);
        Frames(20);
        Assert.Equal((10, Vector3.zero, false), (Left(inventory), player.position, player.Buffs.HasBuff("buffHelicopter")));
        Assert.Contains("INF Tooltip: You do not have enough Dukes for this flight.", Log.Lines);
        Assert.Contains("INF Sound ui_denied", Log.Lines);
        Dukes(player, 1000);
        Window(player).responseWindow.SelectResponse(0);
        Frames(20);
        Assert.Equal(new Vector3(1000, 2, 0), player.position);
    }

    [Fact]
    public void Respawn()
    {
        EntityPlayerLocal player = Start();
        // A death followed by one frame sets the flight cost cvar to 100.
        player.Health = 0;
        Frames(1);
        Assert.Equal(100f, player.GetCVar("$FastTravelCost"));
    }
}
