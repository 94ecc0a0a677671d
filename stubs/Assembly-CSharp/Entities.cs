// Stand-in of 7 Days to Die (Assembly-CSharp), not the game: entities, damage in the game's order of calls
// (DamageEntity -> damageEntityLocal -> CheckDismember -> ProcessDamageResponseLocal -> DismemberLimb -> SpawnLimbGore),
// dismembered parts, buffs and items.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public enum EnumBodyPartHit { None, Torso, Special, Head, LeftUpperArm, RightUpperArm, LeftUpperLeg, RightUpperLeg }
public enum EnumDamageTypes { Piercing, Bashing, Slashing }

public class DamageSource
{
    public EnumDamageTypes damageType;
    public EnumBodyPartHit bodyParts;
    public ItemValue AttackingItem;
    public int ownerEntityId = -1;
    public int getEntityId() => ownerEntityId;
}

public struct DamageResponse
{
    public DamageSource Source;
    public int Strength;
    public EnumBodyPartHit HitBodyPart;
    public bool Fatal, PainHit, Dismember, Critical;
}

public class BodyDamage { public EnumBodyPartHit bodyPartHit; public EnumDamageTypes damageType; }

public class Entity
{
    public int entityId;
    public World world;
    public Vector3 position;
    public Quaternion qrotation = Quaternion.identity;
    public bool isEntityRemote;
    public Transform RootTransform = new GameObject("Root").transform;
    public void SetPosition(Vector3 _pos) { position = _pos; RootTransform.position = _pos; }
    public Vector3 GetPosition() => position;
    /// <summary>
    /// In this stub the look vector is always world forward (0, 0, 1), whatever qrotation holds,
    /// unlike the game, where it follows the direction the entity is facing.
    /// </summary>
    public Vector3 GetLookVector() => new Vector3(0, 0, 1);
    public virtual void OnUpdateLive() { }
}

public class EntityAlive : Entity
{
    public int Health = 100, walkType;
    public float deathTime;
    public bool canDisintegrate, isDisintegrated, HasDeathAnim = true;
    public Block corpseBlock;
    public BodyDamage bodyDamage = new BodyDamage();
    public EModelBase emodel = new EModelBase();
    public EntityBuffs Buffs = new EntityBuffs();
    readonly Dictionary<string, float> cvars = new Dictionary<string, float>();

    // A model whose bones include Spine1 and Head.
    public EntityAlive()
    {
        emodel.avatarController = new AvatarController { entity = this };
        foreach (var (name, height) in new[] { ("Spine1", 1.2f), ("Head", 1.6f) })
        {
            Transform bone = new GameObject(name).transform;
            bone.parent = RootTransform;
            bone.localPosition = new Vector3(0, height, 0);
        }
    }

    public bool IsDead() => Health <= 0;
    public bool IsAlive() => !IsDead();
    public int GetWalkType() => walkType;
    public Vector3 getHeadPosition() => position + new Vector3(0, 1.6f, 0);
    public float GetCVar(string _name) => cvars.TryGetValue(_name, out float v) ? v : 0f;
    public void SetCVar(string _name, float _value) => cvars[_name] = _value;

    // A hit, as the attacking item deals it: the damage, then the impact effect where the body part was hit.
    public int DamageEntity(DamageSource _damageSource, int _strength, bool _criticalHit, float _impulseScale = 1f)
    {
        damageEntityLocal(_damageSource, _strength, _criticalHit, _impulseScale);
        Transform hit = GameUtils.FindDeepChildActive(RootTransform, _damageSource.bodyParts == EnumBodyPartHit.Head ? "Head" : "Spine1");
        GameManager.Instance.SpawnParticleEffectServer(new ParticleEffect("impact_metal_on_organic", hit.position, Quaternion.identity, 1f, Color.white), _damageSource.ownerEntityId, false, true);
        return _strength;
    }

    public void damageEntityLocal(DamageSource _damageSource, int _strength, bool _criticalHit, float _impulseScale)
    {
        var response = new DamageResponse { Source = _damageSource, Strength = _strength, HitBodyPart = _damageSource.bodyParts, Critical = _criticalHit,
            Fatal = IsAlive() && _strength >= Health, PainHit = IsAlive() && _strength < Health };
        CheckDismember(ref response);
        ProcessDamageResponseLocal(response);
    }

    // The game alone dismembers a head or limb on a critical hit.
    public void CheckDismember(ref DamageResponse _dmResponse) => _dmResponse.Dismember = _dmResponse.Critical && _dmResponse.HitBodyPart >= EnumBodyPartHit.Head;

    public void ProcessDamageResponseLocal(DamageResponse _dmResponse)
    {
        if (_dmResponse.PainHit) Log.Out($"Entity {entityId} pain hit");
        bodyDamage.bodyPartHit = _dmResponse.HitBodyPart;
        bodyDamage.damageType = _dmResponse.Source.damageType;
        Health = Math.Max(0, Health - _dmResponse.Strength);
        if (_dmResponse.Fatal)
        {
            deathTime = Time.time;
            isDisintegrated = canDisintegrate;
            Log.Out($"Entity {entityId} died" + (isDisintegrated ? " and disintegrated" : ""));
        }
        if (_dmResponse.Dismember) emodel.avatarController.DismemberLimb(bodyDamage, false);
    }

    // Five seconds after death the corpse goes, leaving its corpse block if it has one.
    public override void OnUpdateLive()
    {
        Buffs.Update();
        if (!(this is EntityPlayer) && IsDead() && Time.time > deathTime + 5f)
        {
            dropCorpseBlock();
            world.Entities.Remove(entityId);
        }
    }

    public Vector3i dropCorpseBlock()
    {
        if (corpseBlock == null) return Vector3i.zero;
        Vector3i pos = World.worldToBlockPos(position);
        world.SetBlockRPC(pos, new BlockValue { Block = corpseBlock });
        return pos;
    }
}

public class EntityEnemy : EntityAlive { public EntityEnemy() { emodel.avatarController = new AvatarZombieController { entity = this }; } }
public class EntityAnimal : EntityAlive { public EntityAnimal() { emodel.avatarController = new AvatarAnimalController { entity = this }; } }
public class EntityNPC : EntityAlive { public string EntityName, DialogID; }

public class EntityPlayer : EntityAlive
{
    public bool IsInTrader;
    public PrefabInstance prefab;
    public ChunkObserver ChunkObserver = new ChunkObserver();
    public Vector3i markerPosition;
    public WaypointCollection Waypoints = new WaypointCollection();
    public float lastTimeTraderStationChecked;
    public Vector3i blockPosStandingOn => World.worldToBlockPos(position - Vector3.up);

    public override void OnUpdateLive()
    {
        base.OnUpdateLive();
        PrefabInstance poi = world.GetPOIAtPosition(position);
        IsInTrader = poi != null && poi.prefab.bTraderArea;
        if (poi == prefab) return;
        prefab = poi;
        onNewPrefabEntered(poi);
    }

    public void onNewPrefabEntered(PrefabInstance _prefabInstance) { if (_prefabInstance != null) Log.Out("Entering " + _prefabInstance.prefab.LocalizedName); }
}

public class EntityPlayerLocal : EntityPlayer
{
    public LocalPlayerUI PlayerUI;
    public PlayerMoveController MoveController;
    public WorldRayHitInfo HitInfo = new WorldRayHitInfo();
    public float OverrideFOV;
    public Vector3 OverrideLookAt;
    public EntityPlayerLocal() { PlayerUI = new LocalPlayerUI(this); MoveController = new PlayerMoveController { entityPlayerLocal = this }; }
    public void TeleportToPosition(Vector3 _pos) { SetPosition(_pos); Log.Out("Teleported to " + _pos); }
    public void LookAt(Vector3i _blockPos) => HitInfo = new WorldRayHitInfo { bHitValid = true, hit = new HitInfoDetails { blockPos = _blockPos, pos = World.blockToTransformPos(_blockPos), blockValue = world.GetBlock(_blockPos) } };
    public override void OnUpdateLive() { base.OnUpdateLive(); MoveController.Update(); }
}

public class PlayerMoveController : MonoBehaviour
{
    public EntityPlayerLocal entityPlayerLocal;
    public void Update() { if (entityPlayerLocal.IsDead()) updateRespawn(); }
    void updateRespawn() { entityPlayerLocal.Health = 100; Log.Out("Respawned"); }
}

public class WorldRayHitInfo { public bool bHitValid; public HitInfoDetails hit; }
public struct HitInfoDetails { public Vector3 pos; public Vector3i blockPos; public BlockValue blockValue; public int clrIdx; }
public class Waypoint { public Vector3i pos; public bool bIsAutoWaypoint; }
public class WaypointCollection { public HashSetList<Waypoint> Collection = new HashSetList<Waypoint>(); }
public class HashSetList<T> { public List<T> list = new List<T>(); }

public class EModelBase { public AvatarController avatarController; }

public class AvatarController : MonoBehaviour
{
    public EntityAlive entity;
    public bool isCensored;

    public void DismemberLimb(BodyDamage _bodyDamage, bool restoreState)
    {
        if (isCensored) return;
        string bone = _bodyDamage.bodyPartHit.ToString();
        SpawnLimbGore(GameUtils.FindDeepChildActive(entity.RootTransform, bone) ?? entity.RootTransform, "Gore/" + bone, restoreState);
    }

    protected virtual Transform SpawnLimbGore(Transform parent, string path, bool restoreState) => null;

    protected static Transform makeGore(Transform _parent, string _path)
    {
        Transform gore = new GameObject(_path).transform;
        gore.parent = _parent;
        return gore;
    }
}

public class AvatarZombieController : AvatarController
{
    protected override Transform SpawnLimbGore(Transform parent, string path, bool restoreState) { RemoveLimb(parent, path); return makeGore(parent, path); }
    void RemoveLimb(Transform _parent, string _path) => DismembermentManager.Instance.parts.Add(new DismemberedPart { detachT = makeGore(_parent, _path) });
}

public class AvatarAnimalController : AvatarController
{
    protected override Transform SpawnLimbGore(Transform parent, string path, bool restoreState) => makeGore(parent, path);
}

public class DismemberedPart { public Transform detachT; public bool ReadyForCleanup; }

public class DismembermentManager
{
    public static DismembermentManager Instance = new DismembermentManager();
    public List<DismemberedPart> parts = new List<DismemberedPart>();
    public void Update() => parts.RemoveAll(p => { if (p.ReadyForCleanup) Object.Destroy(p.detachT); return p.ReadyForCleanup; });
}

public class BuffClass { public float DurationMax; }
public static class BuffManager { public static Dictionary<string, BuffClass> Buffs = new Dictionary<string, BuffClass>(); }

public class EntityBuffs
{
    readonly Dictionary<string, float> ends = new Dictionary<string, float>();
    public void AddBuff(string _name, int _instigatorId, bool _netSync, bool _isCritical, float _buffDuration)
    {
        ends[_name] = BuffManager.Buffs.TryGetValue(_name, out BuffClass buff) && buff.DurationMax > 0 ? Time.time + buff.DurationMax : float.MaxValue;
        Log.Out("Buff " + _name);
    }
    public bool HasBuff(string _name) => ends.ContainsKey(_name);
    public void Update() { foreach (string name in ends.Where(b => Time.time >= b.Value).Select(b => b.Key).ToList()) ends.Remove(name); }
}

public abstract class TagGroup { public abstract class Global : TagGroup { } }

public struct FastTags<T>
{
    HashSet<string> names;
    public static FastTags<T> Parse(string _tags) => new FastTags<T> { names = new HashSet<string>(_tags.Split(',')) };
    public bool Test_AnySet(FastTags<T> _other) => names != null && _other.names != null && names.Overlaps(_other.names);
}

public class ItemClass
{
    public string Name;
    public FastTags<TagGroup.Global> ItemTags;
    public bool HasAnyTags(FastTags<TagGroup.Global> _tags) => ItemTags.Test_AnySet(_tags);
    public static ItemValue GetItem(string _itemName) => new ItemValue { ItemClass = new ItemClass { Name = _itemName } };
}

public class ItemValue { public ItemClass ItemClass; }
public class ItemStack { public ItemValue itemValue; public int count; public ItemStack(ItemValue _itemValue, int _count) { itemValue = _itemValue; count = _count; } }
public class ItemAction { }
public class ItemActionDynamic : ItemAction { public EnumDamageTypes DamageType; }
public class DataItem<T> { public T Value; }
public class TraderInfo { public static string CurrencyItem = "casinoCoin"; }

namespace Audio
{
    public static class Manager { public static void PlayInsidePlayerHead(string _soundGroupName) => Log.Out("Sound " + _soundGroupName); }
}
