/// <summary>
/// A placeable radio block that registers itself as a nav object and, when activated, turns the
/// player's auto waypoints that sit on trader-area prefabs into fast-travel destinations before
/// opening the "dialog" window. The Harmony patches fill that window with the dialog named by this
/// block's DialogID. While the player has buffHelicopter, the block shows no prompt and ignores
/// activation.
/// </summary>
public class BlockFastTravelRadio : BlockActivate
{
	public override void OnBlockEntityTransformBeforeActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, BlockEntityData _ebcd)
	{
		base.OnBlockEntityTransformBeforeActivated(_world, _blockPos, _blockValue, _ebcd);
		if (_ebcd.bHasTransform && _ebcd.transform)
		{
			// Registers the block's transform under the radioHam nav object class, and only when
			// the block entity has a transform.
			NavObjectManager.Instance.RegisterNavObject("radioHam", _ebcd.transform, "", false);
		}
	}

	public override string GetActivationText(WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing)
	{
		// buffHelicopter is added when a paid teleport starts, so an empty prompt is returned
		// while that buff is present.
		if (!_entityFocusing.Buffs.HasBuff("buffHelicopter"))
		{
			return base.GetActivationText(_world, _blockValue, _clrIdx, _blockPos, _entityFocusing);
		}
		return "";
	}

	public override bool OnBlockActivated(string _commandName, WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
	{
		if(_commandName == "activate" && !_player.Buffs.HasBuff("buffHelicopter"))
		{
			// Each auto waypoint that lies on a trader-area prefab sets the ft_<prefab id> CVar to
			// 1, which is the flag ModUtils.GetTraderList and GetTargetList filter on.
			foreach(Waypoint waypoint in _player.Waypoints.Collection.list)
			{
				if (waypoint == null)
				{
					continue;
				}
				if (!waypoint.bIsAutoWaypoint)
				{
					continue;
				}
				PrefabInstance poiAtPosition = _player.world.GetPOIAtPosition(waypoint.pos, true);
				if(poiAtPosition == null)
				{
					continue;
				}
				if (poiAtPosition.prefab.bTraderArea)
				{
					_player.SetCVar("ft_" + poiAtPosition.id, 1f);
				}
			}
			LocalPlayerUI playerUI = LocalPlayerUI.GetUIForPlayer(_player);
			playerUI.windowManager.CloseAllOpenWindows();
			// The OnOpen prefixes for the dialog window group and response list build the
			// fast-travel dialog when the player's ray hit is this block.
			playerUI.windowManager.Open("dialog", true, false, true);
			return true;
		}
		return false;
	}

	public override BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing)
	{
		// The single activate command is re-enabled on every query before the shared array is
		// returned.
		cmds[0].enabled = true;
		return cmds;
	}

	public BlockActivationCommand[] cmds = new BlockActivationCommand[1]
	{
		new BlockActivationCommand("activate", "electric_switch", true)
	};
}
