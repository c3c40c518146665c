// Stand-in of the game's dedicated server console; not the game. It does the game's part for the mod:
// lays out Mods/<mod>/ with the mod's build output, loads each mod's dll, calls InitMod on its IModApi
// classes, registers its console commands, holds a small world with two players and ticks it, and runs
// the lines typed on standard input as console commands. Given a Mods folder as argument, it loads that
// folder as it is.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using UnityEngine;

public static class DedicatedServer
{
    // Held while a frame or a typed command runs, so the two never overlap.
    public static readonly object Lock = new object();
    public static GameManager GameManager;
    public static readonly List<Mod> Mods = new List<Mod>();

    public static void Main(string[] _args)
    {
        if (_args.Length > 0)
            Start(_args[0], false);
        else
            Start(Path.Combine(AppContext.BaseDirectory, "Mods"));
        var ticker = new Thread(() =>
        {
            while (true)
            {
                lock (Lock)
                    GameManager.Update();
                Thread.Sleep(50);
            }
        }) { IsBackground = true };
        ticker.Start();
        Console.WriteLine("Server ready. Type console commands, e.g. 'gardenia help'.");
        string line;
        while ((line = Console.ReadLine()) != null)
            lock (Lock)
                SdtdConsole.Instance.ExecuteLine(line, new CommandSenderInfo());
    }

    // Builds the world, lays out and loads the mods; returns the game manager that a frame runs on.
    public static GameManager Start(string _modsDir, bool _layOut = true)
    {
        var world = new World();
        world.BiomeBounds.Add(new KeyValuePair<int, BiomeDefinition>(500, new BiomeDefinition("pine_forest", "ZombiesAll", "ZombiesNight")));
        world.BiomeBounds.Add(new KeyValuePair<int, BiomeDefinition>(1000, new BiomeDefinition("desert", "ZombiesDesert", "ZombiesDesertNight")));
        world.BiomeBounds.Add(new KeyValuePair<int, BiomeDefinition>(int.MaxValue, new BiomeDefinition("wasteland", "ZombiesWasteland", "ZombiesWastelandNight")));
        GameManager = new GameManager(world);

        foreach (string group in new[] { "ZombiesAll", "ZombiesNight", "ZombiesDesert", "ZombiesDesertNight", "ZombiesWasteland", "ZombiesWastelandNight" })
            foreach (string cls in new[] { "zombieBoe", "zombieJoe", "zombieArlene" })
                AddGroupClass(group, cls, 1f);
        EntityClass.Register("npcTraderJoel", false);
        EntityClass.Register("playerMale", false);

        AddPlayer(world, 171, new Vector3(1100f, 40f, 100f), 150);
        AddPlayer(world, 172, new Vector3(700f, 40f, 100f), 20);

        if (_layOut)
        {
            LayOutMod(_modsDir, "GarroRel", BuildDir("ModBuildDir"));
            foreach (string dll in Directory.GetFiles(BuildDir("CompanionBuildDir"), "Sylano*.dll"))
                File.Copy(dll, Path.Combine(_modsDir, "GarroRel", Path.GetFileName(dll)), true);
        }
        foreach (string modDir in Directory.GetDirectories(_modsDir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            LoadGroups(Path.Combine(modDir, "Config", "entitygroups.xml"));
        foreach (string modDir in Directory.GetDirectories(_modsDir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            LoadMod(modDir);
        return GameManager;
    }

    private static string BuildDir(string _key) =>
        typeof(DedicatedServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == _key).Value;

    private static void AddPlayer(World _world, int _id, Vector3 _pos, int _gameStage)
    {
        var player = new EntityPlayer { entityId = _id, entityClass = EntityClass.GetId("playerMale"), position = _pos, gameStage = _gameStage };
        _world.SpawnEntityInWorld(player);
    }

    private static void AddGroupClass(string _group, string _cls, float _prob)
    {
        if (EntityClass.GetId(_cls) < 0)
            EntityClass.Register(_cls);
        EntityGroups.Add(_group, _cls, _prob);
    }

    // Copies the mod's build output into its folder under Mods/, leaving out the build's own files.
    private static void LayOutMod(string _modsDir, string _name, string _buildDir)
    {
        string target = Path.Combine(_modsDir, _name);
        foreach (string file in Directory.GetFiles(_buildDir, "*", SearchOption.AllDirectories))
        {
            if (file.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase))
                continue;
            string dest = Path.Combine(target, Path.GetRelativePath(_buildDir, file));
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(file, dest, true);
        }
    }

    // The game merges each mod's Config/entitygroups.xml into its groups; every class named there is a class.
    private static void LoadGroups(string _path)
    {
        if (!File.Exists(_path))
            return;
        foreach (XElement group in XDocument.Load(_path).Descendants("entitygroup"))
            foreach (string line in group.Value.Split('\n'))
            {
                string[] parts = line.Split(',');
                string cls = parts[0].Trim();
                if (cls.Length > 0 && cls != "none")
                    AddGroupClass((string)group.Attribute("name"), cls, parts.Length > 1 && float.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float p) ? p : 1f);
            }
    }

    // Loads Mods/<name>/<name>.dll, starts each IModApi class with the mod, and registers its console commands.
    private static void LoadMod(string _modDir)
    {
        var mod = new Mod { Name = Path.GetFileName(_modDir), Path = _modDir };
        string dll = Path.Combine(_modDir, mod.Name + ".dll");
        if (!File.Exists(dll))
            return;
        Assembly asm = Assembly.LoadFrom(dll);
        Mods.Add(mod);
        foreach (Type type in asm.GetTypes().Where(t => !t.IsAbstract && typeof(IModApi).IsAssignableFrom(t)))
            ((IModApi)Activator.CreateInstance(type)).InitMod(mod);
        foreach (Type type in asm.GetTypes().Where(t => !t.IsAbstract && typeof(ConsoleCmdAbstract).IsAssignableFrom(t)))
            SdtdConsole.Instance.RegisterCommand((ConsoleCmdAbstract)Activator.CreateInstance(type));
    }
}
