/*
 * Reflection-based helpers and lookups that the partial spawn patcher class uses to decide what to
 * spawn and where. Spawn rule controllers are built lazily under one lock with a retry delay, from
 * rule files found by probing fixed paths and then searching the mod root. Entity class names and
 * numeric ids are mapped both ways through a shared cache, with the game's class registry read by
 * reflection as a fallback. A vanilla group name can be turned into a random follower class. Group
 * names are parsed for biome, game-stage token and spawn context, and separate checks cover land
 * claims, the optional safe-biome add-on, the current day and player buffs that force a tier.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace GarroRel
{
    public static partial class SpawnDebugPatcher
    {
        /// <summary>
        /// Tries each name in order, property before field, including non-public instance members,
        /// and returns the first value that converts to a Vector3. Getter exceptions are swallowed
        /// so one bad member does not stop the search, and on failure vector is left at
        /// Vector3.zero.
        /// </summary>
        private static bool TryGetVector3Member(object source, out Vector3 vector, params string[] memberNames)
        {
            vector = Vector3.zero;
            if (source == null || memberNames == null || memberNames.Length == 0)
                return false;

            Type type = source.GetType();
            foreach (string memberName in memberNames)
            {
                if (string.IsNullOrEmpty(memberName))
                    continue;

                PropertyInfo property = type.GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (property != null)
                {
                    object value = null;
                    try { value = property.GetValue(source, null); } catch { }
                    if (TryConvertToVector3(value, out vector))
                        return true;
                }

                FieldInfo field = type.GetField(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                {
                    object value = null;
                    try { value = field.GetValue(source); } catch { }
                    if (TryConvertToVector3(value, out vector))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts a boxed Vector3 directly, or any type whose simple name is "Vector3i" in any
        /// casing, whose x, y and z are read as numbers. If any of the three cannot be read the
        /// whole conversion fails, and vector stays zero because it is only assigned at the end.
        /// </summary>
        private static bool TryConvertToVector3(object value, out Vector3 vector)
        {
            vector = Vector3.zero;
            if (value == null)
                return false;

            if (value is Vector3)
            {
                vector = (Vector3)value;
                return true;
            }

            Type type = value.GetType();
            if (!string.Equals(type.Name, "Vector3i", StringComparison.OrdinalIgnoreCase))
                return false;

            float x;
            float y;
            float z;
            // Lowercase names are tried before uppercase, so a type with both uses the lowercase
            // member.
            if (!TryGetFloatMember(value, out x, "x", "X") ||
                !TryGetFloatMember(value, out y, "y", "Y") ||
                !TryGetFloatMember(value, out z, "z", "Z"))
                return false;

            vector = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Uses the same property-then-field search as the Vector3 lookup, leaving -1 in result
        /// when no name yields a value that Convert.ToInt32 accepts.
        /// </summary>
        private static bool TryGetIntMember(object source, out int result, params string[] memberNames)
        {
            result = -1;
            if (source == null || memberNames == null || memberNames.Length == 0)
                return false;

            Type type = source.GetType();
            foreach (string memberName in memberNames)
            {
                if (string.IsNullOrEmpty(memberName))
                    continue;

                PropertyInfo property = type.GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (property != null)
                {
                    object value = null;
                    try { value = property.GetValue(source, null); } catch { }
                    if (TryConvertToInt(value, out result))
                        return true;
                }

                FieldInfo field = type.GetField(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                {
                    object value = null;
                    try { value = field.GetValue(source); } catch { }
                    if (TryConvertToInt(value, out result))
                        return true;
                }
            }

            return false;
        }

        private static bool TryGetFloatMember(object source, out float result, params string[] memberNames)
        {
            result = 0f;
            int intValue;
            // The integer pass runs first, so any member Convert.ToInt32 accepts comes back as a
            // whole number. The float search below is reached only when every name fails that
            // integer conversion.
            if (TryGetIntMember(source, out intValue, memberNames))
            {
                result = intValue;
                return true;
            }

            if (source == null || memberNames == null || memberNames.Length == 0)
                return false;

            Type type = source.GetType();
            foreach (string memberName in memberNames)
            {
                if (string.IsNullOrEmpty(memberName))
                    continue;

                PropertyInfo property = type.GetProperty(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (property != null)
                {
                    object value = null;
                    try { value = property.GetValue(source, null); } catch { }
                    if (TryConvertToFloat(value, out result))
                        return true;
                }

                FieldInfo field = type.GetField(memberName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (field != null)
                {
                    object value = null;
                    try { value = field.GetValue(source); } catch { }
                    if (TryConvertToFloat(value, out result))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Convert.ToInt32 handles boxed numeric types and numeric strings. Anything it rejects,
        /// such as a non-numeric string or an out-of-range value, throws and is reported as false
        /// with result -1.
        /// </summary>
        private static bool TryConvertToInt(object value, out int result)
        {
            result = -1;
            if (value == null)
                return false;
            try
            {
                result = Convert.ToInt32(value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Follows the same pattern as the integer conversion, with 0 as the failure value.
        /// </summary>
        private static bool TryConvertToFloat(object value, out float result)
        {
            result = 0f;
            if (value == null)
                return false;
            try
            {
                result = Convert.ToSingle(value);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the cached main-rules controller, or builds it under ControllerSync. A failed
        /// build leaves the field null. Because the attempt time is stamped before loading, calls
        /// within the next 5 seconds return false immediately instead of retrying.
        /// </summary>
        private static bool TryGetController(out ServerSpawnController controller)
        {
            lock (ControllerSync)
            {
                if (_controller != null)
                {
                    controller = _controller;
                    return true;
                }

                DateTime now = DateTime.UtcNow;
                // Example: an attempt at t = 100 s that threw means a call at 103 s gets false
                // here, while one at 106 s tries the load again.
                if ((now - _lastControllerLoadAttempt).TotalSeconds < 5)
                {
                    controller = null;
                    return false;
                }

                _lastControllerLoadAttempt = now;
                try
                {
                    // The mod root may not be set yet when the first spawn arrives; initializing
                    // the mod context here lets the path lookup work on that first call.
                    string modRoot = GetConfiguredModRoot();
                    if (string.IsNullOrEmpty(modRoot))
                    {
                        InitializeModContext(null);
                        modRoot = GetConfiguredModRoot();
                    }

                    string rulesPath = ResolveMainRulesPath(modRoot);

                    // The logger is assigned before the controller is built, so messages produced
                    // while loading the merged rules reach the same log.
                    ServerSpawnController.Logger = (string msg) => LogPink(msg);
                    _controller = ServerSpawnController.CreateFromMods(rulesPath);

                    LogPink("[GARDENIA-SpawnDebug] Main rules path: " + rulesPath);
                    LogPink("[GARDENIA-SpawnDebug] Controller ready (merged all mods). activationGS=" + _controller.GetActivationGameStage());

                    // [DIAG] Enumerate ALL EntityClass static fields — including private ones.
                    // This identifies where the vanilla class list lives regardless of field name or visibility.
                    try
                    {
                        // This probe runs only after a successful build, and its own try keeps a
                        // logging failure from reaching the outer catch.
                        System.Reflection.FieldInfo[] allFields = typeof(EntityClass).GetFields(
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                        string allFieldNames = string.Join(", ", System.Array.ConvertAll(allFields,
                            f => f.Name + "(" + f.FieldType.Name + ")"));
                        LogPink("[GARDENIA-SpawnDebug][DIAG] EntityClass static fields: " + allFieldNames);
                    }
                    catch (Exception ex)
                    {
                        LogPink("[GARDENIA-SpawnDebug][DIAG] field probe failed: " + ex.Message);
                    }

                }
                catch (Exception ex)
                {
                    // Any failure while resolving or building lands here. _controller stays null,
                    // so the next call after the delay tries again.
                    LogPink("[GARDENIA-SpawnDebug] Failed to load spawn rules: " + ex.Message);
                }

                controller = _controller;
                return controller != null;
            }
        }

        /// <summary>
        /// Builds the controller for the low game-stage rule file with the same lazy, throttled
        /// pattern as the main one. It keeps its own timestamp, so a failing low-stage load does
        /// not delay the main load, though both share the ControllerSync lock.
        /// </summary>
        private static bool TryGetControllerLowGs(out ServerSpawnController controller)
        {
            lock (ControllerSync)
            {
                if (_controllerLowGs != null)
                {
                    controller = _controllerLowGs;
                    return true;
                }

                DateTime now = DateTime.UtcNow;
                if ((now - _lastControllerLowGsLoadAttempt).TotalSeconds < 5)
                {
                    controller = null;
                    return false;
                }

                _lastControllerLowGsLoadAttempt = now;
                try
                {
                    string modRoot = GetConfiguredModRoot();
                    if (string.IsNullOrEmpty(modRoot))
                    {
                        InitializeModContext(null);
                        modRoot = GetConfiguredModRoot();
                    }

                    string rulesPath = ResolveLowGsMainRulesPath(modRoot);
                    ServerSpawnController.Logger = (string msg) => LogPink(msg);
                    _controllerLowGs = ServerSpawnController.CreateFromModsLowGs(rulesPath);

                    LogPink("[GARDENIA-SpawnDebug][LowGS] Main LowGS rules path: " + rulesPath);
                    LogPink("[GARDENIA-SpawnDebug][LowGS] Controller ready (merged all mods). activationGS=" + _controllerLowGs.GetActivationGameStage());
                }
                catch (Exception ex)
                {
                    LogPink("[GARDENIA-SpawnDebug][LowGS] Failed to load LowGS spawn rules: " + ex.Message);
                }

                controller = _controllerLowGs;
                return controller != null;
            }
        }

        /// <summary>
        /// Picks the main rules file. Fixed candidates are tried in order, current name before
        /// legacy name within each folder, and then the whole mod root is searched recursively.
        /// With no mod root a relative path is returned without checking that it exists.
        /// </summary>
        private static string ResolveMainRulesPath(string modRoot)
        {
            if (string.IsNullOrEmpty(modRoot))
                return Path.Combine("GarroRel", "SylanoCustomZombieSpawnRules.json");

            string[] preferred = new string[]
            {
                Path.Combine(modRoot, "GarroRel", "SylanoCustomZombieSpawnRules.json"),
                Path.Combine(modRoot, "SylanoCustomZombieSpawnRules.json"),
                Path.Combine(modRoot, "Config", "SylanoCustomZombieSpawnRules.json"),
                Path.Combine(modRoot, "GarroRel", "spawn_rules.json"), // legacy name
                Path.Combine(modRoot, "spawn_rules.json"), // legacy name
                Path.Combine(modRoot, "Config", "spawn_rules.json") // legacy name
            };

            foreach (string path in preferred)
            {
                if (File.Exists(path))
                    return path;
            }

            try
            {
                // The recursive search mixes current and legacy names, so a legacy file nearer the
                // root is preferred over a deeper file with the current name.
                string[] all = Directory.GetFiles(modRoot, "SylanoCustomZombieSpawnRules.json", SearchOption.AllDirectories)
                    .Concat(Directory.GetFiles(modRoot, "spawn_rules.json", SearchOption.AllDirectories)) // legacy name
                    .ToArray();
                if (all != null && all.Length > 0)
                {
                    // Ranks by folder depth below the mod root, counting separators in the
                    // relative path, then by full path length. Example: root/a/b/x.json has two
                    // separators and root/c/x.json has one, so the second wins.
                    string best = all
                        .OrderBy(path => (path.StartsWith(modRoot, StringComparison.OrdinalIgnoreCase)
                            ? path.Substring(modRoot.Length).TrimStart('\\', '/')
                            : path).Count(c => c == '\\' || c == '/'))
                        .ThenBy(path => path.Length)
                        .FirstOrDefault();
                    if (!string.IsNullOrEmpty(best))
                        return best;
                }
            }
            catch
            {
            }

            // When nothing is found or the search throws, the first candidate is returned even
            // though it does not exist, so the caller still receives a concrete path to load and
            // log.
            return preferred[0];
        }

        /// <summary>
        /// Same search as the main rules path but for the low game-stage file, except that the root
        /// itself is checked before the GarroRel subfolder and there is no legacy name.
        /// </summary>
        private static string ResolveLowGsMainRulesPath(string modRoot)
        {
            if (string.IsNullOrEmpty(modRoot))
                return Path.Combine("GarroRel", "SylanoCustomZombieSpawnRulesLowGS.json");

            string[] preferred = new string[]
            {
                Path.Combine(modRoot, "SylanoCustomZombieSpawnRulesLowGS.json"),
                Path.Combine(modRoot, "GarroRel", "SylanoCustomZombieSpawnRulesLowGS.json"),
                Path.Combine(modRoot, "Config", "SylanoCustomZombieSpawnRulesLowGS.json")
            };

            foreach (string path in preferred)
            {
                if (File.Exists(path))
                    return path;
            }

            try
            {
                string[] all = Directory.GetFiles(modRoot, "SylanoCustomZombieSpawnRulesLowGS.json", SearchOption.AllDirectories);
                if (all != null && all.Length > 0)
                {
                    string best = all
                        .OrderBy(path => (path.StartsWith(modRoot, StringComparison.OrdinalIgnoreCase)
                            ? path.Substring(modRoot.Length).TrimStart('\\', '/')
                            : path).Count(c => c == '\\' || c == '/'))
                        .ThenBy(path => path.Length)
                        .FirstOrDefault();
                    if (!string.IsNullOrEmpty(best))
                        return best;
                }
            }
            catch
            {
            }

            return preferred[0];
        }

        /// <summary>
        /// Maps a class name to its numeric id. Positive cached ids are returned directly;
        /// otherwise EntityClass.GetId is asked, and then the registry dictionary is read by
        /// reflection. Only positive results are cached, so a name that failed is looked up again
        /// on every call, and the result is 0 when nothing was found.
        /// </summary>
        private static int ResolveEntityClassId(string className)
        {
            // Check cache first
            int cachedId;
            if (EntityClassIdCache.TryGetValue(className, out cachedId))
            {
                if (cachedId > 0) return cachedId;
            }

            int id = EntityClass.GetId(className);
            // Negative ids from the game are folded into 0, the single not-found value used below.
            if (id <= 0) id = 0;
            
            // If EntityClass.GetId() returns 0, try reflection to query EntityClass registry
            if (id == 0)
            {
                try
                {
                    System.Type entityClassType = typeof(EntityClass);
                    
                    // 'list' is the static class registry on EntityClass
                    FieldInfo listField = entityClassType.GetField("list", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (listField != null)
                    {
                        object listInstance = listField.GetValue(null);
                        
                        if (listInstance != null)
                        {
                            // [DIAG] Probe dictionary state once to distinguish pre-registration vs registered-under-different-name
                            if (!_entityClassListDiagDone)
                            {
                                // The flag is set before probing, so a probe that throws is still
                                // not repeated.
                                _entityClassListDiagDone = true;
                                try
                                {
                                    PropertyInfo countProp = listInstance.GetType().GetProperty("Count");
                                    // Count is read through reflection because the registry's
                                    // concrete type is only known at runtime; -1 in the log means
                                    // no Count property was found.
                                    int dictCount = countProp != null ? (int)countProp.GetValue(listInstance, null) : -1;
                                    LogPink("[GARDENIA-SpawnDebug][DIAG] EntityClass.list found: type=" + listInstance.GetType().Name + " count=" + dictCount);
                                    // Probe a few names to see what IS registered
                                    foreach (string probe in new[] { "bossGARDENIADumdum", "GARDENIADumdumMinion", "zombieArlene", "zombieSpider" })
                                    {
                                        int probeId = EntityClass.GetId(probe);
                                        LogPink("[GARDENIA-SpawnDebug][DIAG] GetId('" + probe + "')=" + probeId);
                                    }
                                }
                                catch (Exception diagEx)
                                {
                                    LogPink("[GARDENIA-SpawnDebug][DIAG] diagnostic failed: " + diagEx.Message);
                                }
                            }
                            
                            // Looks for TryGetValue(string, out EntityClass), so this branch only
                            // works when the registry is keyed by class name with EntityClass
                            // values.
                            MethodInfo tryGetValueMethod = listInstance.GetType().GetMethod("TryGetValue", new[] { typeof(string), entityClassType.MakeByRefType() });
                            
                            if (tryGetValueMethod != null)
                            {
                                object[] getValueParams = new object[] { className, null };
                                // Invoke writes the out argument back into getValueParams[1],
                                // which is where the found class is read from.
                                bool success = (bool)tryGetValueMethod.Invoke(listInstance, getValueParams);
                                
                                if (success && getValueParams[1] != null)
                                {
                                    // id is read through reflection as an instance field of the
                                    // found EntityClass, public or not.
                                    FieldInfo idField = entityClassType.GetField("id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                                    if (idField != null)
                                    {
                                        id = (int)idField.GetValue(getValueParams[1]);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The error goes through ThrottledLog under a single key, and id stays 0 so
                    // nothing is cached.
                    ThrottledLog("reflect-err", "[GARDENIA-SpawnDebug] Reflection fallback error: " + ex.Message);
                }
            }

            // Cache the result if we found a valid ID
            if (id > 0)
            {
                EntityClassIdCache[className] = id;
            }
            
            return id <= 0 ? 0 : id;
        }

        /// <summary>
        /// Chooses a vanilla group name from biome and time of day using case-insensitive matches,
        /// and any biome not listed, including an empty one, gets the pine-forest group. It roughly
        /// reverses ResolveBiomeFromGroup: ZombiesNight maps to pine_forest, which maps back to
        /// ZombiesNight at night.
        /// </summary>
        private static string GetVanillaGroupForBiome(string biome, bool isNight)
        {
            if (isNight)
            {
                if (string.Equals(biome, "burnt_forest", StringComparison.OrdinalIgnoreCase)) return "ZombiesBurntForestNight";
                if (string.Equals(biome, "desert", StringComparison.OrdinalIgnoreCase)) return "ZombiesDesertNight";
                if (string.Equals(biome, "snow", StringComparison.OrdinalIgnoreCase)) return "ZombiesSnowNight";
                if (string.Equals(biome, "wasteland", StringComparison.OrdinalIgnoreCase)) return "ZombiesWastelandNight";
                return "ZombiesNight"; // pine_forest or default
            }
            else
            {
                if (string.Equals(biome, "burnt_forest", StringComparison.OrdinalIgnoreCase)) return "ZombiesBurntForest";
                if (string.Equals(biome, "desert", StringComparison.OrdinalIgnoreCase)) return "ZombiesDesert";
                if (string.Equals(biome, "snow", StringComparison.OrdinalIgnoreCase)) return "ZombiesSnow";
                if (string.Equals(biome, "wasteland", StringComparison.OrdinalIgnoreCase)) return "ZombiesWasteland";
                return "ZombiesAll"; // pine_forest or default
            }
        }


        /// <summary>
        /// Finds a class name for an id, first by scanning the id cache and then by enumerating the
        /// registry dictionary through reflection. It returns null for id 0, when nothing matches,
        /// or on any reflection error. A name found in the registry is added to the cache, so later
        /// lookups in either direction can skip reflection.
        /// </summary>
        private static string ReverseResolveEntityClassName(int classId)
        {
            if (classId == 0) return null;

            // First try cache
            foreach (KeyValuePair<string, int> cached in EntityClassIdCache)
            {
                // The cache can hold several names for one id; the first one enumerated is
                // returned.
                if (cached.Value == classId) return cached.Key;
            }

            // Fall back to live registry enumeration via reflection
            try
            {
                System.Type entityClassType = typeof(EntityClass);
                FieldInfo listField = entityClassType.GetField("list", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (listField == null) return null;

                object listInstance = listField.GetValue(null);
                if (listInstance == null) return null;

                MethodInfo enumeratorMethod = listInstance.GetType().GetMethod("GetEnumerator", BindingFlags.Public | BindingFlags.Instance);
                if (enumeratorMethod == null) return null;

                FieldInfo idField = entityClassType.GetField("id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (idField == null) return null;

                // The enumerator is driven by hand through MoveNext and Current because the
                // dictionary's generic types are only known at runtime.
                object enumerator = enumeratorMethod.Invoke(listInstance, null);
                MethodInfo moveNext = enumerator.GetType().GetMethod("MoveNext");
                PropertyInfo current = enumerator.GetType().GetProperty("Current");
                if (moveNext == null || current == null) return null;

                while ((bool)moveNext.Invoke(enumerator, null))
                {
                    object kvp = current.GetValue(enumerator, null);
                    Type kvpType = kvp.GetType();
                    PropertyInfo keyProp = kvpType.GetProperty("Key");
                    PropertyInfo valueProp = kvpType.GetProperty("Value");
                    if (keyProp == null || valueProp == null) continue;
                    object val = valueProp.GetValue(kvp, null);
                    if (val == null) continue;
                    // The direct int cast requires the id field to hold an int; any other type
                    // throws, and the catch below turns that into null.
                    int valId = (int)idField.GetValue(val);
                    if (valId == classId)
                    {
                        string name = keyProp.GetValue(kvp, null) as string;
                        if (!string.IsNullOrEmpty(name))
                        {
                            EntityClassIdCache[name] = classId;
                            return name;
                        }
                    }
                }
            }
            catch { }

            return null;
        }

        // Calls the game's EntityGroups.GetRandomFromGroup via reflection.
        // Returns true and sets entityClass when a class name can be resolved.
        private static bool TryGetVanillaFollowerClass(string biome, bool isNight, out string entityClass)
        {
            entityClass = string.Empty;
            try
            {
                string group = GetVanillaGroupForBiome(biome, isNight);
                Type egType = AccessTools.TypeByName("EntityGroups");
                if (egType == null) return false;

                MethodInfo method = egType.GetMethod("GetRandomFromGroup",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
                if (method == null) return false;

                // Arguments are built from parameter types alone: every string gets the group
                // name, int or ref int parameters get -1, and the rest get their default value or
                // null. Example: a (string, ref int) signature is called with (group, -1).
                ParameterInfo[] p = method.GetParameters();
                object[] args = new object[p.Length];
                for (int i = 0; i < p.Length; i++)
                {
                    Type pt = p[i].ParameterType;
                    if (pt == typeof(string)) args[i] = group;
                    else if (pt == typeof(int).MakeByRefType() || pt == typeof(int)) args[i] = -1;
                    else args[i] = p[i].HasDefaultValue ? p[i].DefaultValue : null;
                }

                // An instance method is called on a freshly created EntityGroups, which needs a
                // public parameterless constructor; otherwise Activator throws and the catch
                // returns false.
                object entityGroupsInstance = method.IsStatic ? null : System.Activator.CreateInstance(egType);
                object classIdObj = method.Invoke(entityGroupsInstance, args);
                if (classIdObj == null) return false;
                // A result that is not an int throws on this cast and ends in the catch, and id 0
                // is treated as no pick.
                int classId = (int)classIdObj;
                if (classId == 0) return false;

                // The game call yields an id while the out value is a class name, so the id is
                // mapped back through the cache or the registry.
                string reversed = ReverseResolveEntityClassName(classId);
                if (string.IsNullOrEmpty(reversed)) return false;

                entityClass = reversed;
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Decides whether a spawn group counts as one this mod handles. A name with a game-stage
        /// token is accepted only if the controller has a tier for that stage. Otherwise membership
        /// in WildernessGroups, or "Zombie" anywhere in the name in any case, is enough. minGs
        /// stays -1 unless a token was found.
        /// </summary>
        private static bool IsSimilarGardeniaGroup(string groupName, ServerSpawnController controller, out int minGs)
        {
            minGs = -1;
            if (string.IsNullOrEmpty(groupName) || controller == null)
                return false;

            if (TryExtractGsToken(groupName, out minGs))
                return controller.HasTierForGameStage(minGs);

            if (WildernessGroups.Contains(groupName))
                return true;

            return groupName.IndexOf("Zombie", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Finds the first "GS", in either case, that is followed by 3 to 6 digits, and parses
        /// those digits. Example: "GroupGS0150" yields 150, while "GroupGS12" is skipped for having
        /// only two digits and the scan moves on.
        /// </summary>
        private static bool TryExtractGsToken(string value, out int minGs)
        {
            minGs = -1;
            if (string.IsNullOrEmpty(value))
                return false;

            // The bound leaves room for at least one character after "GS", so a name ending in
            // "GS" is not examined there.
            for (int i = 0; i < value.Length - 2; i++)
            {
                if ((value[i] != 'G' && value[i] != 'g') || (value[i + 1] != 'S' && value[i + 1] != 's'))
                    continue;

                int j = i + 2;
                int numberStart = j;
                while (j < value.Length && char.IsDigit(value[j]))
                    j++;

                // Capping the run at six digits keeps the parsed value well inside int range.
                int digits = j - numberStart;
                if (digits < 3 || digits > 6)
                    continue;

                int parsed;
                if (int.TryParse(value.Substring(numberStart, digits), out parsed))
                {
                    minGs = parsed;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Public entry point for the private land-claim check.
        /// </summary>
        public static bool PublicIsNearAnyLandClaim(Vector3 pos) => IsNearAnyLandClaim(pos);

        /// <summary>
        /// Reports whether pos lies within ClaimBlockExclusionRadius of any land-claim block,
        /// measured on x and z only, so height is ignored. Claim positions are the keys of the
        /// private m_lpBlockMap dictionary on the persistent player list. No game manager, no
        /// player list, no claims or any exception all count as not near.
        /// </summary>
        private static bool IsNearAnyLandClaim(Vector3 pos)
        {
            try
            {
                var gm = GameManager.Instance;
                if (gm == null)
                    return false;

                var pPlayers = gm.persistentPlayers;
                if (pPlayers == null)
                    return false;

                var m_lpBlockMapField = AccessTools.Field(typeof(PersistentPlayerList), "m_lpBlockMap");
                if (m_lpBlockMapField == null)
                    return false;

                var claims = m_lpBlockMapField.GetValue(pPlayers) as System.Collections.IDictionary;
                if (claims == null || claims.Count == 0)
                    return false;

                // Comparing squared distances avoids a square root. Example with a radius of 10: a
                // claim at x 0, z 0 and a position at x 6, z 8 give 36 + 64 = 100, which is within
                // 100, so the spot counts as near.
                float radiusSq = ClaimBlockExclusionRadius * ClaimBlockExclusionRadius;

                // The foreach casts each key to Vector3i; a key of another type throws and ends in
                // the catch as false.
                foreach (Vector3i claimPos in claims.Keys)
                {
                    float dx = claimPos.x - pos.x;
                    float dz = claimPos.z - pos.z;
                    if (dx * dx + dz * dz <= radiusSq)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Guesses a biome from substrings of a group name, checked in a fixed order so that
        /// "Burnt" wins over the "Forest" it also contains: "ZombiesBurntForestNight" gives
        /// burnt_forest, not pine_forest. Forest, Downtown and the two generic groups map to
        /// pine_forest, and anything else gives an empty string.
        /// </summary>
        private static string ResolveBiomeFromGroup(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
                return string.Empty;

            if (groupName.IndexOf("Burnt", StringComparison.OrdinalIgnoreCase) >= 0)
                return "burnt_forest";
            if (groupName.IndexOf("Desert", StringComparison.OrdinalIgnoreCase) >= 0)
                return "desert";
            if (groupName.IndexOf("Snow", StringComparison.OrdinalIgnoreCase) >= 0)
                return "snow";
            if (groupName.IndexOf("Wasteland", StringComparison.OrdinalIgnoreCase) >= 0)
                return "wasteland";
            if (groupName.IndexOf("Forest", StringComparison.OrdinalIgnoreCase) >= 0 ||
                groupName.IndexOf("Downtown", StringComparison.OrdinalIgnoreCase) >= 0 ||
                string.Equals(groupName, "ZombiesAll", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(groupName, "ZombiesNight", StringComparison.OrdinalIgnoreCase))
                return "pine_forest";

            return string.Empty;
        }

        /// <summary>
        /// Asks the safe-biome add-on whether a biome is safe, and returns false whenever the
        /// add-on cannot answer. That covers no method, an assembly outside the active mod's
        /// folders, a null result and a thrown call. The missing-add-on message is logged once,
        /// guarded by _forestSafeModuleMissingLogged.
        /// </summary>
        private static bool IsSafeBiomeByModule(string biomeName)
        {
            if (string.IsNullOrWhiteSpace(biomeName))
                return false;

            MethodInfo method = GetForestSafeBiomeMethod();
            // A method found in an assembly loaded from elsewhere is ignored, and its cached
            // lookup is cleared so that the next call resolves it again rather than reusing it.
            if (method != null && !IsForestSafeAssemblyFromActiveMod(method.DeclaringType?.Assembly))
            {
                method = null;
                _forestSafeIsSafeBiomeMethod = null;
                _forestSafeIsSafeBiomeMethodResolved = false;
                ThrottledLog(
                    "forest-safe-assembly-outside-active-mod",
                    "[GARDENIA-SpawnDebug] ForestSafe assembly detected outside active mod path; safe-biome bypass disabled.");
            }
            if (method != null)
            {
                try
                {
                    object result = method.Invoke(null, new object[] { biomeName });
                    if (result is bool)
                        return (bool)result;
                    // Non-bool results go through Convert.ToBoolean, which accepts numbers and
                    // "true"/"false" strings; other types throw and land in the catch.
                    if (result != null)
                        return Convert.ToBoolean(result);
                }
                catch (Exception ex)
                {
                    ThrottledLog(
                        "forest-safe-api-call-fail",
                        "[GARDENIA-SpawnDebug] ForestSafe API call failed; safe-biome bypass disabled: " + ex.Message);
                }
            }

            // This is also reached after a null result or a failed call, not only when the add-on
            // is absent.
            if (!_forestSafeModuleMissingLogged)
            {
                _forestSafeModuleMissingLogged = true;
                ThrottledLog(
                    "forest-safe-api-missing",
                    "[GARDENIA-SpawnDebug] SylanoCustomZombieForestSafe missing/inactive; forest safe-zone bypass is disabled.");
            }
            return false;
        }

        /// <summary>
        /// Accepts the assembly only if its normalized file location starts, case-insensitively,
        /// with one of three folders: the configured DLL folder, the configured mod root, or the
        /// folder of this spawner's own assembly. An assembly whose location comes back empty is
        /// rejected.
        /// </summary>
        private static bool IsForestSafeAssemblyFromActiveMod(Assembly assembly)
        {
            if (assembly == null)
                return false;

            string location = TryNormalizePath(SafeGetAssemblyPath(() => assembly.Location));
            if (string.IsNullOrWhiteSpace(location))
                return false;

            string configuredDllDir = TryNormalizeDirectoryPath(GetConfiguredDllDir());
            if (!string.IsNullOrWhiteSpace(configuredDllDir) &&
                location.StartsWith(configuredDllDir, StringComparison.OrdinalIgnoreCase))
                return true;

            string configuredModRoot = TryNormalizeDirectoryPath(GetConfiguredModRoot());
            if (!string.IsNullOrWhiteSpace(configuredModRoot) &&
                location.StartsWith(configuredModRoot, StringComparison.OrdinalIgnoreCase))
                return true;

            string spawnerDir = TryNormalizeDirectoryPath(TryResolveAssemblyDirectory(Assembly.GetExecutingAssembly()));
            if (!string.IsNullOrWhiteSpace(spawnerDir) &&
                location.StartsWith(spawnerDir, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        /// <summary>
        /// Resolves the add-on's public static IsSafeBiome(string) and caches the outcome, null
        /// included, so a missing add-on is not searched for again until the resolved flag is
        /// cleared by the safe-biome check.
        /// </summary>
        private static MethodInfo GetForestSafeBiomeMethod()
        {
            if (_forestSafeIsSafeBiomeMethodResolved)
                return _forestSafeIsSafeBiomeMethod;

            try
            {
                Assembly assembly = GetLoadedAssembly("SylanoCustomZombieForestSafe");
                if (assembly == null)
                {
                    // When GetLoadedAssembly returns null, every loaded assembly is scanned by
                    // simple name, case-insensitively.
                    Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                    for (int i = 0; i < loaded.Length; i++)
                    {
                        AssemblyName name = loaded[i].GetName();
                        if (name != null && string.Equals(name.Name, "SylanoCustomZombieForestSafe", StringComparison.OrdinalIgnoreCase))
                        {
                            assembly = loaded[i];
                            break;
                        }
                    }
                }

                Type type = assembly?.GetType("SylanoCustomZombieForestSafe.ForestSafeZoneRuntime", false);
                _forestSafeIsSafeBiomeMethod = type?.GetMethod(
                    "IsSafeBiome",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(string) },
                    null);
            }
            catch
            {
                _forestSafeIsSafeBiomeMethod = null;
            }

            _forestSafeIsSafeBiomeMethodResolved = true;
            return _forestSafeIsSafeBiomeMethod;
        }

        /// <summary>
        /// Sorts a group name into a spawn context, and the order matters. The extreme-POI prefix
        /// is tested first, then ZombiesNight or any name containing "BloodMoon", then wilderness
        /// names, and anything unrecognized falls back to Poi. Example: "ZombiesNight" is classed
        /// as BloodMoon even if it is also listed in WildernessGroups.
        /// </summary>
        private static SpawnContextCategory ClassifySpawnContext(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
                return SpawnContextCategory.Unknown;
            if (groupName.StartsWith("GARDENIAZombieExtremePOIGS", StringComparison.OrdinalIgnoreCase))
                return SpawnContextCategory.Poi;
            if (string.Equals(groupName, "ZombiesNight", StringComparison.OrdinalIgnoreCase) || groupName.IndexOf("BloodMoon", StringComparison.OrdinalIgnoreCase) >= 0)
                return SpawnContextCategory.BloodMoon;
            if (WildernessGroups.Contains(groupName) || groupName.IndexOf("Wilderness", StringComparison.OrdinalIgnoreCase) >= 0 || groupName.IndexOf("Wandering", StringComparison.OrdinalIgnoreCase) >= 0)
                return SpawnContextCategory.Wilderness;
            return SpawnContextCategory.Poi;
        }

        /// <summary>
        /// Counts whole days elapsed by dividing world time by 24000 with integer division, so
        /// 50000 gives 2. Returns -1 when no world exists or the call throws.
        /// </summary>
        private static int GetCurrentGameDay()
        {
            try
            {
                GameManager gm = GameManager.Instance;
                World world = gm != null ? gm.World : null;
                if (world == null)
                    return -1;
                return (int)(world.GetWorldTime() / 24000UL);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Finds the live player a spawn is aimed at. The id comes from the spawn context when one
        /// is set; otherwise the player nearest the spawn context position is used. The player list
        /// is then searched by entity id, and any missing piece or exception returns false with
        /// player null.
        /// </summary>
        private static bool TryGetSpawnTargetPlayer(out EntityPlayer player)
        {
            player = null;
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null || gm.World == null)
                    return false;

                List<EntityPlayer> players = gm.World.GetPlayers();
                if (players == null || players.Count == 0)
                    return false;

                int targetPlayerId;
                if (!TryGetSpawnContextPlayerId(out targetPlayerId))
                {
                    Vector3 pos;
                    int ignoredGameStage;
                    if (!TryGetSpawnContextPosition(out pos) || !TryGetNearestPlayerGameStage(pos, out ignoredGameStage, out targetPlayerId))
                        return false;
                }

                for (int i = 0; i < players.Count; i++)
                {
                    EntityPlayer candidate = players[i];
                    if (candidate == null)
                        continue;
                    int candidateId;
                    if (!TryGetEntityId(candidate, out candidateId))
                        continue;
                    if (candidateId == targetPlayerId)
                    {
                        player = candidate;
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Lets a buff force the spawn tier. Buff names are checked from tier 15 down to 0, with
        /// the number padded to two digits, so the highest tier present wins. Example: holding the
        /// T03 and T07 buffs gives tier 7; with neither, the result is false and tier stays -1.
        /// </summary>
        private static bool TryGetPlayerBuffTierOverride(EntityPlayer player, out int tier)
        {
            tier = -1;
            if (player == null || player.Buffs == null)
                return false;

            for (int i = 15; i >= 0; i--)
            {
                if (player.Buffs.HasBuff("buffGARDENIAInjectableT" + i.ToString("00")))
                {
                    tier = i;
                    return true;
                }
            }

            return false;
        }

    }
}
