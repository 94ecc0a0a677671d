// Stand-in of 7 Days to Die (Assembly-CSharp), not the game: the mod loader, the console, the log, localization and
// the asset loader, doing what the game does with a mod folder, plainly.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Log
{
    public static List<string> Lines = new List<string>();
    static void write(string _line) { Lines.Add(_line); Console.WriteLine(_line); }
    public static void Out(string _txt) => write("INF " + _txt);
    public static void Warning(string _txt) => write("WRN " + _txt);
    public static void Error(string _txt) => write("ERR " + _txt);
}

public class Mod { public string Name, Path; }

public interface IModApi { void InitMod(Mod _modInstance); }

public static class ModManager
{
    public static List<Mod> Mods = new List<Mod>();
    public static Mod GetMod(string _modName) => Mods.Find(m => m.Name == _modName);

    // Loads each folder with a ModInfo.xml under _folder: its dlls (InitMod of each IModApi, each console command),
    // then the Config of every mod.
    public static void LoadMods(string _folder)
    {
        foreach (string dir in Directory.GetDirectories(_folder).OrderBy(d => d))
        {
            string info = Path.Combine(dir, "ModInfo.xml");
            if (!File.Exists(info)) continue;
            var mod = new Mod { Name = XDocument.Load(info).Descendants("Name").First().Attribute("value").Value, Path = Path.GetFullPath(dir) };
            Mods.Add(mod);
            Log.Out("Loading mod " + mod.Name);
            foreach (string dll in Directory.GetFiles(dir, "*.dll"))
                foreach (Type type in Assembly.LoadFrom(dll).GetTypes())
                {
                    if (type.IsAbstract) continue;
                    if (typeof(IModApi).IsAssignableFrom(type)) ((IModApi)Activator.CreateInstance(type)).InitMod(mod);
                    if (type.IsSubclassOf(typeof(ConsoleCmdAbstract))) SdtdConsole.Instance.Commands.Add((ConsoleCmdAbstract)Activator.CreateInstance(type));
                }
        }
        foreach (Mod mod in Mods) LoadConfig(Path.Combine(mod.Path, "Config"));
    }

    static IEnumerable<XElement> xml(string _dir, string _file, string _element)
    {
        string path = Path.Combine(_dir, _file);
        return File.Exists(path) ? XDocument.Load(path).Descendants(_element) : Enumerable.Empty<XElement>();
    }

    static string attr(XElement _e, string _name) => (string)_e.Attribute(_name) ?? "";

    static void LoadConfig(string _dir)
    {
        foreach (XElement e in xml(_dir, "blocks.xml", "block"))
        {
            var props = new DynamicProperties();
            foreach (XElement p in e.Elements("property")) props.Values[attr(p, "name")] = attr(p, "value");
            Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("Block" + props.GetString("Class"))).FirstOrDefault(t => t != null) ?? typeof(Block);
            var block = (Block)Activator.CreateInstance(type);
            block.blockName = attr(e, "name");
            block.Properties = props;
            Block.nameToBlock[block.blockName] = block;
        }
        foreach (XElement e in xml(_dir, "dialogs.xml", "dialog")) LoadDialog(e);
        foreach (XElement e in xml(_dir, "buffs.xml", "buff"))
            BuffManager.Buffs[attr(e, "name")] = new BuffClass { DurationMax = float.Parse(e.Element("duration")?.Attribute("value")?.Value ?? "0", CultureInfo.InvariantCulture) };
        string localization = Path.Combine(_dir, "Localization.txt");
        if (!File.Exists(localization)) return;
        string[] lines = File.ReadAllLines(localization);
        int english = csv(lines[0]).IndexOf("english");
        foreach (string line in lines.Skip(1))
        {
            List<string> fields = csv(line);
            if (fields.Count > english) Localization.dictionary[fields[0]] = fields[english];
        }
    }

    static List<string> csv(string _line) => Regex.Matches(_line, "(?<=^|,)(\"(?:[^\"]|\"\")*\"|[^,]*)").Cast<Match>()
        .Select(m => m.Value.StartsWith("\"") ? m.Value.Substring(1, m.Value.Length - 2).Replace("\"\"", "\"") : m.Value).ToList();

    static T item<T>(string _kind, XElement _e) where T : BaseDialogItem
    {
        var item = (T)Activator.CreateInstance(Type.GetType(_kind + attr(_e, "type")));
        item.ID = attr(_e, "id");
        item.Value = attr(_e, "value");
        return item;
    }

    // A dialog of dialogs.xml: statements with their response entries, responses with requirements and actions made by type.
    public static void LoadDialog(XElement _e)
    {
        var dialog = new Dialog { ID = attr(_e, "id"), StartStatementID = attr(_e, "startstatementid") };
        foreach (XElement s in _e.Elements("statement"))
            dialog.Statements.Add(new DialogStatement { ID = attr(s, "id"), Text = attr(s, "text"), OwnerDialog = dialog, ResponseEntries = s.Elements("response_entry").Select(r => new BaseResponseEntry { ID = attr(r, "id") }).ToList() });
        foreach (XElement r in _e.Elements("response"))
            dialog.Responses.Add(new DialogResponse { ID = attr(r, "id"), Text = attr(r, "text"),
                RequirementList = r.Elements("requirement").Select(q => item<BaseDialogRequirement>("DialogRequirement", q)).ToList(),
                Actions = r.Elements("action").Select(a => item<BaseDialogAction>("DialogAction", a)).ToList() });
        Dialog.DialogList[dialog.ID] = dialog;
    }
}

public abstract class ConsoleCmdAbstract
{
    public virtual string[] GetCommands() => getCommands();
    protected abstract string[] getCommands();
    public virtual string GetDescription() => getDescription();
    protected abstract string getDescription();
    public virtual string GetHelp() => null;
    public virtual bool IsExecuteOnClient => false;
    public virtual bool AllowedInMainMenu => false;
    public abstract void Execute(List<string> _params, CommandSenderInfo _senderInfo);
}

public struct CommandSenderInfo { }

public class SdtdConsole
{
    public static SdtdConsole Instance = new SdtdConsole();
    public List<ConsoleCmdAbstract> Commands = new List<ConsoleCmdAbstract>();

    // Runs a console line: the first word names the command, the rest are its parameters.
    public void ExecuteSync(string _command, ClientInfo _cInfo)
    {
        List<string> words = _command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (words.Count == 0) return;
        ConsoleCmdAbstract cmd = Commands.Find(c => c.GetCommands().Contains(words[0]));
        if (cmd == null) Log.Out("Unknown command: " + words[0]);
        else cmd.Execute(words.Skip(1).ToList(), new CommandSenderInfo());
    }
}

public static class DataLoader
{
    // "#@modfolder(Name):path?asset": a bundle that exists in the mod's folder yields its prefab, here a blank
    // GameObject carrying the five particle systems of the blood spill; a missing one yields null.
    public static T LoadAsset<T>(string _uri, bool _ignoreDlcEntitlements) where T : Object
    {
        Match m = Regex.Match(_uri, @"^#@modfolder\((.+?)\):(.+?)\?(.+)$");
        Mod mod = ModManager.GetMod(m.Groups[1].Value);
        if (mod == null || !File.Exists(Path.Combine(mod.Path, m.Groups[2].Value))) return null;
        var prefab = new GameObject(m.Groups[3].Value);
        for (int i = 0; i < 5; i++) prefab.AddComponent<ParticleSystem>();
        return prefab as T;
    }
}

public static class Localization
{
    public static Dictionary<string, string> dictionary = new Dictionary<string, string>();
    public static string Get(string _key) => dictionary.TryGetValue(_key, out string text) ? text : _key;
}

public static class ValueDisplayFormatters
{
    public static string WorldPos(Vector3 _pos, string _delimiter) =>
        $"{Math.Abs((int)_pos.z)} {(_pos.z >= 0 ? "N" : "S")}{_delimiter}{Math.Abs((int)_pos.x)} {(_pos.x >= 0 ? "E" : "W")}";
}

public static class StringExtensions
{
    public static bool EqualsCaseInsensitive(this string _a, string _b) => string.Equals(_a, _b, StringComparison.OrdinalIgnoreCase);
    public static string ToCultureInvariantString(this float _value, string _format) => _value.ToString(_format, CultureInfo.InvariantCulture);
}

public enum EnumGamePrefs { OptionsGfxMotionBlur }
/// <summary>
/// In this stub every pref reads as false, whatever its type or any value set elsewhere, unlike the
/// game, where GamePrefs return the pref's current value.
/// </summary>
public static class GamePrefs { public static object GetObject(EnumGamePrefs _eProperty) => false; }
public class XUiC_OptionsVideo : XUiController { }
