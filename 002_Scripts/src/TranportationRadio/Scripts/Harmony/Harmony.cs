/*
 * Harmony patches that reuse the game's NPC dialog as a fast-travel menu opened from the radio
 * block. GetResponses rewrites each teleportToTrader_N response with destination name,
 * coordinates, distance and price. PerformAction charges the currency and starts a two-stage
 * teleport coroutine. The window and response-list OnOpen prefixes open the dialog without an NPC
 * when the player is looking at a BlockFastTravelRadio, and other patches rename the respondent,
 * hide trader map views and answer the visited_traders requirement. Destinations come from
 * ModUtils.GetTargetList, which reads ft_<prefab id> CVars set on entering a trader area or using
 * the radio.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Audio;

namespace Harmony
{
	[HarmonyPatch(typeof(DialogStatement))]
	[HarmonyPatch("GetResponses")]
	public class GetResponses
	{
		/// <summary>
		/// Response IDs carry a 1-based suffix, so teleportToTrader_3 reads targetList[2];
		/// responses whose index is past the end of the list keep their original text.
		/// </summary>
		public static void Postfix(List<BaseResponseEntry> __result)
		{
			var player = GameManager.Instance.World.GetPrimaryPlayer();
			var traderList = ModUtils.GetTraderList(player);
			var targetList = ModUtils.GetTargetList(player);
			foreach (BaseResponseEntry baseResponseEntry in __result)
			{
				if (baseResponseEntry == null || baseResponseEntry.Response == null || !baseResponseEntry.Response.ID.Contains("teleportToTrader_"))
				{
					continue;
				}
				var traderIndex = (int.Parse(baseResponseEntry.Response.ID.Replace("teleportToTrader_", "")) - 1);
				if (targetList.Count <= traderIndex)
				{
					continue;
				}
				Vector3 destinationPosition = targetList[traderIndex][0].ToVector3();
				Vector3 playerPosition = player.GetPosition();
				// Distance is measured on the ground plane only, because both y values are zeroed
				// first.
				destinationPosition.y = 0f;
				playerPosition.y = 0f;
				float distance = (destinationPosition - playerPosition).magnitude;
				var radioHam = Block.GetBlockByName("radioHam");
				// Price is TravelCostBase plus TravelCostPer100M per 100 m, times
				// TravelCostPersonalMultiplier outside a trader, times
				// TravelCostWaypointMultiplier for the map marker, truncated after each step. For
				// example, base 50, 20 per 100 m and 1234 m give 50 + (int)(12.34 × 20) = 296, and
				// a 1.5 personal multiplier makes that 444. PerformAction repeats this formula, so
				// the shown and charged prices agree only while both copies match.
				var price = radioHam.Properties.GetInt("TravelCostBase");
				price += (int)(distance / 100 * radioHam.Properties.GetInt("TravelCostPer100M"));
				price = (int)(price * (player.IsInTrader ? 1 : radioHam.Properties.GetFloat("TravelCostPersonalMultiplier")));
				// A size of Vector3i.one is how GetTargetList tags the player's map marker entry.
				price = (int)(price * (targetList[traderIndex][1] == Vector3i.one ? radioHam.Properties.GetFloat("TravelCostWaypointMultiplier") : 1));
				string distanceUnit = "m";
				// Distances of 1000 m or more are shown in km with one decimal, so 2500 m becomes
				// 2.5 km.
				if (distance >= 1000f)
				{
					distance /= 1000;
					distanceUnit = "km";
				}
				// Targets that no trader bounding box position matches, such as the map marker,
				// keep the quick-waypoint label.
				string traderName = Localization.Get("xuiQuickWaypoint");
				foreach (PrefabInstance entry in traderList)
				{
					if (entry.boundingBoxPosition == targetList[traderIndex][0])
					{
						traderName = entry.prefab.LocalizedName;
						break;
					}
				}
				var positionString = ValueDisplayFormatters.WorldPos(targetList[traderIndex][0].ToVector3(), " ");
				var distanceString = string.Format("{0} {1}", distance.ToCultureInvariantString("0.0"), distanceUnit);
				baseResponseEntry.Response.Text = string.Format(Localization.Get("npcTeleportRadio_dialogstring"), traderName, positionString, distanceString, price);
			}
		}
	}

	[HarmonyPatch(typeof(DialogActionTrader))]
	[HarmonyPatch("PerformAction")]
	public class PerformAction
	{
		/// <summary>
		/// After teleportDelay the player is moved and charged to the provisional position. Once
		/// every chunk around the target is loaded, the player is moved again, either to the marker
		/// itself or to a helipad inside the trader's bounds. When GetHelipadPosition finds nothing
		/// and returns zero, the second move is skipped and the player stays at the first position.
		/// </summary>
		public static IEnumerator TeleportEntity(Entity entity, Vector3 position, float teleportDelay, int price, Vector3i[] target)
		{
			EntityPlayer entityPlayer = entity as EntityPlayer;
			yield return new WaitForSeconds(teleportDelay);
			entityPlayer.lastTimeTraderStationChecked = Time.time + 5f;
			ModUtils.DoTeleport(entityPlayer, position, price);
			yield return new WaitUntil(() => ModUtils.DestinationChunkLoaded(entityPlayer.world, target[0], target[1]));
			if(target[1] == Vector3i.one)
			{
				position = target[0];
			}
			else
			{
				position = ModUtils.GetHelipadPosition(entityPlayer.world, target[0], target[1]);
			}
			if(position != Vector3i.zero)
			{
				ModUtils.DoTeleport(entityPlayer, position);
				if (target[1] == Vector3i.one)
				{
					var radioHam = Block.GetBlockByName("radioHam");
					// Arriving at a map marker triggers the helicopter_horde game event one second
					// later, with probability SpawnHordeOnWaypointChance.
					if(UnityEngine.Random.Range(0f,1f) < radioHam.Properties.GetFloat("SpawnHordeOnWaypointChance"))
					{
						yield return new WaitForSeconds(1);
						GameEventManager.Current.HandleAction("helicopter_horde", null, entityPlayer, false, entityPlayer.blockPosStandingOn);
					}
				}
			}
		}

		/// <summary>
		/// Value holds a 0-based index straight into GetTargetList, while response IDs use a
		/// 1-based suffix. The price is recomputed here instead of being read from the response
		/// text.
		/// </summary>
		public static void Postfix(DialogActionTrader __instance, EntityPlayer player)
		{
			if (!__instance.ID.EqualsCaseInsensitive("teleportToTrader"))
			{
				return;
			}
			var targetList = ModUtils.GetTargetList(player);
			var traderIndex = int.Parse(__instance.Value);
			var target = targetList[traderIndex];
			Vector3 destinationPosition = target[0].ToVector3();
			Vector3 playerPosition = player.GetPosition();
			destinationPosition.y = 0f;
			playerPosition.y = 0f;
			float distance = (destinationPosition - playerPosition).magnitude;
			var radioHam = Block.GetBlockByName("radioHam");
			int price = radioHam.Properties.GetInt("TravelCostBase");
			price += (int)(distance / 100 * radioHam.Properties.GetInt("TravelCostPer100M"));
			price = (int)(price * (player.IsInTrader ? 1 : radioHam.Properties.GetFloat("TravelCostPersonalMultiplier")));
			price = (int)(price * (target[1] == Vector3i.one ? radioHam.Properties.GetFloat("TravelCostWaypointMultiplier") : 1));
			EntityPlayerLocal entityPlayerLocal = player as EntityPlayerLocal;
			ItemStack stack = new ItemStack(ItemClass.GetItem(TraderInfo.CurrencyItem), price);
			// The player must hold at least price units of the trader currency. Otherwise only a
			// tooltip and a denial sound follow, and nothing is removed.
			if (entityPlayerLocal.PlayerUI.xui.PlayerInventory.HasItem(stack))
			{
				Manager.PlayInsidePlayerHead("ui_trader_purchase");
				entityPlayerLocal.PlayerUI.xui.PlayerInventory.RemoveItem(stack);
				// The first move lands 2 blocks above the target's bounding box origin. The buff
				// added next hides and disables the radio for this player.
				var destinationI = new Vector3i(target[0] + Vector3i.up * 2f);
				player.Buffs.AddBuff("buffHelicopter", -1, true, false, -1f);
				GameManager.Instance.StartCoroutine(TeleportEntity(player, destinationI, 1f, price, target));
			}
			else
			{
				GameManager.ShowTooltip(entityPlayerLocal, Localization.Get("npcTeleportRadio_NotEnoughMoney"));
				Manager.PlayInsidePlayerHead("ui_denied");
			}


		}
	}

	[HarmonyPatch(typeof(XUiC_DialogRespondentName))]
	[HarmonyPatch("GetBindingValueInternal")]
	public class OverrideDialogRespondentName
	{
		/// <summary>
		/// Supplies the respondent name for the npcFastTravel dialog, which has no NPC to name;
		/// returning false skips the original getter.
		/// </summary>
		public static bool Prefix(XUiC_DialogRespondentName __instance, ref string value, string bindingName)
		{
			if (bindingName == "respondentname" && __instance.CurrentDialog != null && __instance.CurrentDialog.ID == "npcFastTravel")
			{
				value = Localization.Get("npcFastTravel");
				return false;
			}
			return true;
		}
	}

	[HarmonyPatch(typeof(DialogRequirementSkill))]
	[HarmonyPatch("CheckRequirement")]
	public class OverrideCheckRequirement
	{
		/// <summary>
		/// visited_traders passes when the destination count, including the map marker, is greater
		/// than Value, so a Value of 0 needs at least one destination.
		/// </summary>
		public static bool Prefix(ref bool __result, DialogRequirementSkill __instance, EntityPlayer player)
		{
			if (__instance.ID == "visited_traders")
			{
				int traderCount = ModUtils.GetTargetList(player).Count;
				__result = traderCount > Convert.ToInt32(__instance.Value);
				return false;
			}
			return true;
		}
	}

	[HarmonyPatch(typeof(XUiC_DialogWindowGroup))]
	[HarmonyPatch("OnOpen")]
	public class OverrideDialogWindowOnOpen
	{
		/// <summary>
		/// Runs in place of the window group's OnOpen only when the player's current ray hit is a
		/// radio block. It repeats the opening steps with no NPC owner and takes the dialog from
		/// the block's DialogID property. Any other target falls through to the original method.
		/// </summary>
		public static bool Prefix(XUiC_DialogWindowGroup __instance)
		{
			WorldRayHitInfo hitInfo = __instance.xui.playerUI.entityPlayer.HitInfo;
			if (hitInfo.bHitValid && hitInfo.hit.blockValue.Block is BlockFastTravelRadio)
			{
				// $FastTravelCost uses TravelCost inside a trader and TravelCostOutsideTrader
				// elsewhere; the updateRespawn patch resets it to TravelCost.
				__instance.xui.playerUI.entityPlayer.SetCVar("$FastTravelCost", Block.GetBlockByName("radioHam").Properties.GetInt(__instance.xui.playerUI.entityPlayer.IsInTrader ? "TravelCost" : "TravelCostOutsideTrader"));
				__instance.IsOpen = true;
				for (int i = 0; i < __instance.children.Count; i++)
				{
					__instance.children[i].OnOpen();
				}
				if (__instance.ViewComponent != null)
				{
					// A force-hidden view ends the open after the children are opened, skipping
					// camera and dialog setup.
					if (__instance.ViewComponent.ForceHide)
					{
						__instance.ViewComponent.IsVisible = false;
						return false;

					}
					if (!__instance.ViewComponent.IsVisible)
					{
						__instance.ViewComponent.IsVisible = true;
					}
				}
				__instance.xui.Dialog.DialogWindowGroup = __instance;
				__instance.xui.playerUI.entityPlayer.OverrideFOV = 30f;
				if (hitInfo.bHitValid && !hitInfo.hit.blockValue.isair)
				{
					// The camera is narrowed to a 30 degree FOV and aimed just below the radio's
					// transform, offset by Origin.position.
					__instance.xui.playerUI.entityPlayer.OverrideLookAt = ModUtils.GetLookAtPos(hitInfo, __instance.xui.playerUI.entityPlayer.world) + Origin.position;
				}
				__instance.xui.playerUI.windowManager.CloseIfOpen("windowpaging");
				__instance.xui.playerUI.windowManager.CloseIfOpen("toolbelt");
				__instance.CurrentDialog = Dialog.DialogList[hitInfo.hit.blockValue.Block.Properties.GetString("DialogID")];
				__instance.CurrentDialog.CurrentOwner = null;
				// The dialog restarts when there is no return statement or no current statement.
				// Otherwise it resumes at ReturnStatement and drops any child dialog, and the
				// return statement is cleared afterwards.
				if (__instance.xui.Dialog.ReturnStatement == "" || __instance.CurrentDialog.CurrentStatement == null)
				{
					__instance.CurrentDialog.RestartDialog(__instance.xui.playerUI.entityPlayer);
				}
				else if (__instance.xui.Dialog.ReturnStatement != "")
				{
					__instance.CurrentDialog.CurrentStatement = __instance.CurrentDialog.GetStatement(__instance.xui.Dialog.ReturnStatement);
					__instance.CurrentDialog.ChildDialog = null;
				}
				__instance.xui.Dialog.ReturnStatement = "";
				__instance.responseWindow.CurrentDialog = __instance.CurrentDialog;
				GameManager.Instance.SetToolTipPause(__instance.xui.playerUI.nguiWindowManager, true);
				return false;
			}
			return true;
		}
	}

	[HarmonyPatch(typeof(XUiC_DialogResponseList))]
	[HarmonyPatch("OnOpen")]
	public class OverrideResponseListOnOpen
	{
		/// <summary>
		/// Uses the same radio check as the window group: the list's children and view are opened
		/// here, and the original OnOpen does not run for the radio.
		/// </summary>
		public static bool Prefix(XUiC_DialogResponseList __instance)
		{
			WorldRayHitInfo hitInfo = __instance.xui.playerUI.entityPlayer.HitInfo;
			if (hitInfo.bHitValid && hitInfo.hit.blockValue.Block is BlockFastTravelRadio)
			{
				__instance.IsOpen = true;
				for (int i = 0; i < __instance.children.Count; i++)
				{
					__instance.children[i].OnOpen();
				}
				if (__instance.ViewComponent != null)
				{
					if (__instance.ViewComponent.ForceHide)
					{
						__instance.ViewComponent.IsVisible = false;
						return false;

					}
					if (!__instance.ViewComponent.IsVisible)
					{
						__instance.ViewComponent.OnOpen();
						__instance.ViewComponent.IsVisible = true;
					}
					return false;
				}
				return false;
			}
			return true;
		}
	}

	public class FastTravel : IModApi
	{
		public void InitMod(Mod _modInstance)
		{
			Log.Out(" Loading Patch: " + GetType().ToString());
			// The Harmony ID is this class's type name, and PatchAll applies every [HarmonyPatch]
			// class in this assembly.
			var harmony = new HarmonyLib.Harmony(GetType().ToString());
			harmony.PatchAll(Assembly.GetExecutingAssembly());
		}
	}

    [HarmonyPatch(typeof(XUiC_MapArea))]
    [HarmonyPatch("OnOpen")]
    public class OverrideMapAreaOnOpen
    {
        public static bool Prefix(XUiC_MapArea __instance)
        {
            // Returning false skips the trader map area's OnOpen inside the npcFastTravel dialog,
            // and the mapTraderQuests view below is handled the same way.
            if(__instance.ViewComponent.ID == "mapAreaTrader")
            {
                XUiC_DialogWindowGroup group = __instance.parent as XUiC_DialogWindowGroup;
                if(group != null)
                {
                    if(group.CurrentDialog != null && group.CurrentDialog.ID == "npcFastTravel")
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(XUiView))]
    [HarmonyPatch("OnOpen")]
    public class OverrideViewOnOpen
    {
        public static bool Prefix(XUiView __instance)
        {
            if(__instance != null && __instance.ID == "mapTraderQuests")
            {
                XUiC_DialogWindowGroup group = __instance.Controller.Parent as XUiC_DialogWindowGroup;
                if(group != null)
                {
                    if(group.CurrentDialog != null && group.CurrentDialog.ID == "npcFastTravel")
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }

	[HarmonyPatch(typeof(PlayerMoveController))]
	[HarmonyPatch("updateRespawn")]
	public class updateRespawn
	{
		/// <summary>
		/// After each updateRespawn call the displayed cost is reset to TravelCost.
		/// </summary>
		public static void Postfix(EntityPlayerLocal ___entityPlayerLocal)
		{
			var radioHam = Block.GetBlockByName("radioHam");
			___entityPlayerLocal.SetCVar("$FastTravelCost", radioHam.Properties.GetInt("TravelCost"));
		}
	}

	[HarmonyPatch(typeof(EntityPlayer))]
	[HarmonyPatch("onNewPrefabEntered")]
	public class onNewPrefabEntered
	{
		/// <summary>
		/// When a local player enters a trader-area prefab, it becomes a destination through the
		/// same ft_&lt;id&gt; CVar the radio sets; remote players are not flagged here.
		/// </summary>
		public static void Postfix(EntityPlayer __instance, PrefabInstance _prefabInstance)
		{
			if (_prefabInstance == null)
			{
				return;
			}
			if (_prefabInstance.prefab.bTraderArea)
			{
				EntityPlayerLocal entityPlayerLocal = __instance as EntityPlayerLocal;
				if (entityPlayerLocal != null)
				{
					entityPlayerLocal.SetCVar("ft_" + _prefabInstance.id, 1f);
				}
			}
		}
	}

}
