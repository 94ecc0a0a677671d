// Stand-in of 7 Days to Die (Assembly-CSharp), not the game: the world with its chunks, blocks and prefabs, and the
// GameManager whose gmUpdate is one frame. What a player would see or hear is printed with Log.Out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public struct Vector3i
{
    public int x, y, z;
    public Vector3i(int _x, int _y, int _z) { x = _x; y = _y; z = _z; }
    public Vector3i(Vector3 _v) : this((int)Math.Floor(_v.x), (int)Math.Floor(_v.y), (int)Math.Floor(_v.z)) { }
    public static readonly Vector3i zero = new Vector3i(), one = new Vector3i(1, 1, 1), up = new Vector3i(0, 1, 0);
    public Vector3 ToVector3() => new Vector3(x, y, z);
    public static implicit operator Vector3(Vector3i _v) => _v.ToVector3();
    public static Vector3i operator +(Vector3i _a, Vector3i _b) => new Vector3i(_a.x + _b.x, _a.y + _b.y, _a.z + _b.z);
    public static Vector3i operator *(Vector3i _a, float _f) => new Vector3i((int)(_a.x * _f), (int)(_a.y * _f), (int)(_a.z * _f));
    public static bool operator ==(Vector3i _a, Vector3i _b) => _a.x == _b.x && _a.y == _b.y && _a.z == _b.z;
    public static bool operator !=(Vector3i _a, Vector3i _b) => !(_a == _b);
    public override bool Equals(object _o) => _o is Vector3i v && v == this;
    public override int GetHashCode() => (x * 397 ^ y) * 397 ^ z;
}

public class WorldBase { }

public class World : WorldBase
{
    public const int ViewDistance = 2;
    public Dictionary<int, Entity> Entities = new Dictionary<int, Entity>();
    public List<ChunkCluster> ChunkClusters = new List<ChunkCluster> { new ChunkCluster() };
    readonly Dictionary<long, Chunk> stored = new Dictionary<long, Chunk>();

    public static int toChunkXZ(int _v) => _v >> 4;
    public static int toChunkY(int _v) => _v >> 8;
    public static Vector3i worldToBlockPos(Vector3 _pos) => new Vector3i(_pos);
    public static Vector3 blockToTransformPos(Vector3i _pos) => new Vector3(_pos.x + 0.5f, _pos.y, _pos.z + 0.5f);

    public Entity GetEntity(int _id) => Entities.TryGetValue(_id, out Entity e) ? e : null;
    public EntityPlayerLocal GetPrimaryPlayer() => Entities.Values.OfType<EntityPlayerLocal>().FirstOrDefault();
    public void SpawnEntityInWorld(Entity _entity) { _entity.world = this; Entities[_entity.entityId] = _entity; }

    public IChunk GetChunkSync(int _x, int _z) => ChunkClusters[0].GetChunkSync(_x, 0, _z);
    public IChunk GetChunkFromWorldPos(Vector3i _pos) => GetChunkSync(toChunkXZ(_pos.x), toChunkXZ(_pos.z));

    public PrefabInstance GetPOIAtPosition(Vector3 _worldPos, bool _checkTags = true) => GameManager.Instance.GetDynamicPrefabDecorator().GetDynamicPrefabs()
        .Find(p => new Rect(p.boundingBoxPosition.x, p.boundingBoxPosition.z, p.boundingBoxSize.x, p.boundingBoxSize.z).Contains(new Vector2(_worldPos.x, _worldPos.z)));

    // A chunk keeps its blocks while it is not loaded.
    Chunk storedChunk(int _x, int _z)
    {
        long key = WorldChunkCache.MakeChunkKey(_x, _z);
        if (!stored.TryGetValue(key, out Chunk chunk)) stored[key] = chunk = new Chunk { m_X = _x, m_Z = _z };
        return chunk;
    }

    public BlockValue GetBlock(Vector3i _pos) => storedChunk(toChunkXZ(_pos.x), toChunkXZ(_pos.z)).blocks.TryGetValue(_pos, out BlockValue b) ? b : default;

    public void SetBlockRPC(Vector3i _pos, BlockValue _blockValue)
    {
        Chunk chunk = storedChunk(toChunkXZ(_pos.x), toChunkXZ(_pos.z));
        chunk.blocks[_pos] = _blockValue;
        string index = _blockValue.Block.Properties.GetString("IndexName");
        if (index != "") chunk.IndexedBlocks.Add(index, new Vector3i(_pos.x & 15, _pos.y, _pos.z & 15));
        if (!_blockValue.Block.Properties.Values.ContainsKey("Model")) return;
        var ebcd = new BlockEntityData { bHasTransform = true, transform = new GameObject(_blockValue.Block.blockName).transform };
        ebcd.transform.position = blockToTransformPos(_pos);
        chunk.blockEntities[_pos] = ebcd;
        _blockValue.Block.OnBlockEntityTransformBeforeActivated(this, _pos, _blockValue, ebcd);
    }

    // Loads the chunks within ViewDistance of each player, who sees them on the map, and unloads the others.
    public void UpdateChunks()
    {
        Dictionary<long, Chunk> loaded = ChunkClusters[0].chunks;
        var wanted = new HashSet<long>();
        foreach (EntityPlayer player in Entities.Values.OfType<EntityPlayer>())
        {
            int cx = toChunkXZ((int)Math.Floor(player.position.x)), cz = toChunkXZ((int)Math.Floor(player.position.z));
            for (int x = cx - ViewDistance; x <= cx + ViewDistance; x++)
                for (int z = cz - ViewDistance; z <= cz + ViewDistance; z++)
                {
                    long key = WorldChunkCache.MakeChunkKey(x, z);
                    wanted.Add(key);
                    loaded[key] = storedChunk(x, z);
                    player.ChunkObserver.mapDatabase.chunks.Add(key);
                }
        }
        foreach (long key in loaded.Keys.Except(wanted).ToList())
        {
            loaded[key].OnUnload();
            loaded.Remove(key);
        }
    }
}

public static class WorldChunkCache { public static long MakeChunkKey(int _x, int _z) => ((long)_z << 32) | (uint)_x; }

public class ChunkCluster
{
    public Dictionary<long, Chunk> chunks = new Dictionary<long, Chunk>();
    public IChunk GetChunkSync(int _x, int _y, int _z) => chunks.TryGetValue(WorldChunkCache.MakeChunkKey(_x, _z), out Chunk c) ? c : null;
}

public interface IChunk
{
    Vector3i ChunkPos { get; }
    BlockEntityData GetBlockEntity(Vector3i _blockPos);
}

public class Chunk : IChunk
{
    public int m_X, m_Z;
    public Dictionary<Vector3i, BlockValue> blocks = new Dictionary<Vector3i, BlockValue>();
    public Dictionary<Vector3i, BlockEntityData> blockEntities = new Dictionary<Vector3i, BlockEntityData>();
    public DictionaryKeyList<string, Vector3i> IndexedBlocks = new DictionaryKeyList<string, Vector3i>();
    public Vector3i ChunkPos => new Vector3i(m_X, 0, m_Z);
    public BlockEntityData GetBlockEntity(Vector3i _blockPos) => blockEntities.TryGetValue(_blockPos, out BlockEntityData e) ? e : null;
    public Vector3i ToWorldPos(Vector3i _pos) => new Vector3i(m_X * 16 + _pos.x, _pos.y, m_Z * 16 + _pos.z);
    public void OnUnload() { }
}

public class DictionaryKeyList<TKey, TValue>
{
    readonly Dictionary<TKey, List<TValue>> dict = new Dictionary<TKey, List<TValue>>();
    public List<TValue> this[TKey _key] => dict.TryGetValue(_key, out List<TValue> list) ? list : null;
    public void Add(TKey _key, TValue _value) { if (!dict.ContainsKey(_key)) dict[_key] = new List<TValue>(); dict[_key].Add(_value); }
}

public interface IMapChunkDatabase { bool Contains(long _chunkKey); }
public class MapChunkDatabase : IMapChunkDatabase { public HashSet<long> chunks = new HashSet<long>(); public bool Contains(long _chunkKey) => chunks.Contains(_chunkKey); }
public class ChunkObserver { public MapChunkDatabase mapDatabase = new MapChunkDatabase(); }

public class Prefab { public string PrefabName; public bool bTraderArea; public string LocalizedName => Localization.Get(PrefabName); }
public class PrefabInstance { public int id; public Prefab prefab; public Vector3i boundingBoxPosition, boundingBoxSize; }
public class DynamicPrefabDecorator
{
    readonly List<PrefabInstance> prefabs = new List<PrefabInstance>();
    public List<PrefabInstance> GetDynamicPrefabs() => prefabs;
}

public class DynamicProperties
{
    public Dictionary<string, string> Values = new Dictionary<string, string>();
    public string GetString(string _name) => Values.TryGetValue(_name, out string v) ? v : "";
    public int GetInt(string _name) => int.TryParse(GetString(_name), out int v) ? v : 0;
    public float GetFloat(string _name) => float.TryParse(GetString(_name), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
}

public class Block
{
    public static Dictionary<string, Block> nameToBlock = new Dictionary<string, Block>();
    public string blockName;
    public DynamicProperties Properties = new DynamicProperties();
    public static Block GetBlockByName(string _blockName) => nameToBlock.TryGetValue(_blockName, out Block b) ? b : null;
    public virtual void OnBlockEntityTransformBeforeActivated(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, BlockEntityData _ebcd) { }
    public virtual string GetActivationText(WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing) => "";
    public virtual bool OnBlockActivated(string _commandName, WorldBase _world, int _clrIdx, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player) => false;
    public virtual BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing) => new BlockActivationCommand[0];
}

public class BlockActivate : Block
{
    public override string GetActivationText(WorldBase _world, BlockValue _blockValue, int _clrIdx, Vector3i _blockPos, EntityAlive _entityFocusing) => "Use " + Localization.Get(blockName);
}

public struct BlockValue { public Block Block; public bool isair => Block == null; }
public class BlockEntityData { public bool bHasTransform; public Transform transform; }

public struct BlockActivationCommand
{
    public string text, icon;
    public bool enabled;
    public BlockActivationCommand(string _text, string _icon, bool _enabled) { text = _text; icon = _icon; enabled = _enabled; }
}

public class NavObjectManager
{
    public static NavObjectManager Instance = new NavObjectManager();
    public List<(string className, Transform transform)> NavObjectList = new List<(string, Transform)>();
    public void RegisterNavObject(string _className, Transform _trackedTransform, string _overrideSprite, bool _hiddenOnCompass)
    {
        NavObjectList.Add((_className, _trackedTransform));
        Log.Out("Nav object " + _className + " at " + _trackedTransform.position);
    }
}

public class GameManager : MonoBehaviour
{
    public static GameManager Instance = new GameManager();
    public World World;
    public float unloadAssetsDuration;
    public List<ParticleEffect> SpawnedEffects = new List<ParticleEffect>();
    DynamicPrefabDecorator prefabDecorator;

    public DynamicPrefabDecorator GetDynamicPrefabDecorator() => prefabDecorator;

    // A new world with the local player (entity 1) at its origin.
    public void StartGame()
    {
        World = new World();
        prefabDecorator = new DynamicPrefabDecorator();
        SpawnedEffects.Clear();
        DismembermentManager.Instance = new DismembermentManager();
        World.SpawnEntityInWorld(new EntityPlayerLocal { entityId = 1 });
        World.UpdateChunks();
        Log.Out("Game started");
    }

    // One frame.
    public void gmUpdate()
    {
        Time.time += Time.deltaTime;
        StepCoroutines();
        foreach (Entity e in World.Entities.Values.ToList()) e.OnUpdateLive();
        World.UpdateChunks();
        DismembermentManager.Instance.Update();
        unloadAssetsDuration += Time.deltaTime;
        if (unloadAssetsDuration > 1200f)
        {
            unloadAssetsDuration = 0f;
            Log.Out("Unloading unused assets");
        }
    }

    public void SpawnParticleEffectClient(ParticleEffect _pe, int _entityThatCausedIt, bool _forceCreation, bool _worldSpawn) => spawn(_pe);
    public void SpawnParticleEffectServer(ParticleEffect _pe, int _entityThatCausedIt, bool _forceCreation, bool _worldSpawn) => spawn(_pe);
    void spawn(ParticleEffect _pe) { SpawnedEffects.Add(_pe); Log.Out($"Particle effect {_pe.debugName} at {_pe.pos}"); }

    public static void ShowTooltip(EntityPlayerLocal _player, string _text) => Log.Out("Tooltip: " + _text);
    public void SetToolTipPause(NGUIWindowManager _nguiWindowManager, bool _isPaused) { }
}

public class ParticleEffect
{
    public string debugName, soundName;
    public Vector3 pos;
    public ParticleEffect(string _name, Vector3 _pos, Quaternion _rot, float _lightValue, Color _color) : this(_name, _pos, _rot, _lightValue, _color, null, null) { }
    public ParticleEffect(string _name, Vector3 _pos, float _lightValue, Color _color, string _soundName, Transform _parentTransform, bool _OLDCreateColliders)
        : this(_name, _pos, Quaternion.identity, _lightValue, _color, _soundName, _parentTransform) { }
    public ParticleEffect(string _name, Vector3 _pos, Quaternion _rot, float _lightValue, Color _color, string _soundName, Transform _parentTransform) { debugName = _name; pos = _pos; soundName = _soundName; }
}

public class GameEventManager
{
    public static GameEventManager Current = new GameEventManager();
    public void HandleAction(string _name, EntityPlayer _requester, Entity _entity, bool _twitchActivated, Vector3 _targetPosition) => Log.Out($"Game event {_name} at {_targetPosition}");
}

public class ConnectionManager
{
    public static ConnectionManager Instance = new ConnectionManager();
    public ClientInfoCollection Clients = new ClientInfoCollection();
    public void SendPackage(NetPackage _package, bool _onlyClientsAttachedToAnEntity = false, int _attachedToEntityId = -1) => Log.Out("Sent " + _package.GetType().Name);
}

/// <summary>
/// In this stub any entity id gives a fresh ClientInfo, even one with no connected client, unlike
/// the game, where the collection returns the client attached to that entity or null when there is
/// none.
/// </summary>
public class ClientInfoCollection { public ClientInfo ForEntityId(int _entityId) => new ClientInfo(); }
public class ClientInfo { public void SendPackage(NetPackage _package) => ConnectionManager.Instance.SendPackage(_package); }
public abstract class NetPackage { }
public static class NetPackageManager { public static T GetPackage<T>() where T : NetPackage, new() => new T(); }
public class NetPackageCloseAllWindows : NetPackage { public int entityId; public NetPackageCloseAllWindows Setup(int _entityId) { entityId = _entityId; return this; } }
public class NetPackageTeleportPlayer : NetPackage { public Vector3 pos; public NetPackageTeleportPlayer Setup(Vector3 _pos) { pos = _pos; return this; } }

public static class Origin { public static Vector3 position; }
public static class Occludee { public static void Add(GameObject _go) { } }

public static class GameUtils
{
    public static Transform FindDeepChildActive(Transform _parent, string _name)
    {
        foreach (Transform child in _parent.children)
        {
            Transform found = child.name == _name ? child : FindDeepChildActive(child, _name);
            if (found != null) return found;
        }
        return null;
    }
}
