// Stand-in for the game's executable with BepInEx installed: starts the game, runs the chainloader, plays typed commands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using Object = UnityEngine.Object;

static class Program
{
    const string Usage = "usage: Host [script file] [--root DIR] [--seed N] [--lang en|ru]";

    static void Say(string text) => EngineHost.Output("[host] " + text);

    static int Main(string[] argv)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        string script = null, root = AppContext.BaseDirectory, lang = "en";
        int seed = 0;
        for (int i = 0; i < argv.Length; i++)
        {
            string a = argv[i];
            bool hasValue = i + 1 < argv.Length;
            if (a == "--root" && hasValue)
                root = argv[++i];
            else if (a == "--seed" && hasValue && int.TryParse(argv[i + 1], out seed))
                i++;
            else if (a == "--lang" && hasValue && (argv[i + 1] == "en" || argv[i + 1] == "ru"))
                lang = argv[++i];
            else if (!a.StartsWith("--") && script == null)
                script = a;
            else
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
        }
        Paths.SetRoot(root, AppContext.BaseDirectory);
        Directory.CreateDirectory(Paths.ConfigPath);
        Directory.CreateDirectory(Paths.PluginPath);
        File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), "");
        LocalizationSettings.SelectedLocale = Locale.CreateLocale(lang);
        UnityEngine.Random.InitState(seed);
        HostGame.Start();
        LoadPlugins();
        EngineHost.Frame();
        using TextReader input = script != null ? File.OpenText(script) : Console.In;
        string line;
        while ((line = input.ReadLine()) != null)
        {
            var words = Split(line);
            if (words.Count == 0)
                continue;
            EngineHost.Output("> " + string.Join(" ", words.Select(w => w.Contains(' ') ? $"\"{w}\"" : w)));
            if (words[0] == "quit")
                break;
            try
            {
                Run(words[0], words.Skip(1).ToArray());
            }
            catch (Exception e)
            {
                Say("error: " + (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e).Message);
            }
            EngineHost.Frame();
        }
        return 0;
    }

    /// <summary>Words split at blanks; "double quotes" keep a name with spaces whole; a # at a word's start begins a comment (so `name#2` stays a name).</summary>
    static List<string> Split(string line)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        bool quoted = false, inWord = false;
        foreach (char c in line)
        {
            if (c == '"')
            {
                quoted = !quoted;
                inWord = true;
            }
            else if (!quoted && char.IsWhiteSpace(c))
            {
                if (inWord)
                    words.Add(word.ToString());
                word.Clear();
                inWord = false;
            }
            else if (!quoted && !inWord && c == '#')
                return words;
            else
            {
                word.Append(c);
                inWord = true;
            }
        }
        if (inWord)
            words.Add(word.ToString());
        return words;
    }

    static void LoadPlugins()
    {
        var log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        var plugins = new List<Type>();
        // The BepInEx chainloader scans assemblies for plugin types without loading them first,
        // skips plugins that have duplicate GUIDs or that a BepInProcess attribute excludes, and
        // orders plugins by their dependencies. Here every dll is loaded with Assembly.LoadFrom,
        // none of those checks run, and plugins are added in ordinal path order.
        foreach (var dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
        {
            try
            {
                Type[] types;
                try
                {
                    types = Assembly.LoadFrom(dll).GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    foreach (var le in e.LoaderExceptions.Where(x => x != null).Select(x => x.Message).Distinct())
                        log.LogWarning($"{Path.GetFileName(dll)}: {le}");
                    types = e.Types.Where(t => t != null).ToArray();
                }
                plugins.AddRange(types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null));
            }
            catch (Exception e)
            {
                log.LogError($"Could not load {Path.GetFileName(dll)}: {e.Message}");
            }
        }
        log.LogInfo($"{plugins.Count} plugin{(plugins.Count == 1 ? "" : "s")} to load");
        foreach (var type in plugins)
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            try
            {
                manager.AddComponent(type);
            }
            catch (Exception e)
            {
                log.LogError($"Error loading [{meta.Name} {meta.Version}]: {(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e)}");
            }
        }
        log.LogMessage("Chainloader startup complete");
    }

    static void Run(string verb, string[] args)
    {
        switch (verb)
        {
            case "help":
                Say("help | quit | wait <seconds> | config <key> <value> | show <object|item|player|held|camera|ui|time>");
                Say("event <name> <text>          a remote player raises that networked event with that text");
                foreach (var h in HostGame.Help.Split('\n').Where(h => h.Trim().Length > 0))
                    Say(h.TrimEnd());
                break;
            case "wait":
                if (args.Length != 1 || !double.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds) || seconds < 0)
                    throw new ArgumentException("usage: wait <seconds>");
                EngineHost.Advance(seconds);
                break;
            case "config":
                SetConfig(args);
                break;
            case "event":
                if (args.Length < 2)
                    throw new ArgumentException("usage: event <name> <text>");
                REPOLib.Modules.NetworkedEvent.ReceiveFromRemote(args[0], string.Join(" ", args.Skip(1)));
                break;
            case "show":
                if (args.Length == 0)
                    throw new ArgumentException("usage: show <object|item|player|held|camera|ui|time>");
                Show(string.Join(" ", args));
                break;
            default:
                if (!HostGame.Run(verb, args))
                    Say("unknown command: " + verb);
                break;
        }
    }

    static void SetConfig(string[] args)
    {
        if (args.Length < 2)
            throw new ArgumentException("usage: config <key> <value>");
        string key = args[0];
        var found = ConfigFile.All.SelectMany(f => f.Entries)
            .Where(e => string.Equals(e.Definition.Key, key, StringComparison.OrdinalIgnoreCase)
                || string.Equals(e.Definition.ToString(), key, StringComparison.OrdinalIgnoreCase)).ToList();
        if (found.Count != 1)
            throw new ArgumentException(found.Count == 0 ? $"no config entry {key}" : $"{key} is ambiguous: {string.Join(", ", found.Select(e => e.Definition))}");
        var entry = found[0];
        entry.BoxedValue = TomlTypeConverter.ConvertToValue(string.Join(" ", args.Skip(1)), entry.SettingType);
        entry.ConfigFile.Save();
        Say($"config {entry.Definition} = {entry.GetSerializedValue()}");
    }

    static void Show(string name)
    {
        if (name == "ui")
        {
            ShowUi();
            return;
        }
        if (name == "time")
        {
            Say(string.Format(CultureInfo.InvariantCulture, "time: timeScale {0}, fixedDeltaTime {1}, game {2:0.000} s, real {3:0.000} s",
                Time.timeScale, Time.fixedDeltaTime, Time.timeAsDouble, Time.realtimeSinceStartupAsDouble));
            return;
        }
        var go = HostGame.Find(name);
        if (go == null && HostGame.FindItem(name) is Item item)
        {
            Say($"{item.name} (Item): {Members(item)}");
            if (item.value != null)
                Say($"  {item.value.name}: {Members(item.value)}");
            return;
        }
        if (go == null)
            throw new ArgumentException("no object " + name);
        Say($"{go.name}: {(go.activeInHierarchy ? "active" : go.activeSelf ? "inactive (parent)" : "inactive")}, position {go.transform.position}, layer {go.layer}, parent {(go.transform.parent == null ? "none" : go.transform.parent.name)}");
        Say("  children: " + string.Join(", ", Children(go).Select(c => c.name)));
        foreach (var c in go.GetComponents<Component>())
            Say($"  {c.GetType().Name}: {Members(c)}{Block(c)}");
    }

    /// <summary>A renderer's property block colour, which overrides its materials' colour when drawn.</summary>
    static string Block(Component c)
    {
        if (c is not Renderer r || !r.HasPropertyBlock())
            return "";
        var block = new MaterialPropertyBlock();
        r.GetPropertyBlock(block);
        return $", propertyBlock _Color={block.GetColor("_Color")}";
    }

    static IEnumerable<GameObject> Children(GameObject go)
    {
        for (int i = 0; i < go.transform.childCount; i++)
            yield return go.transform.GetChild(i).gameObject;
    }

    static IEnumerable<GameObject> Tree(GameObject go) => new[] { go }.Concat(Children(go).SelectMany(Tree));

    static bool Shown(Type declaring) => declaring != typeof(object) && declaring != typeof(Object) && declaring != typeof(Component) && declaring != typeof(MonoBehaviour);

    /// <summary>Public fields and properties with values; getters that throw are skipped, and so are
    /// instancing getters (material, mesh…) that have a shared counterpart, since reading them copies the asset.</summary>
    static string Members(object o)
    {
        var type = o.GetType();
        var seen = new HashSet<string>();
        var parts = new List<string>();
        var names = type.GetMembers(BindingFlags.Public | BindingFlags.Instance).Select(m => m.Name).ToHashSet();
        foreach (var f in type.GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => Shown(f.DeclaringType)))
            if (seen.Add(f.Name))
                parts.Add($"{f.Name}={Format(f.GetValue(o), true)}");
        foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!Shown(p.DeclaringType) || !p.CanRead || p.GetIndexParameters().Length > 0 || !seen.Add(p.Name)
                || names.Contains("shared" + char.ToUpperInvariant(p.Name[0]) + p.Name.Substring(1)))
                continue;
            try
            {
                parts.Add($"{p.Name}={Format(p.GetValue(o), true)}");
            }
            catch (Exception)
            {
            }
        }
        return string.Join(", ", parts);
    }

    static string Format(object v, bool listItems)
    {
        switch (v)
        {
            case null:
                return "null";
            case Material m when m != null && m.HasProperty("_Color"):
                return $"{m.name} (Material, _Color {m.color})";
            case Object uo:
                return uo == null ? "null" : $"{uo.name} ({uo.GetType().Name})".TrimStart();
            case string s:
                return "\"" + s.Replace("\n", "\\n") + "\"";
            case IEnumerable list when listItems:
                var items = list.Cast<object>().ToList();
                return "[" + string.Join(", ", items.Take(8).Select(x => Format(x, false))) + (items.Count > 8 ? $", … {items.Count} in all" : "") + "]";
            case IEnumerable list:
                return $"{v.GetType().Name}({list.Cast<object>().Count()})";
            case IFormattable f:
                return f.ToString(null, CultureInfo.InvariantCulture);
            default:
                return v.ToString().Replace("\n", " | ");
        }
    }

    static void ShowUi()
    {
        int canvases = 0;
        foreach (var root in EngineHost.RootObjects.ToList())
            foreach (var go in Tree(root).Where(g => g.GetComponent<Canvas>() != null && !UnderCanvas(g)))
            {
                canvases++;
                ShowUiTree(go, 0);
            }
        if (canvases == 0)
            Say("no canvas");
    }

    static bool UnderCanvas(GameObject go)
    {
        for (var p = go.transform.parent; p != null; p = p.parent)
            if (p.GetComponent<Canvas>() != null)
                return true;
        return false;
    }

    static readonly string[] UiMembers = { "text", "color", "alpha", "sprite" };

    static void ShowUiTree(GameObject go, int depth)
    {
        var sb = new StringBuilder(new string(' ', depth * 2) + go.name + (go.activeSelf ? "" : " (inactive)"));
        if (go.transform is RectTransform rt)
            sb.Append($" pos {rt.anchoredPosition} size {rt.sizeDelta}" + (rt.localScale == Vector3.one ? "" : $" scale {rt.localScale}"));
        foreach (var c in go.GetComponents<Component>())
            foreach (var m in UiMembers)
            {
                var member = c.GetType().GetMember(m, BindingFlags.Public | BindingFlags.Instance).FirstOrDefault();
                try
                {
                    if (member is PropertyInfo p && p.GetIndexParameters().Length == 0)
                        sb.Append($" {c.GetType().Name}.{m}={Format(p.GetValue(c), false)}");
                    else if (member is FieldInfo f)
                        sb.Append($" {c.GetType().Name}.{m}={Format(f.GetValue(c), false)}");
                }
                catch (Exception)
                {
                }
            }
        Say(sb.ToString());
        foreach (var child in Children(go))
            ShowUiTree(child, depth + 1);
    }
}
