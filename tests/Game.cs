using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Both mods, loaded once (Harmony patches a process once) by the stand-in's loader from a copy of their folders,
// with a stand-in BloodSpill.unity3d in MoreGore's Resources.
public static class Game
{
    /// <summary>
    /// Initializers run in order: Root must come before Mods, because CopyMods reads it. LoadLog is
    /// set later, in the static constructor.
    /// </summary>
    public static readonly string Root = FindRoot(), Mods = CopyMods(), LoadLog;
    static Game()
    {
        // CopyMods creates Resources, so this write succeeds even when the source folders have
        // none.
        File.WriteAllText(Path.Combine(Mods, "001_MoreGore", "Resources", "BloodSpill.unity3d"), "");
        ModManager.LoadMods(Mods);
        // Kept here because Start clears Log.Lines.
        LoadLog = string.Join("\n", Log.Lines);
    }

    static string FindRoot()
    {
        string dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "001_MoreGore"))) dir = Path.GetDirectoryName(dir);
        return dir;
    }

    // The mod folders as they go into the game's Mods folder, without sources and config.json.
    public static string CopyMods()
    {
        string mods = Directory.CreateTempSubdirectory("mods").FullName;
        foreach (string file in new[] { "001_MoreGore", "002_Scripts" }.SelectMany(m => Directory.GetFiles(Path.Combine(Root, m), "*", SearchOption.AllDirectories)))
        {
            string rel = Path.GetRelativePath(Root, file);
            if (rel.Split(Path.DirectorySeparatorChar).Contains("src") || rel.EndsWith("config.json")) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(mods, rel)));
            File.Copy(file, Path.Combine(mods, rel));
        }
        Directory.CreateDirectory(Path.Combine(mods, "001_MoreGore", "Resources"));
        return mods;
    }

    // A new game with MoreGore's default config; returns the local player.
    public static EntityPlayerLocal Start()
    {
        // Config reads this file back, so it must exist again after StartGame.
        File.Delete(Path.Combine(Mods, "001_MoreGore", "config.json"));
        GameManager.Instance.StartGame();
        Frames(10);
        // Cleared after the frames, so each test sees only its own lines.
        Log.Lines.Clear();
        return GameManager.Instance.World.GetPrimaryPlayer();
    }

    public static void Frames(int _count) { for (int i = 0; i < _count; i++) GameManager.Instance.gmUpdate(); }

    public static string Run(string _command)
    {
        int from = Log.Lines.Count;
        SdtdConsole.Instance.ExecuteSync(_command, null);
        return string.Join("\n", Log.Lines.Skip(from));
    }

    // Edits config.json as a player would, then reloads it.
    public static void Config(string _name, object _value)
    {
        string file = Path.Combine(Mods, "001_MoreGore", "config.json");
        JObject config = JObject.Parse(File.ReadAllText(file));
        config[_name] = JToken.FromObject(_value);
        File.WriteAllText(file, config.ToString());
        // For example, Config("BloodSplatLimitPerChunk", 2) expects "BloodSplatLimitPerChunk": 2
        // in the reload output. ToLower matches JSON's true and false.
        Assert.Contains($"\"{_name}\": {config[_name].ToString().ToLower()}", Run("moregore reload"));
    }

    public static T Spawn<T>(int _id, float _x, float _z = 0f) where T : EntityAlive, new()
    {
        var entity = new T { entityId = _id };
        entity.SetPosition(new Vector3(_x, 0, _z));
        GameManager.Instance.World.SpawnEntityInWorld(entity);
        return entity;
    }

    // A hit by the local player (entity 1) with an item of these tags.
    public static DamageSource Hit(EnumBodyPartHit _part, string _tags = "", EnumDamageTypes _type = EnumDamageTypes.Piercing) =>
        new DamageSource { bodyParts = _part, damageType = _type, ownerEntityId = 1, AttackingItem = new ItemValue { ItemClass = new ItemClass { ItemTags = FastTags<TagGroup.Global>.Parse(_tags) } } };

    public static string[] Effects() => GameManager.Instance.SpawnedEffects.Select(e => e.debugName).ToArray();
}
