/*
 * Tests of the MoreGore mod, each run through the Game helpers: a test starts a new game with the
 * default config, spawns entities, hits them as the local player (entity 1) and checks what the
 * mod left behind. The checks read shared singletons directly, namely
 * DismembermentManager.Instance.parts, GameManager.Instance.SpawnedEffects and Log.Lines, and they
 * read the blood splat count from the "moregore" console command. These singletons outlive a
 * single step, so some tests clear the effects list before the step they check, and the assembly
 * runs its tests one at a time.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static Game;

public class MoreGoreTests
{
    /// <summary>
    /// Compares the number of dismembered parts before and after one hit, so the result is true
    /// only when that hit added a part.
    /// </summary>
    static bool Dismembers(EntityAlive _entity, DamageSource _source, int _strength, bool _critical = false)
    {
        int parts = DismembermentManager.Instance.parts.Count;
        _entity.DamageEntity(_source, _strength, _critical);
        return DismembermentManager.Instance.parts.Count > parts;
    }

    // The local player, 1 m away, kills a zombie.
    static EntityEnemy CloseKill(EntityPlayerLocal _player, int _id, float _x)
    {
        // The player is moved and six frames run before the spawn, so the kill happens with the
        // player already 1 m short of the body; for example, x = 3 puts the player at 2.
        _player.SetPosition(new Vector3(_x - 1, 0, 0));
        Frames(6);
        var zombie = Spawn<EntityEnemy>(_id, _x);
        zombie.DamageEntity(Hit(EnumBodyPartHit.Torso), 200, false);
        return zombie;
    }

    /// <summary>
    /// "moregore" prints a line that ends in the count, such as "Current blood splats count: 0", so
    /// the last space-separated word is parsed; int.Parse throws if the output ends in anything
    /// else.
    /// </summary>
    static int Splats() => int.Parse(Run("moregore").Split(' ').Last());

    [Fact]
    public void KillingBlowDismemberment()
    {
        // A body already at zero health loses a part to a head hit but not to a critical torso
        // hit, and the disintegrated body gets none; perkBoomstick alone or perkDemolitionsExpert
        // alone gives no part even at 200 critical, while perkDemolitionsExpert with
        // perkMachineGunner does.
        Start();
        var dead = Spawn<EntityEnemy>(10, 10);
        dead.Health = 0;
        Assert.False(Dismembers(dead, Hit(EnumBodyPartHit.Torso), 10, true));
        Assert.True(Dismembers(dead, Hit(EnumBodyPartHit.Head), 10));
        var disintegrated = Spawn<EntityEnemy>(12, 10);
        disintegrated.isDisintegrated = true;
        Assert.False(Dismembers(disintegrated, Hit(EnumBodyPartHit.LeftUpperArm), 10, true));
        Assert.False(Dismembers(Spawn<EntityEnemy>(14, 10), Hit(EnumBodyPartHit.LeftUpperArm, "perkBoomstick"), 200, true));
        Assert.False(Dismembers(Spawn<EntityEnemy>(16, 10), Hit(EnumBodyPartHit.LeftUpperArm, "perkDemolitionsExpert"), 200, true));
        Assert.True(Dismembers(Spawn<EntityEnemy>(18, 10), Hit(EnumBodyPartHit.LeftUpperArm, "perkDemolitionsExpert,perkMachineGunner"), 200));
        // Entities 20 and 21 take the same 200-point head hit and differ only in id, yet the first
        // is expected to keep its head and the second to lose it.
        Assert.False(Dismembers(Spawn<EntityEnemy>(20, 10), Hit(EnumBodyPartHit.Head), 200));
        Assert.True(Dismembers(Spawn<EntityEnemy>(21, 10), Hit(EnumBodyPartHit.Head), 200));
        Assert.True(Dismembers(Spawn<EntityEnemy>(22, 10), Hit(EnumBodyPartHit.Head, "", EnumDamageTypes.Bashing), 200));
    }

    [Fact]
    public void BloodSpray()
    {
        Start();
        var zombie = Spawn<EntityEnemy>(10, 5);
        zombie.DamageEntity(Hit(EnumBodyPartHit.Torso), 10, false);
        zombie.DamageEntity(Hit(EnumBodyPartHit.Torso), 10, false);
        Frames(6);
        Spawn<EntityEnemy>(12, 0.5f).DamageEntity(Hit(EnumBodyPartHit.Torso), 10, false);
        Frames(6);
        Spawn<EntityEnemy>(14, 1.5f).DamageEntity(Hit(EnumBodyPartHit.Torso), 200, false);
        // Four hits on zombies at x = 5, 0.5 and 1.5 must leave exactly these four effects in
        // spawn order, blood_vehicle first.
        Assert.Equal(new[] { "blood_vehicle", "impact_metal_on_organic", "impact_metal_on_organic", "impact_metal_on_organic" }, Effects());
    }

    [Fact]
    public void LimbGore()
    {
        Start();
        var zombie = Spawn<EntityEnemy>(10, 10);
        // Censoring is switched on first so the check after the critical arm hit shows that the
        // hit turned it off.
        zombie.emodel.avatarController.isCensored = true;
        zombie.DamageEntity(Hit(EnumBodyPartHit.LeftUpperArm), 10, true);
        Assert.False(zombie.emodel.avatarController.isCensored);
        // The effect spawns at the zombie's position, (10, 0, 0); the list is then cleared because
        // the critical head hit on the living zombie must add none.
        Assert.Contains(GameManager.Instance.SpawnedEffects, e => e.debugName == "blockdestroy_organic" && e.pos == new Vector3(10, 0, 0));
        GameManager.Instance.SpawnedEffects.Clear();
        zombie.DamageEntity(Hit(EnumBodyPartHit.Head), 10, true);
        Assert.DoesNotContain("blockdestroy_organic", Effects());
        // At zero health, a plain head hit spawns the effect 1.6 above the body, sets the body
        // damage to Bashing and marks the newest part ready for cleanup.
        zombie.Health = 0;
        zombie.DamageEntity(Hit(EnumBodyPartHit.Head), 10, false);
        Assert.Contains(GameManager.Instance.SpawnedEffects, e => e.debugName == "blockdestroy_organic" && e.pos == new Vector3(10, 1.6f, 0));
        Assert.Equal(EnumDamageTypes.Bashing, zombie.bodyDamage.damageType);
        Assert.True(DismembermentManager.Instance.parts.Last().ReadyForCleanup);
        GameManager.Instance.SpawnedEffects.Clear();
        Spawn<EntityAnimal>(12, 20).DamageEntity(Hit(EnumBodyPartHit.RightUpperLeg), 10, true);
        Assert.Contains("blockdestroy_organic", Effects());
    }

    [Fact]
    public void BloodSplats()
    {
        EntityPlayerLocal player = Start();
        // Kills at x = 1 and x = 3 put the player at 0 and 2, and each kill leaves one splat.
        EntityEnemy zombie = CloseKill(player, 10, 1);
        CloseKill(player, 12, 3);
        Assert.Equal(2, Splats());
        Assert.Equal(5f, GameUtils.FindDeepChildActive(zombie.RootTransform, "BloodSpill").GetComponentsInChildren<ParticleSystem>()[4].startSize);
        Assert.Contains("Blood splats removed: 2", Run("moregore clear"));
    }

    // Also: a changed config.json is read.
    [Fact]
    public void BloodSplatsOnePerBlockLimitsUnloadAndReset()
    {
        EntityPlayerLocal player = Start();
        // A splat does not outlive its game: after a kill and a fresh Start, the count is 0.
        CloseKill(player, 10, 1.2f);
        player = Start();
        Assert.Equal(0, Splats());
        Config("BloodSplatLimitPerChunk", 2);
        Config("BloodSplatLimitTotal", 3);
        // Kills at x = 1.2 and 1.7 fall in the same block (both floor to 1), so only one splat is
        // kept.
        CloseKill(player, 10, 1.2f);
        CloseKill(player, 12, 1.7f);
        Assert.Equal(1, Splats());
        // Kills at x = 3 and 5 raise the count to 2 rather than 3, matching the per-chunk limit of
        // 2; kills at 17 and 19 then raise it only to 3, the total limit.
        CloseKill(player, 14, 3);
        CloseKill(player, 16, 5);
        Assert.Equal(2, Splats());
        CloseKill(player, 18, 17);
        CloseKill(player, 20, 19);
        Assert.Equal(3, Splats());
        // Once the player is at x = 500, a single frame must leave no splats counted.
        player.SetPosition(new Vector3(500, 0, 0));
        Frames(1);
        Assert.Equal(0, Splats());
    }

    [Fact]
    public void CorpseGore()
    {
        Start();
        // The zombie at (10.3, 0, 0.7) lies in block (10, 0, 0), and with a corpse block its gore
        // appears at that block's centre, (10.5, 0.5, 0.5); the animal's gore appears 0.3 above
        // its own position (20.3, 0, 0).
        var zombie = Spawn<EntityEnemy>(10, 10.3f, 0.7f);
        zombie.corpseBlock = new Block();
        var animal = Spawn<EntityAnimal>(12, 20.3f);
        zombie.DamageEntity(Hit(EnumBodyPartHit.Torso), 200, false);
        animal.DamageEntity(Hit(EnumBodyPartHit.Torso), 200, false);
        // Effects from the kills are cleared so that only those from the next 60 frames are
        // compared: for each body, the zombie first, a silent effect comes and then one with the
        // organicdestroy4 sound.
        GameManager.Instance.SpawnedEffects.Clear();
        Frames(60);
        var atBlock = new Vector3(10.5f, 0.5f, 0.5f);
        var atBody = new Vector3(20.3f, 0.3f, 0);
        Assert.Equal(new[] { ("blockdestroy_organic", atBlock, null), ("blockdestroy_organic", atBlock, "organicdestroy4"), ("blockdestroy_organic", atBody, null), ("blockdestroy_organic", atBody, "organicdestroy4") },
            GameManager.Instance.SpawnedEffects.Select(e => (e.debugName, e.pos, e.soundName)));
    }

    [Fact]
    public void Bodies()
    {
        Start();
        var corpse = Spawn<EntityEnemy>(10, 10);
        corpse.canDisintegrate = true;
        corpse.DamageEntity(Hit(EnumBodyPartHit.Torso), 200, false);
        Assert.False(corpse.isDisintegrated);
        // The same 10-point hit on the corpse must return 50 when the item carries the gun tag and
        // 10 when it does not.
        Assert.Equal((50, 10), (corpse.DamageEntity(Hit(EnumBodyPartHit.Torso, "gun"), 10, false), corpse.DamageEntity(Hit(EnumBodyPartHit.Torso), 10, false)));
        var crawler = Spawn<EntityEnemy>(12, 10);
        // Of two zombies hit for 10, this one with walkType 21 and entity 14 left as spawned, only
        // entity 14 may log a pain hit.
        crawler.walkType = 21;
        crawler.DamageEntity(Hit(EnumBodyPartHit.Torso), 10, false);
        Spawn<EntityEnemy>(14, 10).DamageEntity(Hit(EnumBodyPartHit.Torso), 10, false);
        Assert.Equal(new[] { "INF Entity 14 pain hit" }, Log.Lines.Where(l => l.Contains("pain hit")));
        // With 25 placeholder parts added before a dismembering hit, one frame must cut the list
        // down to 16.
        for (int i = 0; i < 25; i++) DismembermentManager.Instance.parts.Add(new DismemberedPart());
        Spawn<EntityEnemy>(16, 10).DamageEntity(Hit(EnumBodyPartHit.LeftUpperArm), 10, true);
        Frames(1);
        Assert.Equal(16, DismembermentManager.Instance.parts.Count);
    }

    [Fact]
    public void NoAssetUnload()
    {
        Start();
        GameManager.Instance.unloadAssetsDuration = 1195f;
        Frames(100);
        Assert.DoesNotContain(Log.Lines, l => l.Contains("Unloading unused assets"));
    }
}
