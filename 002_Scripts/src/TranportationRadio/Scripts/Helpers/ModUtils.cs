/*
 * Helpers shared by the fast-travel patches: building the destination list from ft_<prefab id>
 * CVars and the map marker, teleporting local or remote players, waiting on and searching the
 * chunks around a target, and finding the radio dialog's camera target. Each target is a
 * two-element array of position and size, and a size of Vector3i.one marks the map marker, which
 * has no bounds to search.
 */
using System.Collections.Generic;
using UnityEngine;

public static class ModUtils
{
	/// <summary>
	/// Falls back to the raw hit point when the chunk cluster or chunk is missing, or when the
	/// block entity is missing or has no transform. Otherwise it aims 0.25 below the transform
	/// along its own up axis.
	/// </summary>
	public static Vector3 GetLookAtPos(WorldRayHitInfo hitInfo, World _world)
	{
		ChunkCluster chunkCluster = _world.ChunkClusters[hitInfo.hit.clrIdx];
		if (chunkCluster == null)
		{
			return hitInfo.hit.pos;
		}
		IChunk chunkSync = chunkCluster.GetChunkSync(World.toChunkXZ(hitInfo.hit.blockPos.x), World.toChunkY(hitInfo.hit.blockPos.y), World.toChunkXZ(hitInfo.hit.blockPos.z));
		if (chunkSync == null)
		{
			return hitInfo.hit.pos;
		}
		BlockEntityData blockEntity = chunkSync.GetBlockEntity(hitInfo.hit.blockPos);
		if (blockEntity == null || !blockEntity.bHasTransform)
		{
			return hitInfo.hit.pos;
		}
		return blockEntity.transform.position + blockEntity.transform.up * -0.25f;
	}

	/// <summary>
	/// A remote player gets a close-all-windows package and a teleport package sent to their own
	/// connection, while a local player is handled directly. For a local player only, a price other
	/// than -1 adds a negative currency stack to the collected item list; the inventory was already
	/// debited by the caller.
	/// </summary>
	public static void DoTeleport(EntityPlayer entityPlayer, Vector3 position, int price = -1)
	{
		if (entityPlayer.isEntityRemote)
		{
			ConnectionManager.Instance.SendPackage(NetPackageManager.GetPackage<NetPackageCloseAllWindows>().Setup(entityPlayer.entityId), _onlyClientsAttachedToAnEntity: false, entityPlayer.entityId);
			ConnectionManager.Instance.Clients.ForEntityId(entityPlayer.entityId).SendPackage(NetPackageManager.GetPackage<NetPackageTeleportPlayer>().Setup(position));
		}
		else
		{
			(entityPlayer as EntityPlayerLocal).PlayerUI.windowManager.CloseAllOpenWindows();
			(entityPlayer as EntityPlayerLocal).TeleportToPosition(position);
			if(price != -1)
			{
				(entityPlayer as EntityPlayerLocal).PlayerUI.xui.CollectedItemList.AddItemStack(new ItemStack(ItemClass.GetItem(TraderInfo.CurrencyItem), -price));
			}
		}
	}

	/// <summary>
	/// Checks every chunk overlapping the box widened by one block on each side, and returns false
	/// at the first chunk not yet loaded. For the map marker, whose size is one, that covers x-1 to
	/// x+2 and z-1 to z+2.
	/// </summary>
	public static bool DestinationChunkLoaded(World _world, Vector3i _prefabPosition, Vector3i _prefabSize)
	{
		int minChunkX = World.toChunkXZ(_prefabPosition.x - 1);
		int maxChunkX = World.toChunkXZ(_prefabPosition.x + _prefabSize.x + 1);
		int minChunkZ = World.toChunkXZ(_prefabPosition.z - 1);
		int maxChunkZ = World.toChunkXZ(_prefabPosition.z + _prefabSize.z + 1);
		int chunkX = minChunkX;
		while (chunkX <= maxChunkX)
		{
			int chunkZ = minChunkZ;
			while (chunkZ <= maxChunkZ)
			{
				Chunk chunk = _world.GetChunkSync(chunkX, chunkZ) as Chunk;
				if (chunk == null)
				{
					return false;
				}
				chunkZ++;
			}
			chunkX++;
		}
		return true;
	}

	/// <summary>
	/// Scans the same chunk range, x outer and z inner, for blocks indexed as Helipad, and returns
	/// the first one whose x,z falls inside the prefab's rect, raised 1.5 above it. Unity's
	/// Rect.Contains includes the min edge and excludes the max edge. Vector3i.zero means nothing
	/// was found.
	/// </summary>
	public static Vector3i GetHelipadPosition(World _world, Vector3i _prefabPosition, Vector3i _prefabSize)
	{
		int minChunkX = World.toChunkXZ(_prefabPosition.x - 1);
		int maxChunkX = World.toChunkXZ(_prefabPosition.x + _prefabSize.x + 1);
		int minChunkZ = World.toChunkXZ(_prefabPosition.z - 1);
		int maxChunkZ = World.toChunkXZ(_prefabPosition.z + _prefabSize.z + 1);
		Rect rect = new Rect(_prefabPosition.x, _prefabPosition.z, _prefabSize.x, _prefabSize.z);
		int chunkX = minChunkX;
		while (chunkX <= maxChunkX)
		{
			int chunkZ = minChunkZ;
			while (chunkZ <= maxChunkZ)
			{
				Chunk chunk = _world.GetChunkSync(chunkX, chunkZ) as Chunk;
				if(chunk != null)
				{
					List<Vector3i> helipadBlocks = chunk.IndexedBlocks["Helipad"];
					if (helipadBlocks != null)
					{
						for (int i = 0; i < helipadBlocks.Count; i++)
						{
							Vector3 worldpos = chunk.ToWorldPos(helipadBlocks[i]).ToVector3();
							if (rect.Contains(new Vector2(worldpos.x, worldpos.z)))
							{
								return chunk.ToWorldPos(helipadBlocks[i] + Vector3i.up * 1.5f);
							}
						}
					}
				}
				chunkZ++;
			}
			chunkX++;
		}
		return Vector3i.zero;
	}

	/// <summary>
	/// Uses the same filter as GetTargetList: prefabs whose ft_&lt;id&gt; CVar equals 1, skipping
	/// the prefab the player is currently in.
	/// </summary>
	public static List<PrefabInstance> GetTraderList(EntityPlayer player)
	{
		List<PrefabInstance> returnlist = new List<PrefabInstance>();
		if (GameManager.Instance != null)
		{
			List<PrefabInstance> dynamicPrefabs = GameManager.Instance.GetDynamicPrefabDecorator()?.GetDynamicPrefabs();
			if (dynamicPrefabs != null)
			{
				foreach (PrefabInstance prefabInstance in dynamicPrefabs)
				{
					if (player.prefab != prefabInstance && player.GetCVar("ft_" + prefabInstance.id) == 1)
					{
						returnlist.Add(prefabInstance);
					}
				}
			}
		}
		return returnlist;
	}

	public static List<Vector3i[]> GetTargetList(EntityPlayer player)
	{
		List<Vector3i[]> returnlist = new List<Vector3i[]>();
		if (GameManager.Instance != null)
		{
			List<PrefabInstance> dynamicPrefabs = GameManager.Instance.GetDynamicPrefabDecorator()?.GetDynamicPrefabs();
			if (dynamicPrefabs != null)
			{
				foreach (PrefabInstance prefabInstance in dynamicPrefabs)
				{
					if (player.prefab != prefabInstance && player.GetCVar("ft_" + prefabInstance.id) == 1)
					{
						returnlist.Add(new Vector3i[2] { prefabInstance.boundingBoxPosition, prefabInstance.boundingBoxSize });
					}
				}
			}
			// The map marker is added last, and only when it is set and its chunk is in the
			// player's map database, so trader entries keep their indices ahead of it.
			IMapChunkDatabase mapDatabase = player.ChunkObserver.mapDatabase;
			bool hasMarker = player.markerPosition != Vector3i.zero && mapDatabase.Contains(WorldChunkCache.MakeChunkKey(World.toChunkXZ(player.markerPosition.x), World.toChunkXZ(player.markerPosition.z)));
			if (hasMarker)
			{
				returnlist.Add(new Vector3i[2] { player.markerPosition, Vector3i.one });
			}
		}
		return returnlist;
	}
}
