/*
 * Harmony patches that change how killed and damaged creatures are dismembered, gibbed and
 * bloodied, driven by a JSON config read at mod init, at game start and by the moregore console
 * command. ZombieGore holds the shared static state. That state is the config, kill flags reset
 * per damage response in ProcessDamageResponseLocalPrefix and read by the particle and limb-gore
 * patches, and two per-chunk dictionaries tracking spawned blood spill objects and the block
 * positions they occupy. Those dictionaries are created in StartGame_Postfix, filled by
 * BloodSpillEffect, trimmed by per-chunk and total limits, and emptied on chunk unload or by
 * clearAllBloodSplats. Smaller classes retag weapon damage types, stop disintegration, cap
 * dismembered parts, hold back the asset unload timer and set corpse damage from guns.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;
using Newtonsoft.Json;

[HarmonyPatch]
public class ZombieGore
{
    /// <summary>
    /// Set by loadConfig from InitMod and again from StartGame_Postfix; the patches read it without
    /// null checks.
    /// </summary>
    public static ModConfig config;

    public static bool vehicleKill = false;
    /// <summary>
    /// Reset for each local damage response and set for a close-range player kill, so it reflects
    /// the most recently processed hit when later particle and gore patches read it.
    /// </summary>
    public static bool closeRangeKill = false;
    /// <summary>
    /// Read by SpawnLimbGorePostfix to choose which gore branch runs.
    /// </summary>
    public static bool shotgunKill = false;
    public static bool headExplode = false;

    /// <summary>
    /// Returning false skips the game's own dismember decision and keeps the Dismember value set
    /// here; returning true lets the original decide.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EntityAlive), "CheckDismember")]
    public static bool CheckDismemberPrefix(EntityAlive __instance, ref DamageResponse _dmResponse)
    {
        // Torso, Special and None hits go to the original logic untouched.
        if (_dmResponse.HitBodyPart == EnumBodyPartHit.Torso ||
        _dmResponse.HitBodyPart == EnumBodyPartHit.Special ||
        _dmResponse.HitBodyPart == EnumBodyPartHit.None) return true;

        if (__instance.IsDead())
        {
            _dmResponse.Dismember = true;
            return false;
        }

        if (__instance.canDisintegrate || __instance.isDisintegrated)
        {
            _dmResponse.Dismember = false;
            return false;
        }

        // Only killing blows, where strength is at least current health, with a known source reach
        // the weapon tag check.
        if (_dmResponse.Source != null && _dmResponse.Strength >= __instance.Health)
        {
            if (_dmResponse.Source.AttackingItem != null && _dmResponse.Source.AttackingItem.ItemClass != null)
            {
                // Since && binds tighter than ||, this holds for a boomstick weapon when
                // shotgunDismember is on, or for a demolitions weapon carrying none of the machine
                // gunner, gunslinger, boomstick or dead eye tags; either case cancels
                // dismemberment.
                if (config.shotgunDismember == true && _dmResponse.Source.AttackingItem.ItemClass.HasAnyTags(FastTags<TagGroup.Global>.Parse("perkBoomstick") ) ||
                 (_dmResponse.Source.AttackingItem.ItemClass.HasAnyTags(FastTags<TagGroup.Global>.Parse("perkDemolitionsExpert")) &&
                !_dmResponse.Source.AttackingItem.ItemClass.HasAnyTags(FastTags<TagGroup.Global>.Parse("perkMachineGunner")) &&
                !_dmResponse.Source.AttackingItem.ItemClass.HasAnyTags(FastTags<TagGroup.Global>.Parse("perkGunslinger")) &&
                !_dmResponse.Source.AttackingItem.ItemClass.HasAnyTags(FastTags<TagGroup.Global>.Parse("perkBoomstick")) &&
                !_dmResponse.Source.AttackingItem.ItemClass.HasAnyTags(FastTags<TagGroup.Global>.Parse("perkDeadEye"))))
                {
                    _dmResponse.Dismember = false;
                    return false;
                }
            }
        }
        // Other killing blows dismember, except a non-bashing head hit on an entity with an even
        // id: id 42 keeps its head, id 43 loses it, splitting such head kills by entity id parity.
        if (config.killingBlowDismember == true && _dmResponse.Strength >= __instance.Health)
        {
            if (_dmResponse.Source != null && _dmResponse.Source.damageType != EnumDamageTypes.Bashing && _dmResponse.HitBodyPart == EnumBodyPartHit.Head && __instance.entityId % 2 == 0)
                _dmResponse.Dismember = false;
            else
                _dmResponse.Dismember = true;
            return false;
        }
        // Non-fatal limb hits fall through to the original method.
        return true;
    }

    /// <summary>
    /// DismemberLimb reads the part to remove from bodyDamage.bodyPartHit, so each part is set in
    /// turn before the call to strip the head and all four upper limbs. The earlier hit part is
    /// restored afterwards for code that reads it later.
    /// </summary>
    public static void ExplodeBody(EntityAlive __instance)
    {
        EnumBodyPartHit previousHit = __instance.bodyDamage.bodyPartHit;
        __instance.HasDeathAnim = false;

        //just explode with DismemberLimb method
        __instance.bodyDamage.bodyPartHit = EnumBodyPartHit.Head;
        __instance.emodel.avatarController.DismemberLimb(__instance.bodyDamage, false);

        __instance.bodyDamage.bodyPartHit = EnumBodyPartHit.LeftUpperArm;
        __instance.emodel.avatarController.DismemberLimb(__instance.bodyDamage, false);

        __instance.bodyDamage.bodyPartHit = EnumBodyPartHit.RightUpperArm;
        __instance.emodel.avatarController.DismemberLimb(__instance.bodyDamage, false);

        __instance.bodyDamage.bodyPartHit = EnumBodyPartHit.LeftUpperLeg;
        __instance.emodel.avatarController.DismemberLimb(__instance.bodyDamage, false);

        __instance.bodyDamage.bodyPartHit = EnumBodyPartHit.RightUpperLeg;
        __instance.emodel.avatarController.DismemberLimb(__instance.bodyDamage, false);

        //reset to previous
        __instance.bodyDamage.bodyPartHit = previousHit;
    }


    /// <summary>
    /// A null result means no gore object was spawned, so no particle is played; otherwise an
    /// organic burst is played client-side at the gore position.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(AvatarAnimalController), "SpawnLimbGore")]
    [HarmonyPatch(new Type[] { typeof(Transform), typeof(string), typeof(bool) })]
    public static void SpawnLimbGoreAnimalPostfix(Transform __result, string path)
    {
        if (__result != null)
            GameManager.Instance.SpawnParticleEffectClient(new ParticleEffect("blockdestroy_organic", __result.position, Quaternion.identity, 1f, Color.white), -1, false, false);
    }

    /// <summary>
    /// Plays two organic destroy effects server-side when an animal or enemy drops a corpse block.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(EntityAlive), "dropCorpseBlock")]
    public static void dropCorpseBlock(Vector3i __result, EntityAlive __instance)
    {
        if (!config.corpseDespawnGoreEffect) return;
        if (__instance is EntityAnimal || __instance is EntityEnemy)
        {
            Vector3 pos;
            // A zero block position is treated as no block placed, so the effect goes 0.3 above
            // the entity; otherwise it goes 0.5 above the block's transform position.
            if (__result == Vector3i.zero) pos = __instance.position + new Vector3(0, 0.3f, 0);
            else pos = World.blockToTransformPos(__result) + new Vector3(0f, 0.5f, 0f);
            GameManager.Instance.SpawnParticleEffectServer(new ParticleEffect("blockdestroy_organic", pos, Quaternion.identity, 1f, Color.white), -1, false, true);
            GameManager.Instance.SpawnParticleEffectServer(new ParticleEffect("blockdestroy_organic", pos, 1f, Color.white, "organicdestroy4", null, false), -1, false, true);
        }
    }

    /// <summary>
    /// Prefab loaded in InitMod; while null, BloodSpillEffect returns at once.
    /// </summary>
    public static GameObject BloodSpill;
    /// <summary>
    /// Spawned spill objects per chunk position in spawn order; index 0 is the oldest and is what
    /// the limit checks destroy.
    /// </summary>
    public static Dictionary<Vector3i, List<GameObject>> BloodSpilledList;
    /// <summary>
    /// Block positions already holding a splat, keyed by chunk, allowing one splat per block.
    /// Entries are removed only by chunk unload or clearAllBloodSplats, not when the limits destroy
    /// an object, so a trimmed block stays marked.
    /// </summary>
    public static Dictionary<Vector3i, List<Vector3i>> BloodSplatterPositionList;

    /// <summary>
    /// Destroys every tracked splat of the unloading chunk and clears both of its lists; the
    /// chunk's keys remain with empty lists.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(Chunk), "OnUnload")]
    public static void OnUnload(int ___m_X, int ___m_Z, Chunk __instance)
    {
        if (BloodSpilledList.ContainsKey(__instance.ChunkPos) && BloodSpilledList[__instance.ChunkPos].Count > 0)
        {
            // Unity's overloaded null test skips objects already destroyed elsewhere.
            for (int i = 0; i < BloodSpilledList[__instance.ChunkPos].Count; i++)
                if (BloodSpilledList[__instance.ChunkPos][i] != null) GameObject.Destroy(BloodSpilledList[__instance.ChunkPos][i]);

            BloodSpilledList[__instance.ChunkPos].Clear();
            BloodSplatterPositionList[__instance.ChunkPos].Clear();
        }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(GameManager), "StartGame")]
    public static void StartGame_Postfix()
    {
        // New dictionaries on each game start drop splat records left from a previous session.
        BloodSpilledList = new Dictionary<Vector3i, List<GameObject>>();
        BloodSplatterPositionList = new Dictionary<Vector3i, List<Vector3i>>();

        loadConfig();
    }

    /// <summary>
    /// Reads config.json beside the mod assembly, or writes the defaults there when it is missing,
    /// and returns the file text so the reload command can print it. Json.NET sets only the keys
    /// present, so a file lacking a field leaves that field at its ModConfig default.
    /// </summary>
    public static string loadConfig()
    {
        string modPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        string cfgFile = Path.Combine(modPath, "config.json");
        if (!File.Exists(cfgFile))
        {
            config = new ModConfig();
            File.WriteAllText(cfgFile, JsonConvert.SerializeObject(config, Newtonsoft.Json.Formatting.Indented));
        }
        else
        {
            config = JsonConvert.DeserializeObject<ModConfig>(File.ReadAllText(cfgFile));
        }
        return File.ReadAllText(cfgFile);
    }

    /// <summary>
    /// Time of the last spill, used to allow at most one spill every half second across all
    /// entities.
    /// </summary>
    public static float lastBloodSpillTime = 0f;

    /// <summary>
    /// Attaches a spill prefab instance to the entity's bone, then enforces the per-chunk and total
    /// limits on tracked splats.
    /// </summary>
    public static void BloodSpillEffect(EntityAlive __instance)
    {
        if (BloodSpill == null || !config.BloodSpillEffectEnabled) return;
        if (__instance == null || __instance.RootTransform == null || __instance.world == null) return;
        // With the previous spill at 9.9 and the current time 10.2, the 0.3 gap is under 0.5 and
        // nothing spawns.
        if (Time.time - lastBloodSpillTime < 0.5f) return;
        lastBloodSpillTime = Time.time;

        // Head hits attach to the Head bone and any other part to Spine1, found by a deep child
        // search from the root transform.
        string hit = "Spine1";
        if (__instance.bodyDamage.bodyPartHit == EnumBodyPartHit.Head) hit = "Head";

        Vector3i blockPos = World.worldToBlockPos(__instance.position);
        IChunk chunk = __instance.world.GetChunkFromWorldPos(blockPos);
        if (chunk == null) return;

        if (!BloodSplatterPositionList.ContainsKey(chunk.ChunkPos))
        {
            BloodSplatterPositionList.Add(chunk.ChunkPos, new List<Vector3i>());
        }
        if (!BloodSplatterPositionList[chunk.ChunkPos].Contains(blockPos)) // if there is no blood in this position
        {
            // The position is recorded before instantiating, so the block counts as used even if
            // no object results.
            BloodSplatterPositionList[chunk.ChunkPos].Add(blockPos); //add block to blodSpillPos list

            GameObject go = GameObject.Instantiate(BloodSpill);
            if (go == null) return;

            go.transform.name = "BloodSpill";
            // Parenting to the bone makes the spill follow the body; zero local position puts it
            // at the bone origin.
            go.transform.parent = GameUtils.FindDeepChildActive(__instance.RootTransform, hit);
            go.transform.localRotation = __instance.qrotation;
            go.transform.localPosition = Vector3.zero;
            ParticleSystem[] particleSystems = go.transform.GetComponentsInChildren<ParticleSystem>();
            // The config value is assigned directly as the start size of the fifth particle system
            // in the prefab's hierarchy, not multiplied.
            if (particleSystems != null) particleSystems[4].startSize = config.BloodSplatSizeMultipler;

            if (!BloodSpilledList.ContainsKey(chunk.ChunkPos))
            {
                BloodSpilledList.Add(chunk.ChunkPos, new List<GameObject>());
            }


            BloodSpilledList[chunk.ChunkPos].Add(go);
            Occludee.Add(go);

            // With the default limit of 15, adding a 16th object in a chunk destroys its oldest,
            // keeping the count at 15.
            if (BloodSpilledList[chunk.ChunkPos].Count > config.BloodSplatLimitPerChunk) // if there is too many blood for single chunk - destroy old blood
            {
                GameObject.Destroy(BloodSpilledList[chunk.ChunkPos][0]);
                BloodSpilledList[chunk.ChunkPos].RemoveAt(0);
            }

            // The total across all chunks is recounted on every new splat.
            int totalBloodCount = 0;
            foreach (var bloodGoList in BloodSpilledList)
            {
                totalBloodCount += bloodGoList.Value.Count;
            }

            // With the default total of 40, a 41st splat removes the oldest object from the first
            // other chunk in dictionary order that has any; the current chunk is skipped, and the
            // return stops after a single removal.
            if (totalBloodCount > config.BloodSplatLimitTotal) // if there are too many blood splats - destroy first from list
            {
                foreach (var bloodGoList in BloodSpilledList)
                {
                    if (bloodGoList.Key != chunk.ChunkPos && bloodGoList.Value.Count > 0) //allow destroy only one blood
                    {
                        GameObject.Destroy(bloodGoList.Value[0]);
                        bloodGoList.Value.RemoveAt(0);
                        return;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Destroys all tracked splats and empties both per-chunk lists while keeping their keys. The
    /// count excludes objects already destroyed, and it is 0 before the first game start, while the
    /// dictionary is still null.
    /// </summary>
    public static int clearAllBloodSplats()
    {
        int removedCount = 0;
        if (BloodSpilledList == null) return removedCount;
        foreach (var bloodGoList in BloodSpilledList)
        {
            for (int i = 0; i < bloodGoList.Value.Count; i++)
                if (bloodGoList.Value[i] != null){
                    GameObject.Destroy(bloodGoList.Value[i]);
                    removedCount++;
                }
            bloodGoList.Value.Clear();
        }
        foreach (var positionList in BloodSplatterPositionList)
        {
            positionList.Value.Clear();
        }
        return removedCount;
    }

    /// <summary>
    /// Returns false for error messages containing the unknown particle effect text and true for
    /// the rest; under Harmony's prefix rules false skips the original logging call.
    /// </summary>
    [HarmonyPatch(typeof(Log), "Error")]
    [HarmonyPatch(new Type[] { typeof(string) })]
    public static bool PreventErrorSpam(string _txt)
    {
        return !_txt.Contains("Unknown particle effect");
    }

    /// <summary>
    /// Cached motion blur video option, refreshed when video options are applied.
    /// </summary>
    public static bool motionBlurEnabled = false;

    [HarmonyPatch(typeof(XUiC_OptionsVideo), "applyChanges")]
    public static void ApplyChangesPostfix()
    {
        try
        {
            // Unboxing throws if the stored preference is null or not a bool, and the catch turns
            // that into false.
            motionBlurEnabled = (bool)GamePrefs.GetObject(EnumGamePrefs.OptionsGfxMotionBlur);
        }
        catch (Exception)
        {
            motionBlurEnabled = false;
        }
    }


    /// <summary>
    /// Logs as a warning each force vector passed to this Rigidbody overload.
    /// </summary>
    [HarmonyPatch(typeof(Rigidbody), "AddForce")]
    [HarmonyPatch(new Type[] { typeof(Vector3), typeof(ForceMode) })]
    public static void AddForcePostfix(Vector3 force)
    {
        ModLogger.warn("AddForce: " + force);
    }

    /// <summary>
    /// Logs as a warning each torque vector passed to this Rigidbody overload.
    /// </summary>
    [HarmonyPatch(typeof(Rigidbody), "AddTorque")]
    [HarmonyPatch(new Type[] { typeof(Vector3), typeof(ForceMode) })]
    public static void AddTorquePostfix(Vector3 torque)
    {
        ModLogger.warn("AddTorque: " + torque);
    }


    /// <summary>
    /// Replaces the damage type passed to ActivateDetachableLimbs with slashing.
    /// </summary>
    [HarmonyPatch(typeof(AvatarZombieController), "ActivateDetachableLimbs")]
    public static void ActivateDetachableLimbsPrefix(ref EnumDamageTypes damageType)
    {
        damageType = EnumDamageTypes.Slashing;
    }

    /// <summary>
    /// For body damage flag 1 only, throws the newest dismembered part with an impulse of 2.5
    /// against the entity's look direction plus 2.5 upward; a look vector of (0,0,1) gives (0, 2.5,
    /// -2.5).
    /// </summary>
    [HarmonyPatch(typeof(AvatarZombieController), "ActivateDetachableLimbs")]
    public static void ActivateDetachableLimbsPostfix(uint bodyDamageFlag, Transform partT, AvatarZombieController __instance)
    {
        if (bodyDamageFlag != 1u) return;

        var dm = DismembermentManager.Instance;
        if (dm != null)
        {
            // The last entry in the manager's parts list is taken as the part just detached.
            Transform detachT = dm.parts[dm.parts.Count - 1].detachT;
            if (detachT)
            {
                Rigidbody rigidbody = detachT.GetComponentInChildren<Rigidbody>();
                if (rigidbody) rigidbody.AddForce((__instance.entity.GetLookVector() * -2.5f) + (Vector3.up * 2.5f), ForceMode.Impulse);
            }
        }
    }


    /// <summary>
    /// Clears the close-range and head-explode flags before each local damage response. A fatal hit
    /// on a living entity whose source is the local player then sets the close-range flag within 2
    /// units and spawns a blood spill. Other sources return with the flags cleared.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EntityAlive), "ProcessDamageResponseLocal")]
    public static void ProcessDamageResponseLocalPrefix(ref DamageResponse _dmResponse, EntityAlive __instance)
    {
        if (__instance.GetWalkType() == 21) _dmResponse.PainHit = false; //fix for crawling zombies
        closeRangeKill = false;
        headExplode = false;
        EntityPlayerLocal ep;

        if (!__instance.IsDead() && _dmResponse.Fatal && _dmResponse.Source != null)
        {
            ep = __instance.world.GetEntity(_dmResponse.Source.getEntityId()) as EntityPlayerLocal;
            if (ep == null) return;

            // The test is strict: 1.5 units counts as close range and 2.0 does not.
            if (Vector3.Distance(ep.position, __instance.position) < 2f)
                closeRangeKill = true;
            if (closeRangeKill) BloodSpillEffect(__instance);
        }
    }

    /// <summary>
    /// Rewrites the constructor's name argument, so an organic impact effect becomes blood_vehicle
    /// when spray is enabled, the hit was not a close-range kill, half a second has passed since
    /// the last swap, and the primary player's head is over 1 unit away. The constructor still runs
    /// afterwards, since true is returned on every path.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ParticleEffect))]
    [HarmonyPatch(MethodType.Constructor)]
    [HarmonyPatch(new Type[] { typeof(string), typeof(Vector3), typeof(Quaternion), typeof(float), typeof(Color), typeof(string), typeof(Transform) })]

    public static bool ParticleEffect_Prefix(ref string _name, Vector3 _pos)
    {
        // Only names containing both impact_ and _on_organic are considered.
        if (!_name.Contains("impact_") || !_name.Contains("_on_organic")) return true;

        if (config.bloodSprayOnHit && !closeRangeKill)
        {
            if (Time.time - lastBloodParticleTime > 0.5f)
            {
                // With no primary player dist stays 0, which fails the over-1 test, so no swap
                // happens.
                float dist = 0f;
                EntityPlayerLocal player = null;
                if (GameManager.Instance != null && GameManager.Instance.World != null)
                    player = GameManager.Instance.World.GetPrimaryPlayer();

                if (player != null)
                    dist = Vector3.Distance(player.getHeadPosition(), _pos);

                if (dist > 1f)
                {
                    _name = "blood_vehicle";
                    lastBloodParticleTime = Time.time;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Throttle timestamp for the spray swap, kept separate from the spill throttle.
    /// </summary>
    public static float lastBloodParticleTime = 0f;

    /// <summary>
    /// After a limb comes off an entity that is already dead, the newest part in the dismemberment
    /// manager is marked ready for cleanup.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(AvatarController), "DismemberLimb")]
    public static void DismemberLimbPostfix(AvatarZombieController __instance)
    {
        if (__instance.entity != null && __instance.entity.IsDead()) //try to disable physics so it won't lag for a while
        {
            var dm = DismembermentManager.Instance;
            if (dm != null && dm.parts.Count > 0) dm.parts[dm.parts.Count - 1].ReadyForCleanup = true;

        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(AvatarController), "DismemberLimb")]
    public static void DismemberLimbPrefix(AvatarZombieController __instance, ref BodyDamage _bodyDamage)
    {
        if (__instance.entity != null)
        {
            __instance.isCensored = false;

            if (__instance.entity.IsDead())
            {
                _bodyDamage.damageType = EnumDamageTypes.Bashing;
            }
        }
    }


    [HarmonyPostfix]
    [HarmonyPatch(typeof(AvatarZombieController), "SpawnLimbGore")]
    public static void SpawnLimbGorePostfix(Transform __result, string path, AvatarZombieController __instance)
    {
        if (__result == null || __instance.entity == null) return;

        if (!shotgunKill)
        {
            if (!path.Contains("/Head") || headExplode || __instance.entity.IsDead())
                GameManager.Instance.SpawnParticleEffectClient(new ParticleEffect("blockdestroy_organic", __result.position, Quaternion.identity, 1f, Color.white), -1, false, false);

        }
        
        else if (shotgunKill && !closeRangeKill && config.shotgunGibs)
        {
            if (path.Contains("/Head"))
                GameManager.Instance.SpawnParticleEffectClient(new ParticleEffect("blockdestroy_organic", __result.position, Quaternion.identity, 1f, Color.white), -1, false, false);
        }
    }

    }

/// <summary>
/// Entry point: applies every Harmony patch in this assembly and loads the config so
/// BloodSpillEffectEnabled is known. It then loads the spill prefab from this mod's folder, or
/// failing that from a folder named BloodSpillEffect.
/// </summary>
public class _Init : IModApi
{
    public void InitMod(Mod _modInstance)
    {
        new Harmony("solsaLin-MoreGore").PatchAll(Assembly.GetExecutingAssembly());

        ZombieGore.loadConfig(); //cfg file for resources

        if (ZombieGore.config.BloodSpillEffectEnabled)
        {
            ZombieGore.BloodSpill = DataLoader.LoadAsset<GameObject>("#@modfolder(" + _modInstance.Name + "):Resources/BloodSpill.unity3d?Blood_spill_E", false);
            // If both loads fail, BloodSpill stays null and only the warning below shows it.
            if (ZombieGore.BloodSpill == null)
                ZombieGore.BloodSpill = DataLoader.LoadAsset<GameObject>("#@modfolder(BloodSpillEffect):Resources/BloodSpill.unity3d?Blood_spill_E", false);
            if (ZombieGore.BloodSpill == null)
                Log.Warning("Warning! Blood spill effect enabled in config, but no BloodSpill.unity3d found in mod's Resources folder!\nYou need to download Blood Spill Effect mod or resources manually!");
        }
    }
}

/// <summary>
/// Defaults written to config.json when the file is missing; field names serve as the JSON keys.
/// </summary>
public class ModConfig
{
    public bool killingBlowDismember = true;
    public bool shotgunDismember = true;
    public bool bloodSprayOnHit = true; //small spray when hit
    public bool corpseDespawnGoreEffect = true;
    /// <summary>
    /// Used as an absolute particle start size in BloodSpillEffect.
    /// </summary>
    public float BloodSplatSizeMultipler = 5f;
    public int BloodSplatLimitPerChunk = 15; //if there is too many splats in one chunk, old will despawn so game won't lag
    public int BloodSplatLimitTotal = 40; //if there is too many splats, old will despawn so game won't lag
    public bool BloodSpillEffectEnabled = true; //close range splats from Blood Spill Effect
    public bool BloodSplatsStay = true;
    public bool shotgunGibs = true;
}

public static class ModLogger
{
    /// <summary>
    /// Thin wrappers over the game log for warnings and plain output.
    /// </summary>
    public static void warn(string text) { Log.Warning(text); }

    public static void log(string text) { Log.Out(text); }
}

/// <summary>
/// Console command moregore: clear destroys all splats, and reload clears them and re-reads the
/// config. Anything else, including extra arguments, prints help, the config file and the live
/// splat count.
/// </summary>
public class MoreGoreCMD : ConsoleCmdAbstract
{
    public static readonly string DESC = "\nMoreGore - available commands: \nreload - reload config \nclear - clear all blood splats";

    public override string[] GetCommands() => new string[] { "moregore" };

    public override bool IsExecuteOnClient => false;

    public override bool AllowedInMainMenu => true;

    public override string GetDescription() => DESC;

    public override string GetHelp() => DESC;

    public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
    {
        if (_params.Count == 1 && (_params[0] == "reload" || _params[0] == "clear"))
        {
            if (_params[0] == "clear")
            {
                var removedCount = ZombieGore.clearAllBloodSplats();
                Log.Out("Blood splats removed: " + removedCount);
            }

            if (_params[0] == "reload")
            {
                // Splats are cleared before re-reading, so none remain tracked under the old
                // limits.
                ZombieGore.clearAllBloodSplats();
                var str = ZombieGore.loadConfig();
                Log.Out("Config reloaded!\n" + str);
            }
        }
        else
        {
            Log.Out(DESC);
            // Reads the file directly, so this shows its current text, which can differ from the
            // loaded config if the file was edited since the last load.
            Log.Out("\nCurrent config:\n" + File.ReadAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "config.json")));

            int currentBloodSplats = 0;
            if (ZombieGore.BloodSpilledList != null)
            {
                foreach (var bloodGoList in ZombieGore.BloodSpilledList)
                {
                    currentBloodSplats += bloodGoList.Value.Count;
                }
            }
            Log.Out("\nCurrent blood splats count: " + currentBloodSplats);
        }
    }

    protected override string[] getCommands() => new string[] { "reload", "clear" };

    protected override string getDescription() => DESC;
}

/// <summary>
/// After each item class initialises, rewrites action damage types by hold type and logs each
/// change as a warning. With at least two dynamic actions, hold types 65, 33, 18 and 17 make the
/// second action piercing, while 36 and 58 make both actions slashing.
/// </summary>
[HarmonyPatch]
public class WeaponProps
{
    [HarmonyPatch(typeof(ItemClass), "Init")]
    public static void postfix(DataItem<int> ___HoldType, ItemAction[] ___Actions, string ___localizedName)
    {
        ItemActionDynamic primaryAction = null;
        ItemActionDynamic secondaryAction = null;

        // With fewer than two actions both stay null, which skips every change; a non-dynamic
        // action also yields null through the as cast.
        if (___Actions.Length > 1)
        {
            primaryAction = ___Actions[0] as ItemActionDynamic;
            secondaryAction = ___Actions[1] as ItemActionDynamic;
        }

        if (secondaryAction != null)
        {
            if (___HoldType.Value == 65 || ___HoldType.Value == 33 || ___HoldType.Value == 18 || ___HoldType.Value == 17)
            {
                secondaryAction.DamageType = EnumDamageTypes.Piercing;
                ModLogger.warn(___localizedName + " DamageType set to: " + secondaryAction.DamageType);
            }
        }
        if (primaryAction != null && secondaryAction != null)
        {
            if (___HoldType.Value == 36 || ___HoldType.Value == 58)
            {
                primaryAction.DamageType = EnumDamageTypes.Slashing;
                secondaryAction.DamageType = EnumDamageTypes.Slashing;
                ModLogger.warn(___localizedName + " DamageType set to: " + secondaryAction.DamageType);
            }
        }
    }
}

[HarmonyPatch]
public class NoDisintegrate
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EntityAlive), "damageEntityLocal")]
    public static void DamageEntityLocalPrefix(EntityAlive __instance)
    {
        __instance.canDisintegrate = false;
    }


    /// <summary>
    /// Before a limb is removed, once the manager holds 25 or more parts, marks the first ten
    /// entries ready for cleanup; with 25 parts, entries 0 to 9 are marked.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(AvatarZombieController), "RemoveLimb")]
    public static void RemoveLimbPrefix(EntityAlive __instance)
    {
        var dm = DismembermentManager.Instance;
        if ((dm != null ? dm.parts.Count : 0) >= 25)
        {
            for (int i = 0; i < 10; i++)
                dm.parts[i].ReadyForCleanup = true;
        }
    }
}

[HarmonyPatch]
public class NoUnload
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(GameManager), "gmUpdate")]
    private static void gmUpdate_Prefix(ref float ___unloadAssetsDuration)
    {
        if (___unloadAssetsDuration > 1190f) ___unloadAssetsDuration = 0f;
    }
}

[HarmonyPatch]
public class CorpseDamage
{
    /// <summary>
    /// For damage to an entity no longer alive from an item tagged gun, sets the damage to a fixed
    /// 50 before the original runs, so a 12 and a 120 damage shot both become 50. Living targets
    /// and damage without a source item keep their strength.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EntityAlive), nameof(EntityAlive.DamageEntity))]
    public static void prefix(DamageSource _damageSource, ref int _strength, ref bool _criticalHit, EntityAlive __instance)
    {
        if (__instance.IsAlive() || _damageSource == null || _damageSource.AttackingItem == null || _damageSource.AttackingItem.ItemClass == null) return;
        if (_damageSource.AttackingItem.ItemClass.HasAnyTags(FastTags<TagGroup.Global>.Parse("gun"))) _strength = 50;
    }
}
