// Stand-in of the game's dedicated-server types that the mod calls; not the game itself.
// Only what src/ calls or looks up by name, each member written the plainest way that lets the mod run.
// Methods the mod patches with Harmony are kept from inlining, so a patch fires from every caller.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector3i
{
    public int x, y, z;

    public Vector3i(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
}

public interface IModApi
{
    void InitMod(Mod _modInstance);
}

public class Mod
{
    public string Name;
    public string Path;
}

public class ClientInfo
{
    public int entityId;
}

public struct CommandSenderInfo
{
    public ClientInfo RemoteClientInfo;
}

public abstract class ConsoleCmdAbstract
{
    public abstract string[] getCommands();
    public abstract string getDescription();
    public virtual string GetHelp() => string.Empty;
    public abstract void Execute(List<string> _params, CommandSenderInfo _senderInfo);
}

public class SingletonMonoBehaviour<T> : MonoBehaviour where T : class, new()
{
    public static T Instance = new T();
}

// The server console: Output goes to standard output, as the dedicated server's log does.
public class SdtdConsole : SingletonMonoBehaviour<SdtdConsole>
{
    public readonly Dictionary<string, ConsoleCmdAbstract> Commands = new Dictionary<string, ConsoleCmdAbstract>(StringComparer.OrdinalIgnoreCase);

    public void Output(string _line) => Console.WriteLine(_line);

    public void RegisterCommand(ConsoleCmdAbstract _command)
    {
        foreach (string name in _command.getCommands())
            Commands[name] = _command;
    }

    // Splits a typed line on spaces, as the console does, and runs the command its first word names.
    public bool ExecuteLine(string _line, CommandSenderInfo _senderInfo)
    {
        var words = new List<string>(_line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        if (words.Count == 0)
            return false;
        if (!Commands.TryGetValue(words[0], out ConsoleCmdAbstract command))
        {
            Output("*** ERROR: unknown command '" + words[0] + "'");
            return false;
        }
        words.RemoveAt(0);
        command.Execute(words, _senderInfo);
        return true;
    }
}

public class BiomeDefinition
{
    public string m_sBiomeName;
    // The entity groups the biome spawner draws from by day and by night.
    public string spawnGroupDay, spawnGroupNight;

    public BiomeDefinition(string _name, string _day, string _night) { m_sBiomeName = _name; spawnGroupDay = _day; spawnGroupNight = _night; }
}

// The class registry is keyed by class name, each class holding its id.
public class EntityClass
{
    public static Dictionary<string, EntityClass> list = new Dictionary<string, EntityClass>();

    public int id;
    public string entityClassName;
    public bool isEnemy;

    public static int GetId(string _name) => _name != null && list.TryGetValue(_name, out EntityClass ec) ? ec.id : -1;

    public static EntityClass Register(string _name, bool _isEnemy = true)
    {
        if (!list.TryGetValue(_name, out EntityClass ec))
        {
            ec = new EntityClass { id = list.Count + 1, entityClassName = _name, isEnemy = _isEnemy };
            list[_name] = ec;
        }
        return ec;
    }

    public static EntityClass ById(int _id)
    {
        foreach (EntityClass ec in list.Values)
            if (ec.id == _id)
                return ec;
        return null;
    }
}

public enum EnumSpawnerSource
{
    Unknown,
    Biome,
    StaticSpawner,
    Dynamic
}

public enum EnumDamageSource
{
    Internal,
    External
}

public enum EnumDamageTypes
{
    None,
    Piercing
}

public class DamageSource
{
    public EnumDamageSource damageSource;
    public EnumDamageTypes damageType;

    public DamageSource(EnumDamageSource _source, EnumDamageTypes _type) { damageSource = _source; damageType = _type; }
}

public class Entity
{
    public int entityId;
    public int entityClass;
    public Vector3 position;
    public bool isEntityRemote;
    public bool bIsChunkObserver;
    public EnumSpawnerSource spawnerSource;
    protected bool dead;

    public EntityClass EntityClass => EntityClass.ById(entityClass);

    public virtual bool IsDead() => dead;

    public void SetSpawnerSource(EnumSpawnerSource _source) { spawnerSource = _source; }
}

public class EntityBuffs
{
    private readonly Dictionary<string, float> buffs = new Dictionary<string, float>();
    public readonly Dictionary<string, float> CustomVars = new Dictionary<string, float>();

    public int AddBuff(string _name, int _instigatorId = -1, bool _netSync = true, bool _fromElectrical = false, float _buffDuration = -1f)
    {
        // Only the name and duration are stored; no buff effect runs, and the result is always 0.
        buffs[_name] = _buffDuration;
        return 0;
    }

    public bool HasBuff(string _name) => buffs.ContainsKey(_name);

    public void RemoveBuff(string _name, int _instigatorId = -1, bool _netSync = true) => buffs.Remove(_name);

    public void SetCustomVar(string _name, float _value, bool _netSync = true) { CustomVars[_name] = _value; }

    public IEnumerable<string> Names => buffs.Keys;
}

public class EntityAlive : Entity
{
    public EntityBuffs Buffs = new EntityBuffs();
    public int Health = 100;

    public virtual int DamageEntity(DamageSource _damageSource, int _strength, bool _criticalHit, float _impulseScale = 1f)
    {
        if (dead)
            return 0;
        // Health drops by the full strength with no armor, resistance, critical or damage-type
        // handling, unlike the game's damage path.
        Health -= _strength;
        if (Health <= 0)
            Kill(_damageSource);
        return _strength;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Kill(DamageSource _damageSource)
    {
        Health = 0;
        dead = true;
        // The dead entity leaves the world at once, so GetEntity returns null right after the
        // kill, whereas the game keeps the body in the world for a while.
        GameManager.Instance.World?.RemoveEntity(this);
    }
}

public class EntityPlayer : EntityAlive
{
    public bool IsSpectator;
    public int gameStage;
    public QuestJournal QuestJournal = new QuestJournal();
}

public class QuestJournal
{
    public List<Quest> ActiveQuests = new List<Quest>();
}

public class EntityEnemy : EntityAlive
{
    public bool IsHordeZombie;
    public bool IsBloodMoon;
}

public class EntityTrader : EntityAlive
{
}

public class DictionaryList<TKey, TValue>
{
    public Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>();
    public List<TValue> list = new List<TValue>();

    public void Add(TKey _key, TValue _value)
    {
        dict[_key] = _value;
        list.Add(_value);
    }

    public void Remove(TKey _key)
    {
        if (dict.TryGetValue(_key, out TValue value))
        {
            dict.Remove(_key);
            list.Remove(value);
        }
    }

    public int Count => list.Count;
}

public class PersistentPlayerList
{
    // Land-claim blocks, keyed by their position.
    private Dictionary<Vector3i, int> m_lpBlockMap = new Dictionary<Vector3i, int>();

    public void PlaceLandClaim(Vector3i _pos, int _ownerEntityId) { m_lpBlockMap[_pos] = _ownerEntityId; }
}

public class PrefabInstance
{
    public string name;
    public Vector3i boundingBoxPosition;
    public Vector3i boundingBoxSize;
}

public class SleeperVolume
{
    public PrefabInstance PrefabInstance;
    public List<string> SleeperClasses = new List<string>();
    public Vector3 spawnPosition;

    // Spawns one sleeper of the volume's group each update until none is left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawn(World _world)
    {
        if (SleeperClasses.Count == 0)
            return;
        int lastClassId = -1;
        int classId = EntityGroups.GetRandomFromGroup(SleeperClasses[0], ref lastClassId);
        SleeperClasses.RemoveAt(0);
        if (classId > 0)
            _world.SpawnEntityInWorld(EntityFactory.CreateEntity(classId, spawnPosition));
    }
}

public class Quest
{
    public enum PositionDataTypes
    {
        POIPosition,
        POISize
    }

    public enum QuestState
    {
        NotStarted,
        InProgress,
        Completed
    }

    public string ID;
    public PrefabInstance QuestPrefab;
    public QuestState CurrentState;
    public byte CurrentPhase;
    public Dictionary<PositionDataTypes, Vector3> PositionData = new Dictionary<PositionDataTypes, Vector3>();

    public bool GetPositionData(out Vector3 _pos, PositionDataTypes _type) => PositionData.TryGetValue(_type, out _pos);
}

// Entity groups: each group lists class names with a weight; a pick is a weighted draw.
public static class EntityGroups
{
    public static Dictionary<string, List<KeyValuePair<string, float>>> list = new Dictionary<string, List<KeyValuePair<string, float>>>(StringComparer.OrdinalIgnoreCase);
    public static System.Random Random = new System.Random(1);

    public static void Add(string _group, string _className, float _prob)
    {
        if (!list.TryGetValue(_group, out var entries))
            list[_group] = entries = new List<KeyValuePair<string, float>>();
        entries.Add(new KeyValuePair<string, float>(_className, _prob));
    }

    /// <summary>
    /// The _random argument is ignored: every draw comes from the shared generator seeded with 1,
    /// so picks repeat from run to run, unlike the game, which draws from the generator it is
    /// given.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetRandomFromGroup(string _sEntityGroupName, ref int lastClassId, object _random = null)
    {
        if (_sEntityGroupName == null || !list.TryGetValue(_sEntityGroupName, out var entries) || entries.Count == 0)
            return 0;
        float total = 0f;
        foreach (var e in entries)
            total += e.Value;
        float roll = (float)Random.NextDouble() * total;
        foreach (var e in entries)
        {
            roll -= e.Value;
            if (roll <= 0f)
                return lastClassId = EntityClass.GetId(e.Key);
        }
        return lastClassId = EntityClass.GetId(entries[entries.Count - 1].Key);
    }
}

public static class EntityFactory
{
    private static int nextEntityId = 1000;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Entity CreateEntity(int _entityClass, Vector3 _pos)
    {
        EntityClass ec = EntityClass.ById(_entityClass);
        if (ec == null)
            return null;
        // Only these two runtime types are made, chosen by isEnemy, where the game creates the
        // entity type its class names.
        Entity entity = ec.isEnemy ? new EntityEnemy() : new EntityAlive();
        entity.entityId = nextEntityId++;
        entity.entityClass = _entityClass;
        entity.position = _pos;
        return entity;
    }
}

public class EntitySpawner
{
    public string entityGroup;
    public Vector3 position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn(World _world)
    {
        int lastClassId = -1;
        int classId = EntityGroups.GetRandomFromGroup(entityGroup, ref lastClassId);
        if (classId > 0)
            _world.SpawnEntityInWorld(EntityFactory.CreateEntity(classId, position));
    }
}

// The biome spawner: each tick picks a player and a spot near them; Update spawns one creature of
// that spot's biome group (its night group at night) while fewer than MaxAlive enemies live.
public class SpawnManagerBiomes
{
    private readonly World world;
    public int MaxAlive = 12;
    public float SpawnDistance = 30f;

    public SpawnManagerBiomes(World _world) { world = _world; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(string _spawnerName, bool _bSpawnEnemyEntities, object _userData)
    {
        if (!_bSpawnEnemyEntities || !(_userData is Vector3 pos) || world.Entities.Count - world.Players.Count >= MaxAlive)
            return;
        BiomeDefinition biome = world.GetBiome((int)pos.x, (int)pos.z);
        if (biome == null)
            return;
        int lastClassId = -1;
        int classId = EntityGroups.GetRandomFromGroup(world.IsDaytime() ? biome.spawnGroupDay : biome.spawnGroupNight, ref lastClassId);
        if (classId > 0)
            world.SpawnEntityInWorld(EntityFactory.CreateEntity(classId, pos));
    }

    public void Tick(System.Random _random)
    {
        List<EntityPlayer> players = world.GetPlayers();
        if (players.Count == 0)
            return;
        EntityPlayer player = players[_random.Next(players.Count)];
        double angle = _random.NextDouble() * Math.PI * 2;
        var pos = new Vector3(player.position.x + (float)Math.Cos(angle) * SpawnDistance, 0f, player.position.z + (float)Math.Sin(angle) * SpawnDistance);
        pos.y = world.GetHeightAt(pos.x, pos.z);
        Update("BiomeSpawner", true, pos);
    }
}

// The weather: a storm strength from 0 (calm) to 1.
public class WeatherManager
{
    public static WeatherManager Instance { get; } = new WeatherManager();
    /// <summary>
    /// Storm strength changes only when this field is set directly; no weather runs in this stub.
    /// </summary>
    public float stormStrength;

    public float GetStormStrength() => stormStrength;
}

public class World
{
    public DictionaryList<int, Entity> Entities = new DictionaryList<int, Entity>();
    public DictionaryList<int, EntityPlayer> Players = new DictionaryList<int, EntityPlayer>();
    public bool isEventBloodMoon;
    public ulong worldTime = 8000;
    public float terrainHeight = 40f;

    // Biome areas, split on x: every x below a bound lies in that bound's biome.
    public List<KeyValuePair<int, BiomeDefinition>> BiomeBounds = new List<KeyValuePair<int, BiomeDefinition>>();

    public List<EntityPlayer> GetPlayers() => Players.list;

    public Entity GetEntity(int _id) => Entities.dict.TryGetValue(_id, out Entity e) ? e : null;

    /// <summary>
    /// Biome depends on x alone, unlike the game's biome map: with bounds 100 and 200, x 150 gives
    /// the second bound's biome, and x 500, past every bound, falls in the last one.
    /// </summary>
    public BiomeDefinition GetBiome(int _x, int _z)
    {
        foreach (var bound in BiomeBounds)
            if (_x < bound.Key)
                return bound.Value;
        return BiomeBounds.Count > 0 ? BiomeBounds[BiomeBounds.Count - 1].Value : null;
    }

    public ulong GetWorldTime() => worldTime;

    public bool IsDaytime()
    {
        // The day window is fixed at 4:00 to 22:00 at 1000 ticks per hour, where the game takes it
        // from its day-light-length setting; worldTime 8000 gives hour 8, daytime.
        ulong hour = worldTime % 24000 / 1000;
        return hour >= 4 && hour < 22;
    }

    /// <summary>
    /// Every point has the same height, terrainHeight, whatever the coordinates, here and in
    /// GetHeightAt, unlike the game's terrain lookup.
    /// </summary>
    public float GetTerrainHeight(int _x, int _z) => terrainHeight;

    public float GetHeightAt(float _x, float _z) => terrainHeight;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnEntityInWorld(Entity _entity)
    {
        if (_entity == null)
            return;
        Entities.Add(_entity.entityId, _entity);
        if (_entity is EntityPlayer player)
            Players.Add(player.entityId, player);
    }

    public void RemoveEntity(Entity _entity)
    {
        Entities.Remove(_entity.entityId);
        Players.Remove(_entity.entityId);
    }
}

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;

    public World World;
    public PersistentPlayerList persistentPlayers = new PersistentPlayerList();
    public SpawnManagerBiomes spawnManagerBiomes;
    public List<SleeperVolume> sleeperVolumes = new List<SleeperVolume>();
    public int SpawnIntervalFrames = 20;
    public float SleeperWakeDistance = 40f;
    private readonly System.Random random = new System.Random(7);
    private long frame;

    public GameManager(World _world)
    {
        World = _world;
        spawnManagerBiomes = new SpawnManagerBiomes(_world);
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnEntityInWorld(Entity _entity) => World.SpawnEntityInWorld(_entity);

    // One frame: world time advances, sleeper volumes near a player spawn, and every
    // SpawnIntervalFrames the biome spawner runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        // World time advances one tick per frame, so a 24000-tick day takes 24000 Update calls,
        // where the game advances it with elapsed time.
        World.worldTime++;
        foreach (SleeperVolume volume in sleeperVolumes)
            foreach (EntityPlayer player in World.GetPlayers())
                if (Vector3.Distance(player.position, volume.spawnPosition) <= SleeperWakeDistance)
                {
                    volume.UpdateSpawn(World);
                    break;
                }
        if (++frame % SpawnIntervalFrames == 0)
            spawnManagerBiomes.Tick(random);
    }
}
