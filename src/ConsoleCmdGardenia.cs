/*
 * Implements the "gardenia" server console command. Execute sends the first argument to a private Cmd*
 * handler and passes the whole list, so each handler reads its own options from index 1. Spawner
 * diagnostics, reloads and spawns call SpawnDebugPatcher directly. Optional event modules are
 * reached only by reflection: a handler finds a loaded assembly by simple name, then a type, then
 * a static method by exact signature, and reads a bool result and an out-message back from the
 * argument array. Most event triggers turn the caller's or the first player's position into a
 * lower-cased biome name. All text goes through Out.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace GarroRel
{
    /// <summary>
    /// "gardenia" base command.
    ///
    /// Sub-commands:
    ///   gardenia help                                — show command help
    ///   gardenia status                              — controller state
    ///   gardenia gs                                  — show game stage of connected players
    ///   gardenia compat                              — compatibility/path/dll diagnostics
    ///   gardenia spawn <entityClass>                 — force spawn an entity
    ///   gardenia settings                            — reload SylanoCustomZombieSettings.json
    ///   gardenia reload                              — reload spawn rules (SylanoCustomZombieSpawnRules.json)
    ///   gardenia classid <entityClass>               — resolve entity class name to classId
    ///   gardenia hm [show N]                         — show heatmap status (optional N for radius)
    ///   gardenia hm set <kills>                      — set kill count in your cell
    ///   gardenia hm reset                            — clear all heatmap state for your cell
    ///   gardenia killwild                            — kill all active GARDENIA tier zombies
    /// </summary>
    public class ConsoleCmdGardenia : ConsoleCmdAbstract
    {
        /// <summary>
        /// The single alias handed to the console by getCommands.
        /// </summary>
        private static readonly string[] CmdNames = new string[] { "gardenia" };

        public override string[] getCommands()
        {
            return CmdNames;
        }

        public override string getDescription()
        {
            return "GARDENIA Extreme Zombies — spawner debug commands";
        }

        /// <summary>
        /// Printed for "gardenia help" and for an empty argument list. The text is written by hand and
        /// is not generated from the switch in Execute, so a new sub-command has to be added in
        /// both places.
        /// </summary>
        public override string GetHelp()
        {
            return
                "Usage:\n" +
                "  gardenia help                      — show this help\n" +
                "  gardenia status                    — controller state (loaded tiers)\n" +
                "  gardenia compat                    — compatibility/path/dll detection report\n" +
                "  gardenia reload                    — reload SylanoCustomZombieSpawnRules.json (no restart needed)\n" +
                "  gardenia gs                        — game stage of connected players\n" +
                "  gardenia spawn <entityClass>       — force spawn an entity\n" +
                "  gardenia settings                  — reload SylanoCustomZombieSettings.json live\n" +
                "  gardenia classid <entityClass>     — resolve the classId of an entity\n" +
                "  gardenia hm                        — heatmap state for nearby cells\n" +
                "  gardenia hm show [radius]          — same, optional cell radius (default 3)\n" +
                "  gardenia hm set <kills>            — force kill count in your current cell\n" +
                "  gardenia hm reset                  — clear kill/boss/escalation state of your cell\n" +
                "  gardenia killwild                  — kill all active GARDENIA tier zombies (wilderness cleanup)\n" +
                "  gardenia ai01 force                — force spawn AI01 mega-horde (fallback command)\n" +
                "  gardenia ai02 up                   — increase current biome hazard by +1\n" +
                "  gardenia ai02 down                 — decrease current biome hazard by -1\n" +
                "  gardenia ai02 set <biome> <0-5>    — set hazard level for a specific biome\n" +
                "  gardenia ai03 x125|x150|x2|x25|x3  — force AI03 spawnrate event in your biome\n" +
                "  gardenia ai03 kill                  — force AI03 kill-replacement event in your biome\n" +
                "  gardenia ai04 x2|x4|x6             — force AI04 airdrop event in your biome\n" +
                "  gardenia ai05 force                — force AI05 boss-tier drop event in your biome\n" +
                "  gardenia doomlord force            — force start Doomlord wilderness event\n" +
                "  gardenia druid force               — force start Druid wilderness event\n" +
                "  gardenia singerie force            — force start Singerie wilderness event\n" +
                "  gardenia ghost force               — force start Ghost wilderness event (spawns only at night 22-04)\n" +
                "  gardenia mushroom force            — force start Mushroom wilderness event\n" +
                "  gardenia nemesis list              — list all nemesis in the pool\n" +
                "  gardenia nemesis status            — pool stats + next power struggle timer\n" +
                "  gardenia nemesis who               — show nemesis holding a grudge against you\n" +
                "  gardenia nemesis struggle          — force a power struggle now (debug)\n" +
                "  gardenia nemesis spawn <name>      — force spawn a nemesis toward you (debug)\n" +
                "  gardenia ai06 force                — force start AI06 ghost-minion-on-kill event in your biome\n" +
                "  gardenia events                    — show currently active event states\n" +
                "  gardenia master timers             — show AIMaster timers per biome\n" +
                "  gardenia master speed <x>          — set AIMaster simulation speed (1-1000, x1 = normal)";
        }

        /// <summary>
        /// A null or empty argument list prints help instead of failing. Only "spawn" and "classid"
        /// check their argument count here; every other handler gets the full list and checks its
        /// own arguments.
        /// </summary>
        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            if (_params == null || _params.Count == 0)
            {
                Out(GetHelp());
                return;
            }

            // This match uses the current culture's lower-casing, while the handlers lower their
            // own sub-arguments with ToLowerInvariant.
            string sub = _params[0].ToLower();

            switch (sub)
            {
                case "help":
                    Out(GetHelp());
                    break;
                case "status":
                    CmdStatus();
                    break;
                case "compat":
                    CmdCompat();
                    break;
                case "reload":
                    CmdReload();
                    break;
                case "gs":
                    CmdGs();
                    break;
                case "spawn":
                    // The entity class name must be at index 1; any arguments after it are
                    // ignored.
                    if (_params.Count < 2) { Out("[GARDENIA] Usage: gardenia spawn <entityClass>"); break; }
                    CmdSpawn(_params[1], _senderInfo);
                    break;
                case "settings":
                    CmdSettings();
                    break;
                case "classid":
                    // The class name is passed exactly as typed, without lower-casing.
                    if (_params.Count < 2) { Out("[GARDENIA] Usage: gardenia classid <entityClass>"); break; }
                    CmdClassId(_params[1]);
                    break;
                case "hm":
                    // The heatmap handler picks its own default action, so "gardenia hm" alone shows
                    // status.
                    CmdHeatmap(_params, _senderInfo);
                    break;
                case "killwild":
                    CmdKillWild();
                    break;
                case "ai01":
                    CmdAi01(_params, _senderInfo);
                    break;
                case "ai02":
                    CmdAi02(_params, _senderInfo);
                    break;
                case "ai03":
                    CmdAi03(_params, _senderInfo);
                    break;
                case "ai04":
                    CmdAi04(_params, _senderInfo);
                    break;
                case "ai05":
                    CmdAi05(_params, _senderInfo);
                    break;
                case "doomlord":
                    CmdDoomlord(_params, _senderInfo);
                    break;
                case "druid":
                    CmdDruid(_params, _senderInfo);
                    break;
                case "singerie":
                    CmdSingerie(_params, _senderInfo);
                    break;
                case "events":
                    CmdEvents();
                    break;
                case "ghost":
                    CmdGhost(_params, _senderInfo);
                    break;
                case "mushroom":
                    CmdMushroom(_params, _senderInfo);
                    break;
                case "headless":
                    CmdHeadless(_params, _senderInfo);
                    break;
                case "archer":
                    CmdArcher(_params, _senderInfo);
                    break;
                case "nemesis":
                    CmdNemesis(_params, _senderInfo);
                    break;
                case "ai06":
                    CmdAi06(_params, _senderInfo);
                    break;
                case "master":
                    CmdMaster(_params);
                    break;
                // The unknown word is echoed in its original casing, not in the lowered form used
                // for matching.
                default:
                    Out("[GARDENIA] Unknown sub-command: '" + _params[0] + "'. Type 'gardenia' for help.");
                    break;
            }
        }

        /// <summary>
        /// Prints a header, then one report per module in a fixed order. Each report goes through
        /// PrintModuleReport with the same parameterless GetEventStatusReport method. The calls do
        /// not depend on each other: a module that is not loaded or lacks the method adds one error
        /// line, and the remaining reports still run. AI02, AI03 and AI04 are not queried here.
        /// </summary>
        private static void CmdEvents()
        {
            Out("[GARDENIA] Active events report:");

            PrintModuleReport(
                "SylanoCustomZombieAIMaster",
                "SylanoCustomZombieAIMaster.MasterEventRuntime",
                "GetEventStatusReport");

            PrintModuleReport(
                "SylanoCustomZombieAI01",
                "SylanoCustomZombieAI01.MegaHordeRuntime",
                "GetEventStatusReport");

            PrintModuleReport(
                "SylanoCustomZombieAIDoomlord",
                "SylanoCustomZombieAIDoomlord.DoomlordWildernessRuntime",
                "GetEventStatusReport");

            PrintModuleReport(
                "SylanoCustomZombieAIDruid",
                "SylanoCustomZombieAIDruid.DruidWildernessRuntime",
                "GetEventStatusReport");

            PrintModuleReport(
                "SylanoCustomZombieAISingerie",
                "SylanoCustomZombieAISingerie.SingerieWildernessRuntime",
                "GetEventStatusReport");

            PrintModuleReport(
                "SylanoCustomZombieAIGhost",
                "SylanoCustomZombieAIGhost.GhostWildernessRuntime",
                "GetEventStatusReport");

            PrintModuleReport(
                "SylanoCustomZombieAIMushroom",
                "SylanoCustomZombieAIMushroom.MushroomWildernessRuntime",
                "GetEventStatusReport");

            PrintModuleReport(
                "SylanoCustomZombieAIHeadless",
                "SylanoCustomZombieAIHeadless.HeadlessWildernessRuntime",
                "GetEventStatusReport");

            PrintModuleReport(
                "SylanoCustomZombieAIArcher",
                "SylanoCustomZombieAIArcher.ArcherWildernessRuntime",
                "GetEventStatusReport");

            PrintModuleReport(
                "SylanoCustomZombieAI05",
                "SylanoCustomZombieAI05.BossTierDropRuntime",
                "GetEventStatusReport");

            PrintModuleReport(
                "SylanoCustomZombieAI06",
                "SylanoCustomZombieAI06.GhostMinionOnKillEvent",
                "GetEventStatusReport");
        }

        /// <summary>
        /// With no second argument the action defaults to "force", so "gardenia ghost" alone starts the
        /// event; any other word prints usage. It follows the same two-stage sequence as
        /// InvokeWildernessForce, but with Ghost-specific texts: a biome trigger first, then
        /// ForceEventNow with the raw sender info.
        /// </summary>
        private static void CmdGhost(List<string> allParams, CommandSenderInfo senderInfo)
        {
            string sub = allParams.Count > 1 ? allParams[1].ToLowerInvariant() : "force";
            if (!string.Equals(sub, "force", StringComparison.Ordinal))
            {
                Out("[GARDENIA] Usage: gardenia ghost force");
                return;
            }

            try
            {
                // Scans every assembly in the AppDomain for an exact, case-sensitive simple-name
                // match; the first match in load order is used.
                System.Reflection.Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                System.Reflection.Assembly module = null;
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (string.Equals(loaded[i].GetName().Name, "SylanoCustomZombieAIGhost", StringComparison.Ordinal))
                    {
                        module = loaded[i];
                        break;
                    }
                }

                // Without the assembly nothing below can run, so this is the only check that ends
                // the command before any trigger attempt.
                if (module == null)
                {
                    Out("[GARDENIA] Ghost module not loaded. Check SylanoCustomZombieAIGhost.dll deployment.");
                    return;
                }

                // throwOnError is false, so a renamed or missing type leaves runtimeType null. The
                // ?. lookups below then yield null methods, and the command ends at "force API not
                // found" instead of throwing.
                Type runtimeType = module.GetType("SylanoCustomZombieAIGhost.GhostWildernessRuntime", false);

                // Prefer master-based biome trigger
                GameManager gmForGhost = GameManager.Instance;
                // These checks only gate the biome path: if the world is missing, control skips to
                // ForceEventNow below rather than returning.
                if (gmForGhost != null && gmForGhost.World != null)
                {
                    UnityEngine.Vector3 forcePosGhost;
                    string playerBiomeGhost = string.Empty;
                    // The caller's own entity is preferred. From a server terminal with no player
                    // context, the first player in the world is used, so the event lands in that
                    // player's biome.
                    if (TryGetSenderPosition(senderInfo, gmForGhost, out forcePosGhost) ||
                        TryGetFirstPlayerPosition(gmForGhost, out forcePosGhost))
                    {
                        // The int casts truncate toward zero before the biome lookup, e.g. x =
                        // -3.7 becomes -3 and x = 12.9 becomes 12.
                        playerBiomeGhost = SpawnDebugPatcher.GetBiomeNameAt(gmForGhost.World, (int)forcePosGhost.x, (int)forcePosGhost.z);
                        if (!string.IsNullOrWhiteSpace(playerBiomeGhost))
                        {
                            playerBiomeGhost = playerBiomeGhost.ToLowerInvariant();
                            // Only a public static method taking (string, ref string) matches. Any
                            // other signature makes this null and goes straight to ForceEventNow
                            // without printing anything.
                            MethodInfo masterTriggerGhost = runtimeType?.GetMethod(
                                "TriggerFromMaster",
                                BindingFlags.Public | BindingFlags.Static,
                                null,
                                new Type[] { typeof(string), typeof(string).MakeByRefType() },
                                null);

                            if (masterTriggerGhost != null)
                            {
                                // The second slot starts empty. After Invoke, reflection copies
                                // the method's by-ref output back into gArgs[1], which is where
                                // the message is read from.
                                object[] gArgs = new object[] { playerBiomeGhost, string.Empty };
                                object gOut = masterTriggerGhost.Invoke(null, gArgs);
                                bool gTriggered = false;
                                // A null or non-bool return counts as not triggered.
                                if (gOut is bool) gTriggered = (bool)gOut;
                                // A null out-message is shown as "no-message".
                                string gMsg = gArgs[1] as string ?? "no-message";
                                if (gTriggered)
                                {
                                    Out("[GARDENIA-AIGhost] " + gMsg);
                                    return;
                                }
                                // A false result is printed but is not final: control continues to
                                // the generic ForceEventNow path below, so one command can print
                                // two lines.
                                Out("[GARDENIA-AIGhost] Biome trigger failed (biome=" + playerBiomeGhost + "): " + gMsg + ". Falling back to generic force.");
                            }
                        }
                    }
                }

                // Reached when the world or position is unavailable, the biome name is blank,
                // TriggerFromMaster is absent, or it returned false. It needs a public static
                // ForceEventNow(CommandSenderInfo, ref string).
                MethodInfo force = runtimeType?.GetMethod(
                    "ForceEventNow",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(CommandSenderInfo), typeof(string).MakeByRefType() },
                    null);

                if (force == null)
                {
                    Out("[GARDENIA] Ghost force API not found.");
                    return;
                }

                // The sender info is passed as received, so ForceEventNow does its own position
                // handling, which may differ from the biome resolved above.
                object[] args = new object[] { senderInfo, string.Empty };
                object output = force.Invoke(null, args);
                bool ok = false;
                if (output is bool) ok = (bool)output;
                string message = args[1] as string ?? "no-message";

                if (ok)
                {
                    Out("[GARDENIA-AIGhost] " + message);
                }
                else
                {
                    Out("[GARDENIA-AIGhost] Force failed: " + message);
                }
            }
            catch (Exception ex)
            {
                // Catches reflection and invocation errors alike and prints only the exception's
                // message.
                Out("[GARDENIA] Ghost force error: " + ex.Message);
            }
        }

        /// <summary>
        /// Same flow as CmdGhost, aimed at the Singerie assembly and its SingerieWildernessRuntime
        /// type; only the texts and the output tag differ. The action defaults to "force" when
        /// omitted.
        /// </summary>
        private static void CmdSingerie(List<string> allParams, CommandSenderInfo senderInfo)
        {
            string sub = allParams.Count > 1 ? allParams[1].ToLowerInvariant() : "force";
            if (!string.Equals(sub, "force", StringComparison.Ordinal))
            {
                Out("[GARDENIA] Usage: gardenia singerie force");
                return;
            }

            try
            {
                System.Reflection.Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                System.Reflection.Assembly module = null;
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (string.Equals(loaded[i].GetName().Name, "SylanoCustomZombieAISingerie", StringComparison.Ordinal))
                    {
                        module = loaded[i];
                        break;
                    }
                }

                if (module == null)
                {
                    Out("[GARDENIA] Singerie module not loaded. Check SylanoCustomZombieAISingerie.dll deployment.");
                    return;
                }

                // A missing type leaves runtimeType null, which skips the biome trigger and ends
                // at "Singerie force API not found".
                Type runtimeType = module.GetType("SylanoCustomZombieAISingerie.SingerieWildernessRuntime", false);

                GameManager gmForSingerie = GameManager.Instance;
                if (gmForSingerie != null && gmForSingerie.World != null)
                {
                    UnityEngine.Vector3 forcePosSing;
                    string playerBiomeSing = string.Empty;
                    // Falls back to the first player's position when the sender has no entity,
                    // e.g. when the command is run from a server terminal.
                    if (TryGetSenderPosition(senderInfo, gmForSingerie, out forcePosSing) ||
                        TryGetFirstPlayerPosition(gmForSingerie, out forcePosSing))
                    {
                        playerBiomeSing = SpawnDebugPatcher.GetBiomeNameAt(gmForSingerie.World, (int)forcePosSing.x, (int)forcePosSing.z);
                        if (!string.IsNullOrWhiteSpace(playerBiomeSing))
                        {
                            playerBiomeSing = playerBiomeSing.ToLowerInvariant();
                            MethodInfo masterTriggerSing = runtimeType?.GetMethod(
                                "TriggerFromMaster",
                                BindingFlags.Public | BindingFlags.Static,
                                null,
                                new Type[] { typeof(string), typeof(string).MakeByRefType() },
                                null);

                            // When TriggerFromMaster is absent, no message is printed and
                            // ForceEventNow below runs directly.
                            if (masterTriggerSing != null)
                            {
                                object[] sArgs = new object[] { playerBiomeSing, string.Empty };
                                object sOut = masterTriggerSing.Invoke(null, sArgs);
                                bool sTriggered = false;
                                if (sOut is bool) sTriggered = (bool)sOut;
                                string sMsg = sArgs[1] as string ?? "no-message";
                                if (sTriggered)
                                {
                                    Out("[GARDENIA-AISingerie] " + sMsg);
                                    return;
                                }
                                // Printed before the fallback runs, so a failed biome trigger
                                // followed by a successful force shows both lines.
                                Out("[GARDENIA-AISingerie] Biome trigger failed (biome=" + playerBiomeSing + "): " + sMsg + ". Falling back to generic force.");
                            }
                        }
                    }
                }

                // Needs the exact (CommandSenderInfo, ref string) parameter list; the message is
                // read back from args[1] after the call.
                MethodInfo force = runtimeType?.GetMethod(
                    "ForceEventNow",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(CommandSenderInfo), typeof(string).MakeByRefType() },
                    null);

                if (force == null)
                {
                    Out("[GARDENIA] Singerie force API not found.");
                    return;
                }

                object[] args = new object[] { senderInfo, string.Empty };
                object output = force.Invoke(null, args);
                bool ok = false;
                if (output is bool) ok = (bool)output;
                string message = args[1] as string ?? "no-message";

                if (ok)
                {
                    Out("[GARDENIA-AISingerie] " + message);
                }
                else
                {
                    Out("[GARDENIA-AISingerie] Force failed: " + message);
                }
            }
            catch (Exception ex)
            {
                Out("[GARDENIA] Singerie force error: " + ex.Message);
            }
        }

        /// <summary>
        /// Same two-stage flow as CmdGhost against DruidWildernessRuntime: a biome-scoped
        /// TriggerFromMaster first, then ForceEventNow with the sender info when that is
        /// unavailable or returns false.
        /// </summary>
        private static void CmdDruid(List<string> allParams, CommandSenderInfo senderInfo)
        {
            string sub = allParams.Count > 1 ? allParams[1].ToLowerInvariant() : "force";
            if (!string.Equals(sub, "force", StringComparison.Ordinal))
            {
                Out("[GARDENIA] Usage: gardenia druid force");
                return;
            }

            try
            {
                System.Reflection.Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                System.Reflection.Assembly module = null;
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (string.Equals(loaded[i].GetName().Name, "SylanoCustomZombieAIDruid", StringComparison.Ordinal))
                    {
                        module = loaded[i];
                        break;
                    }
                }

                if (module == null)
                {
                    Out("[GARDENIA] Druid module not loaded. Check SylanoCustomZombieAIDruid.dll deployment.");
                    return;
                }

                Type runtimeType = module.GetType("SylanoCustomZombieAIDruid.DruidWildernessRuntime", false);

                GameManager gmForDruid = GameManager.Instance;
                if (gmForDruid != null && gmForDruid.World != null)
                {
                    UnityEngine.Vector3 forcePosDruid;
                    string playerBiomeDruid = string.Empty;
                    if (TryGetSenderPosition(senderInfo, gmForDruid, out forcePosDruid) ||
                        TryGetFirstPlayerPosition(gmForDruid, out forcePosDruid))
                    {
                        // The biome is looked up at the truncated integer x and z of the resolved
                        // position; y is not used.
                        playerBiomeDruid = SpawnDebugPatcher.GetBiomeNameAt(gmForDruid.World, (int)forcePosDruid.x, (int)forcePosDruid.z);
                        if (!string.IsNullOrWhiteSpace(playerBiomeDruid))
                        {
                            playerBiomeDruid = playerBiomeDruid.ToLowerInvariant();
                            MethodInfo masterTriggerDruid = runtimeType?.GetMethod(
                                "TriggerFromMaster",
                                BindingFlags.Public | BindingFlags.Static,
                                null,
                                new Type[] { typeof(string), typeof(string).MakeByRefType() },
                                null);

                            if (masterTriggerDruid != null)
                            {
                                object[] dArgs = new object[] { playerBiomeDruid, string.Empty };
                                object dOut = masterTriggerDruid.Invoke(null, dArgs);
                                bool dTriggered = false;
                                if (dOut is bool) dTriggered = (bool)dOut;
                                string dMsg = dArgs[1] as string ?? "no-message";
                                // Success ends the command here, so ForceEventNow is never called
                                // after a successful biome trigger.
                                if (dTriggered)
                                {
                                    Out("[GARDENIA-AIDruid] " + dMsg);
                                    return;
                                }
                                Out("[GARDENIA-AIDruid] Biome trigger failed (biome=" + playerBiomeDruid + "): " + dMsg + ". Falling back to generic force.");
                            }
                        }
                    }
                }

                MethodInfo force = runtimeType?.GetMethod(
                    "ForceEventNow",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(CommandSenderInfo), typeof(string).MakeByRefType() },
                    null);

                if (force == null)
                {
                    Out("[GARDENIA] Druid force API not found.");
                    return;
                }

                // The second slot receives ForceEventNow's by-ref message after Invoke.
                object[] args = new object[] { senderInfo, string.Empty };
                object output = force.Invoke(null, args);
                bool ok = false;
                if (output is bool) ok = (bool)output;
                string message = args[1] as string ?? "no-message";

                if (ok)
                {
                    Out("[GARDENIA-AIDruid] " + message);
                }
                else
                {
                    Out("[GARDENIA-AIDruid] Force failed: " + message);
                }
            }
            catch (Exception ex)
            {
                Out("[GARDENIA] Druid force error: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the named assembly, then a parameterless static method (public or non-public) on
        /// the named type, invokes it, and prints its string result line by line. A missing
        /// assembly, type or method, a blank result, or any exception each produce one "[GARDENIA]" line
        /// naming the assembly, so callers can chain several reports without guarding them.
        /// </summary>
        private static void PrintModuleReport(string assemblyName, string typeName, string methodName)
        {
            try
            {
                System.Reflection.Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                System.Reflection.Assembly module = null;
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (string.Equals(loaded[i].GetName().Name, assemblyName, StringComparison.Ordinal))
                    {
                        module = loaded[i];
                        break;
                    }
                }

                if (module == null)
                {
                    Out("[GARDENIA] " + assemblyName + " not loaded.");
                    return;
                }

                // A missing type makes t null and lands in the "status API not found" branch;
                // there is no separate message for it.
                Type t = module.GetType(typeName, false);
                MethodInfo m = t?.GetMethod(
                    methodName,
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);

                if (m == null)
                {
                    Out("[GARDENIA] " + assemblyName + " status API not found.");
                    return;
                }

                // A non-string return becomes null through the as-cast and is reported as empty
                // status.
                string report = m.Invoke(null, null) as string;
                if (string.IsNullOrWhiteSpace(report))
                {
                    Out("[GARDENIA] " + assemblyName + " returned empty status.");
                    return;
                }

                // PrintLines drops blank lines, so a report of "a\n\nb" prints two lines.
                PrintLines(report);
            }
            catch (Exception ex)
            {
                Out("[GARDENIA] " + assemblyName + " status error: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks the action word, then delegates to InvokeWildernessForce. The tag becomes the
        /// bracketed prefix of every success or failure line that helper prints.
        /// </summary>
        private static void CmdMushroom(List<string> allParams, CommandSenderInfo senderInfo)
        {
            string sub = allParams.Count > 1 ? allParams[1].ToLowerInvariant() : "force";
            if (!string.Equals(sub, "force", StringComparison.Ordinal))
            {
                Out("[GARDENIA] Usage: gardenia mushroom force");
                return;
            }

            InvokeWildernessForce(
                "SylanoCustomZombieAIMushroom",
                "SylanoCustomZombieAIMushroom.MushroomWildernessRuntime",
                "GARDENIA-AIMushroom",
                senderInfo);
        }

        /// <summary>
        /// Same as CmdMushroom for the Headless module: "force" or nothing starts the event, any
        /// other word prints usage.
        /// </summary>
        private static void CmdHeadless(List<string> allParams, CommandSenderInfo senderInfo)
        {
            string sub = allParams.Count > 1 ? allParams[1].ToLowerInvariant() : "force";
            if (!string.Equals(sub, "force", StringComparison.Ordinal))
            {
                Out("[GARDENIA] Usage: gardenia headless force");
                return;
            }

            InvokeWildernessForce(
                "SylanoCustomZombieAIHeadless",
                "SylanoCustomZombieAIHeadless.HeadlessWildernessRuntime",
                "GARDENIA-AIHeadless",
                senderInfo);
        }

        /// <summary>
        /// Same as CmdMushroom for the Archer module, with "[GARDENIA-AIArcher]" as the output prefix.
        /// </summary>
        private static void CmdArcher(List<string> allParams, CommandSenderInfo senderInfo)
        {
            string sub = allParams.Count > 1 ? allParams[1].ToLowerInvariant() : "force";
            if (!string.Equals(sub, "force", StringComparison.Ordinal))
            {
                Out("[GARDENIA] Usage: gardenia archer force");
                return;
            }

            InvokeWildernessForce(
                "SylanoCustomZombieAIArcher",
                "SylanoCustomZombieAIArcher.ArcherWildernessRuntime",
                "GARDENIA-AIArcher",
                senderInfo);
        }

        /// <summary>
        /// Shared force routine for wilderness modules identified by assembly and type name. It
        /// tries the biome path first: resolve a position, get its lower-cased biome, and call
        /// TriggerFromMaster(biome, ref message); success ends the command. Otherwise it calls
        /// ForceEventNow(senderInfo, ref message), including when the biome step cannot run. Both
        /// methods must be public static on typeName with exactly those parameter types. The tag
        /// only labels output, e.g. tag "GARDENIA-AIArcher" gives "[GARDENIA-AIArcher] Force failed: ...".
        /// </summary>
        private static void InvokeWildernessForce(
            string assemblyName,
            string typeName,
            string tag,
            CommandSenderInfo senderInfo)
        {
            try
            {
                System.Reflection.Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                System.Reflection.Assembly module = null;
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (string.Equals(loaded[i].GetName().Name, assemblyName, StringComparison.Ordinal))
                    {
                        module = loaded[i];
                        break;
                    }
                }

                // Error texts here use the full assembly name, unlike the module-specific texts of
                // the inline Ghost, Singerie, Druid and Doomlord versions.
                if (module == null)
                {
                    Out("[GARDENIA] " + assemblyName + " module not loaded.");
                    return;
                }

                Type runtimeType = module.GetType(typeName, false);

                GameManager gm = GameManager.Instance;
                // The world and position checks are soft: if either fails, the biome trigger is
                // skipped and the generic force below still runs.
                if (gm != null && gm.World != null)
                {
                    UnityEngine.Vector3 forcePos;
                    if (TryGetSenderPosition(senderInfo, gm, out forcePos) ||
                        TryGetFirstPlayerPosition(gm, out forcePos))
                    {
                        string playerBiome = SpawnDebugPatcher.GetBiomeNameAt(gm.World, (int)forcePos.x, (int)forcePos.z);
                        if (!string.IsNullOrWhiteSpace(playerBiome))
                        {
                            // The biome is lower-cased with the invariant culture before it is
                            // passed on, e.g. "Desert" becomes "desert".
                            playerBiome = playerBiome.ToLowerInvariant();
                            MethodInfo masterTrigger = runtimeType?.GetMethod(
                                "TriggerFromMaster",
                                BindingFlags.Public | BindingFlags.Static,
                                null,
                                new Type[] { typeof(string), typeof(string).MakeByRefType() },
                                null);

                            if (masterTrigger != null)
                            {
                                object[] args = new object[] { playerBiome, string.Empty };
                                object output = masterTrigger.Invoke(null, args);
                                bool triggered = false;
                                if (output is bool) triggered = (bool)output;
                                string msg = args[1] as string ?? "no-message";
                                if (triggered)
                                {
                                    Out("[" + tag + "] " + msg);
                                    return;
                                }
                                // Falls through after printing, so one command can print both this
                                // line and the ForceEventNow result.
                                Out("[" + tag + "] Biome trigger failed (biome=" + playerBiome + "): " + msg + ". Falling back to generic force.");
                            }
                        }
                    }
                }

                MethodInfo force = runtimeType?.GetMethod(
                    "ForceEventNow",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(CommandSenderInfo), typeof(string).MakeByRefType() },
                    null);

                // Reached when the type or its ForceEventNow overload is missing, even if
                // TriggerFromMaster existed and returned false just before.
                if (force == null)
                {
                    Out("[GARDENIA] " + assemblyName + " force API not found.");
                    return;
                }

                // A fresh argument array is used; its second slot receives ForceEventNow's by-ref
                // message.
                object[] argsFallback = new object[] { senderInfo, string.Empty };
                object outputFallback = force.Invoke(null, argsFallback);
                bool ok = false;
                if (outputFallback is bool) ok = (bool)outputFallback;
                string messageFallback = argsFallback[1] as string ?? "no-message";

                if (ok)
                {
                    Out("[" + tag + "] " + messageFallback);
                }
                else
                {
                    Out("[" + tag + "] Force failed: " + messageFallback);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one raised inside an invoked module method, ends the
                // command with this one line.
                Out("[GARDENIA] " + assemblyName + " force error: " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the wilderness commands, there is no ForceEventNow fallback. TriggerFromMaster on
        /// GhostMinionOnKillEvent is the only entry point, and the command returns right after
        /// calling it, whether it succeeded or failed.
        /// </summary>
        private static void CmdAi06(List<string> allParams, CommandSenderInfo senderInfo)
        {
            string sub = allParams.Count > 1 ? allParams[1].ToLowerInvariant() : "force";
            if (!string.Equals(sub, "force", StringComparison.Ordinal))
            {
                Out("[GARDENIA] Usage: gardenia ai06 force");
                return;
            }

            try
            {
                System.Reflection.Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                System.Reflection.Assembly module = null;
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (string.Equals(loaded[i].GetName().Name, "SylanoCustomZombieAI06", StringComparison.Ordinal))
                    {
                        module = loaded[i];
                        break;
                    }
                }

                if (module == null)
                {
                    Out("[GARDENIA] AI06 module not loaded. Check SylanoCustomZombieAI06.dll deployment.");
                    return;
                }

                // A null type here does not stop the method; it only makes trigger06 null and
                // leads to the final message below.
                Type runtimeType = module.GetType("SylanoCustomZombieAI06.GhostMinionOnKillEvent", false);

                // Resolve caller biome then call TriggerFromMaster
                GameManager gm06 = GameManager.Instance;
                if (gm06 != null && gm06.World != null)
                {
                    UnityEngine.Vector3 senderPos;
                    // Uses the sender's entity or, failing that, the first player, so from a
                    // server terminal the event targets that player's biome.
                    if (TryGetSenderPosition(senderInfo, gm06, out senderPos) ||
                        TryGetFirstPlayerPosition(gm06, out senderPos))
                    {
                        string biome06 = SpawnDebugPatcher.GetBiomeNameAt(gm06.World, (int)senderPos.x, (int)senderPos.z);
                        if (!string.IsNullOrWhiteSpace(biome06))
                        {
                            biome06 = biome06.ToLowerInvariant();
                            MethodInfo trigger06 = runtimeType?.GetMethod(
                                "TriggerFromMaster",
                                BindingFlags.Public | BindingFlags.Static,
                                null,
                                new Type[] { typeof(string), typeof(string).MakeByRefType() },
                                null);

                            if (trigger06 != null)
                            {
                                object[] args06 = new object[] { biome06, string.Empty };
                                object out06 = trigger06.Invoke(null, args06);
                                bool ok06 = false;
                                if (out06 is bool) ok06 = (bool)out06;
                                string msg06 = args06[1] as string ?? "no-message";
                                if (ok06) Out("[GARDENIA-AI06] " + msg06);
                                else Out("[GARDENIA-AI06] Trigger failed (biome=" + biome06 + "): " + msg06);
                                // Returns on both outcomes, so the "Could not resolve" line below
                                // is never printed after an invoke.
                                return;
                            }
                        }
                    }
                }

                // Printed on every path that did not reach the invoke: no world, no position, a
                // blank biome, a missing type or a missing TriggerFromMaster all end here with the
                // same text.
                Out("[GARDENIA-AI06] Could not resolve player biome. Use 'gardenia ai06 force' in-game.");
            }
            catch (Exception ex)
            {
                Out("[GARDENIA] AI06 force error: " + ex.Message);
            }
        }


        /// <summary>
        /// With no second argument the action defaults to "status". Each case looks up a static
        /// NemesisManager method (public or non-public) by name and exact parameter types and
        /// prints the string it returns. When the method is missing, the ?. and ?? chain prints a
        /// "not found" text instead. Multi-line results (list, status, who, where) go through
        /// PrintLines; single results (struggle, spawn, speed) go through Out.
        /// </summary>
        private static void CmdNemesis(List<string> allParams, CommandSenderInfo senderInfo)
        {
            string subnem = allParams.Count > 1 ? allParams[1].ToLowerInvariant() : "status";
            try
            {
                System.Reflection.Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                System.Reflection.Assembly nemAsm = null;
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (string.Equals(loaded[i].GetName().Name, "SylanoCustomZombieNemesis", StringComparison.Ordinal))
                    { nemAsm = loaded[i]; break; }
                }
                if (nemAsm == null) { Out("[GARDENIA] SylanoCustomZombieNemesis.dll not loaded."); return; }
                Type runtimeType = nemAsm.GetType("SylanoCustomZombieNemesis.NemesisManager", false);
                // Unlike most handlers, a missing type is reported here before any method lookup.
                if (runtimeType == null) { Out("[GARDENIA] NemesisManager type not found."); return; }

                switch (subnem)
                {
                    case "list":
                    {
                        MethodInfo md = runtimeType.GetMethod("CmdList", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                        PrintLines(md?.Invoke(null, null) as string ?? "[GARDENIA] CmdList not found.");
                        break;
                    }
                    case "status":
                    {
                        MethodInfo md = runtimeType.GetMethod("CmdStatus", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                        PrintLines(md?.Invoke(null, null) as string ?? "[GARDENIA] CmdStatus not found.");
                        break;
                    }
                    case "who":
                    {
                        // TryGetSenderEntity falls back to the first living player. From a server
                        // terminal this still proceeds when anyone is alive, and the "in-game"
                        // message only appears when no player is found.
                        EntityPlayer caller = TryGetSenderEntity(senderInfo);
                        if (caller == null) { Out("[GARDENIA] 'gardenia nemesis who' must be run in-game."); break; }
                        // The grudge lookup is keyed by the text from GetPlayerSteamId, which is
                        // either the PlatformId text or the entity id.
                        string sid = GetPlayerSteamId(caller);
                        MethodInfo md = runtimeType.GetMethod("CmdWho", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
                        PrintLines(md?.Invoke(null, new object[] { sid }) as string ?? "[GARDENIA] CmdWho not found.");
                        break;
                    }
                    case "struggle":
                    {
                        MethodInfo md = runtimeType.GetMethod("CmdForceStruggle", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                        Out(md?.Invoke(null, null) as string ?? "[GARDENIA] CmdForceStruggle not found.");
                        break;
                    }
                    case "spawn":
                    {
                        if (allParams.Count < 3) { Out("[GARDENIA] Usage: gardenia nemesis spawn <name>"); break; }
                        // The name is taken from index 2 unchanged, without lower-casing; any
                        // further arguments are ignored.
                        string targetName = allParams[2];
                        EntityPlayer caller = TryGetSenderEntity(senderInfo);
                        if (caller == null) { Out("[GARDENIA] 'gardenia nemesis spawn' must be run in-game."); break; }
                        // CmdForceSpawn receives the resolved player entity itself, not its id.
                        MethodInfo md = runtimeType.GetMethod("CmdForceSpawn", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(string), typeof(EntityPlayer) }, null);
                        Out(md?.Invoke(null, new object[] { targetName, caller }) as string ?? "[GARDENIA] CmdForceSpawn not found.");
                        break;
                    }
                    case "where":
                    {
                        if (allParams.Count < 3) { Out("[GARDENIA] Usage: gardenia nemesis where <name>"); break; }
                        // Unlike "who" and "spawn", "where" needs no player and works from a
                        // server terminal.
                        string targetName = allParams[2];
                        MethodInfo md = runtimeType.GetMethod("CmdWhere", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
                        PrintLines(md?.Invoke(null, new object[] { targetName }) as string ?? "[GARDENIA] CmdWhere not found.");
                        break;
                    }
                    case "speed":
                    {
                        // mult stays 0 when no value is given, and int.TryParse resets it to 0 on
                        // non-numeric input, so "gardenia nemesis speed abc" passes 0 to CmdSpeed.
                        int mult = 0;
                        if (allParams.Count >= 3) int.TryParse(allParams[2], out mult);
                        MethodInfo md = runtimeType.GetMethod("CmdSpeed", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(int) }, null);
                        Out(md?.Invoke(null, new object[] { mult }) as string ?? "[GARDENIA] CmdSpeed not found.");
                        break;
                    }
                    default:
                        Out("[GARDENIA] Usage: gardenia nemesis list | status | who | struggle | spawn <name> | where <name> | speed [minutes]");
                        break;
                }
            }
            catch (Exception ex)
            {
                Out("[GARDENIA] Nemesis command error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the text of the player's public PlatformId property when it exists and is
        /// non-null. Otherwise, or on any reflection error, it returns the entity id as decimal
        /// text, e.g. "171". A null player gives an empty string. The property is read by
        /// reflection, so a player type without it silently uses the id form.
        /// </summary>
        private static string GetPlayerSteamId(EntityPlayer player)
        {
            if (player == null) return string.Empty;
            try
            {
                System.Reflection.PropertyInfo pi = player.GetType().GetProperty("PlatformId", BindingFlags.Public | BindingFlags.Instance);
                if (pi != null)
                {
                    object val = pi.GetValue(player, null);
                    if (val != null) return val.ToString();
                }
                return player.entityId.ToString();
            }
            catch { return player.entityId.ToString(); }
        }

        /// <summary>
        /// Resolves the sender's player entity from the entityId field of RemoteClientInfo, which
        /// is read by reflection and may be non-public. If that yields no EntityPlayer, it returns
        /// the first non-dead player in world.Players.list, who may not be the caller. Any
        /// exception, such as one from a null World, returns null.
        /// </summary>
        private static EntityPlayer TryGetSenderEntity(CommandSenderInfo senderInfo)
        {
            try
            {
                // Try via ClientInfo (in-game console)
                ClientInfo ci = senderInfo.RemoteClientInfo;
                if (ci != null)
                {
                    System.Reflection.FieldInfo eidField = ci.GetType().GetField("entityId", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    if (eidField != null)
                    {
                        // The field value is unboxed as int; a field of another type would throw
                        // here, which the catch turns into null.
                        int eid = (int)eidField.GetValue(ci);
                        GameManager gm = GameManager.Instance;
                        if (gm != null)
                        {
                            Entity entity = gm.World.GetEntity(eid);
                            // An entity that exists but is not a player falls through to the
                            // first-living-player search below.
                            if (entity is EntityPlayer ep) return ep;
                        }
                    }
                }
                // Fallback: first alive player
                GameManager gm2 = GameManager.Instance;
                if (gm2 == null) return null;
                World world = gm2.World;
                if (world == null) return null;
                foreach (EntityPlayer p in world.Players.list)
                {
                    // Dead players are skipped, so with only dead players in the world the result
                    // is null.
                    if (p != null && !p.IsDead()) return p;
                }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Defaults to "timers"; only "timers" and "speed" pass the first check. Both resolve
        /// MasterEventRuntime in the AIMaster assembly. "speed" calls SetSimulationSpeed(double)
        /// and prints its string result; "timers" calls the parameterless GetTimersReport and
        /// prints it line by line.
        /// </summary>
        private static void CmdMaster(List<string> allParams)
        {
            string mSub = allParams.Count > 1 ? allParams[1].ToLowerInvariant() : "timers";
            if (!string.Equals(mSub, "timers", StringComparison.Ordinal) && !string.Equals(mSub, "speed", StringComparison.Ordinal))
            {
                Out("[GARDENIA] Usage: gardenia master timers | gardenia master speed <1-1000>");
                return;
            }

            try
            {
                System.Reflection.Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                System.Reflection.Assembly aiMaster = null;
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (string.Equals(loaded[i].GetName().Name, "SylanoCustomZombieAIMaster", StringComparison.Ordinal))
                    {
                        aiMaster = loaded[i];
                        break;
                    }
                }

                if (aiMaster == null)
                {
                    Out("[GARDENIA] AIMaster module not loaded. Check SylanoCustomZombieAIMaster.dll deployment.");
                    return;
                }

                // throwOnError is false, so a missing type shows up as the "speed API not found"
                // or "timer API not found" line instead of an exception.
                Type runtimeType = aiMaster.GetType("SylanoCustomZombieAIMaster.MasterEventRuntime", false);

                if (string.Equals(mSub, "speed", StringComparison.Ordinal))
                {
                    if (allParams.Count < 3)
                    {
                        Out("[GARDENIA] Usage: gardenia master speed <1-1000>");
                        return;
                    }

                    double speedMult;
                    // Accepts an optional x prefix and a comma as decimal separator, and parses
                    // with the invariant culture: "x2.5", "X2,5" and "2.5" all give 2.5. TrimStart
                    // removes every leading x, so "xx3" gives 3. The parsed value is passed on
                    // unchanged.
                    if (!double.TryParse(allParams[2].Trim().TrimStart('x', 'X').Replace(',', '.'),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out speedMult))
                    {
                        Out("[GARDENIA] Invalid AIMaster speed: '" + allParams[2] + "'.");
                        return;
                    }

                    MethodInfo speedMethod = runtimeType?.GetMethod(
                        "SetSimulationSpeed",
                        BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic,
                        null,
                        new Type[] { typeof(double) },
                        null);

                    if (speedMethod == null)
                    {
                        Out("[GARDENIA] AIMaster speed API not found.");
                        return;
                    }

                    string speedResult = speedMethod.Invoke(null, new object[] { speedMult }) as string;
                    // A null or non-string result prints a generic confirmation.
                    Out(speedResult ?? "[GARDENIA-AIMaster] Speed updated.");
                    return;
                }

                MethodInfo get = runtimeType?.GetMethod(
                    "GetTimersReport",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);

                if (get == null)
                {
                    Out("[GARDENIA] AIMaster timer API not found.");
                    return;
                }

                string report = get.Invoke(null, null) as string;
                // A blank report is told apart from a missing method so that an empty timer table
                // reads differently from an unloaded API.
                if (string.IsNullOrWhiteSpace(report))
                {
                    Out("[GARDENIA] No AIMaster timers available.");
                    return;
                }

                PrintLines(report);
            }
            catch (Exception ex)
            {
                Out("[GARDENIA] AIMaster timers error: " + ex.Message);
            }
        }

        /// <summary>
        /// Same two-stage flow as CmdGhost against DoomlordWildernessRuntime: a biome trigger
        /// first, then ForceEventNow as fallback. The action defaults to "force".
        /// </summary>
        private static void CmdDoomlord(List<string> allParams, CommandSenderInfo senderInfo)
        {
            string dsub = allParams.Count > 1 ? allParams[1].ToLowerInvariant() : "force";
            if (!string.Equals(dsub, "force", StringComparison.Ordinal))
            {
                Out("[GARDENIA] Usage: gardenia doomlord force");
                return;
            }

            try
            {
                System.Reflection.Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                System.Reflection.Assembly module = null;
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (string.Equals(loaded[i].GetName().Name, "SylanoCustomZombieAIDoomlord", StringComparison.Ordinal))
                    {
                        module = loaded[i];
                        break;
                    }
                }

                if (module == null)
                {
                    Out("[GARDENIA] Doomlord module not loaded. Check SylanoCustomZombieAIDoomlord.dll deployment.");
                    return;
                }

                Type runtimeType = module.GetType("SylanoCustomZombieAIDoomlord.DoomlordWildernessRuntime", false);

                // Prefer master-based biome trigger
                GameManager gmForDoomlord = GameManager.Instance;
                if (gmForDoomlord != null && gmForDoomlord.World != null)
                {
                    UnityEngine.Vector3 forcePosDl;
                    string playerBiomeDl = string.Empty;
                    // Resolves the position from the sender's entity, else from the first player;
                    // if both fail, the biome step is skipped.
                    if (TryGetSenderPosition(senderInfo, gmForDoomlord, out forcePosDl) ||
                        TryGetFirstPlayerPosition(gmForDoomlord, out forcePosDl))
                    {
                        playerBiomeDl = SpawnDebugPatcher.GetBiomeNameAt(gmForDoomlord.World, (int)forcePosDl.x, (int)forcePosDl.z);
                        if (!string.IsNullOrWhiteSpace(playerBiomeDl))
                        {
                            playerBiomeDl = playerBiomeDl.ToLowerInvariant();
                            MethodInfo masterTrigger = runtimeType?.GetMethod(
                                "TriggerFromMaster",
                                BindingFlags.Public | BindingFlags.Static,
                                null,
                                new Type[] { typeof(string), typeof(string).MakeByRefType() },
                                null);

                            if (masterTrigger != null)
                            {
                                object[] dlArgs = new object[] { playerBiomeDl, string.Empty };
                                object dlOut = masterTrigger.Invoke(null, dlArgs);
                                bool dlTriggered = false;
                                if (dlOut is bool) dlTriggered = (bool)dlOut;
                                string dlMsg = dlArgs[1] as string ?? "no-message";
                                // A successful biome trigger returns at once; a false one prints a
                                // line and continues to ForceEventNow.
                                if (dlTriggered)
                                {
                                    Out("[GARDENIA-AIDoomlord] " + dlMsg);
                                    return;
                                }
                                Out("[GARDENIA-AIDoomlord] Biome trigger failed (biome=" + playerBiomeDl + "): " + dlMsg + ". Falling back to generic force.");
                            }
                        }
                    }
                }

                MethodInfo force = runtimeType?.GetMethod(
                    "ForceEventNow",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(CommandSenderInfo), typeof(string).MakeByRefType() },
                    null);

                if (force == null)
                {
                    Out("[GARDENIA] Doomlord force API not found.");
                    return;
                }

                // args[1] receives ForceEventNow's by-ref message after the call.
                object[] args = new object[] { senderInfo, string.Empty };
                object output = force.Invoke(null, args);
                bool ok = false;
                if (output is bool) ok = (bool)output;
                string message = args[1] as string ?? "no-message";

                if (ok)
                {
                    Out("[GARDENIA-AIDoomlord] " + message);
                }
                else
                {
                    Out("[GARDENIA-AIDoomlord] Force failed: " + message);
                }
            }
            catch (Exception ex)
            {
                Out("[GARDENIA] Doomlord force error: " + ex.Message);
            }
        }

        /// <summary>
        /// Forces a mega-horde through up to three routes, in order. The first is a static
        /// ForceMegaHordeNow(CommandSenderInfo, ref string) found anywhere in the AI01 assembly.
        /// The second is an AI01 console command class executed with the argument "force". The
        /// third is TryForceMegaHordeFallback, which spawns directly through SpawnDebugPatcher. The
        /// spawner fallback is also tried after any exception.
        /// </summary>
        private static void CmdAi01(List<string> allParams, CommandSenderInfo senderInfo)
        {
            string subai01 = allParams.Count > 1 ? allParams[1].ToLowerInvariant() : "force";
            if (!string.Equals(subai01, "force", StringComparison.Ordinal))
            {
                Out("[GARDENIA] Usage: gardenia ai01 force");
                return;
            }

            try
            {
                Assembly[] loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
                Assembly ai01 = null;
                for (int i = 0; i < loadedAssemblies.Length; i++)
                {
                    string name = loadedAssemblies[i].GetName().Name;
                    // Matches the exact name or any assembly whose name contains "AI01" in any
                    // case. The first such assembly in load order wins, so another assembly with
                    // AI01 in its name could be picked.
                    if (string.Equals(name, "SylanoCustomZombieAI01", StringComparison.Ordinal) ||
                        (!string.IsNullOrEmpty(name) && name.IndexOf("AI01", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        ai01 = loadedAssemblies[i];
                        break;
                    }
                }

                if (ai01 == null)
                {
                    Out("[GARDENIA] AI01 module not loaded. Check SylanoCustomZombieAI01.dll deployment.");
                    return;
                }

                MethodInfo dynamicForce = null;
                Type[] types;
                // GetTypes can fail when some types cannot load. The ReflectionTypeLoadException
                // still carries the loadable ones, with nulls for the rest, and those are kept so
                // the search below can go on. Any other failure leaves an empty list, which leads
                // to the spawner fallback.
                try
                {
                    types = ai01.GetTypes();
                }
                catch (ReflectionTypeLoadException rtle)
                {
                    Type[] loadable = rtle.Types;
                    if (loadable != null)
                    {
                        List<Type> cleaned = new List<Type>();
                        for (int i = 0; i < loadable.Length; i++)
                        {
                            if (loadable[i] != null) cleaned.Add(loadable[i]);
                        }
                        types = cleaned.ToArray();
                    }
                    else
                    {
                        types = new Type[0];
                    }
                }
                catch
                {
                    types = new Type[0];
                }

                // Searches the static methods, public and non-public, of every type and stops at
                // the first whose name and parameter list match exactly. The outer loop condition
                // ends the scan once one is found.
                for (int t = 0; t < types.Length && dynamicForce == null; t++)
                {
                    Type type = types[t];
                    if (type == null) continue;

                    MethodInfo[] methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                    for (int m = 0; m < methods.Length; m++)
                    {
                        MethodInfo candidate = methods[m];
                        if (!string.Equals(candidate.Name, "ForceMegaHordeNow", StringComparison.Ordinal)) continue;

                        ParameterInfo[] pars = candidate.GetParameters();
                        if (pars.Length != 2) continue;
                        // The second parameter must be ref string, because the message is read
                        // back from dArgs[1].
                        if (pars[1].ParameterType != typeof(string).MakeByRefType()) continue;
                        if (pars[0].ParameterType != typeof(CommandSenderInfo)) continue;

                        dynamicForce = candidate;
                        break;
                    }
                }

                if (dynamicForce != null)
                {
                    object[] dArgs = new object[] { senderInfo, string.Empty };
                    object dOut = dynamicForce.Invoke(null, dArgs);
                    bool dOk = false;
                    if (dOut is bool) dOk = (bool)dOut;
                    string dMsg = dArgs[1] as string ?? "no-message";

                    if (dOk)
                    {
                        Out("[GARDENIA-AI01] " + dMsg);
                    }
                    else
                    {
                        Out("[GARDENIA-AI01] Force failed: " + dMsg);
                    }
                    // Returns after the direct API whatever the result, so a false return tries
                    // neither the console bridge nor the spawner fallback.
                    return;
                }

                Type forceCmdType = null;
                MethodInfo forceExec = null;

                for (int i = 0; i < types.Length && forceExec == null; i++)
                {
                    Type type = types[i];
                    if (type == null) continue;

                    // A bridge candidate must derive from ConsoleCmdAbstract, have "Ai01" in its
                    // name or full name in any case, and declare an instance Execute(List<string>,
                    // CommandSenderInfo).
                    if (!typeof(ConsoleCmdAbstract).IsAssignableFrom(type)) continue;

                    bool nameLooks = type.Name.IndexOf("Ai01", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     type.FullName.IndexOf("Ai01", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!nameLooks) continue;

                    MethodInfo execCandidate = type.GetMethod(
                        "Execute",
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                        null,
                        new Type[] { typeof(List<string>), typeof(CommandSenderInfo) },
                        null);

                    if (execCandidate != null)
                    {
                        forceCmdType = type;
                        forceExec = execCandidate;
                    }
                }

                // fbMsg carries the fallback's failure reason into the final error line, e.g.
                // "world not loaded" or "cannot resolve player position".
                if (forceCmdType == null || forceExec == null)
                {
                    string fbMsg;
                    if (TryForceMegaHordeFallback(senderInfo, out fbMsg))
                    {
                        Out("[GARDENIA-AI01] " + fbMsg + " (spawner fallback)");
                        return;
                    }

                    Out("[GARDENIA] AI01 force API not found (runtime and console bridge unavailable). " + fbMsg);
                    return;
                }

                // Activator needs a public parameterless constructor; without one the exception
                // goes to the catch, which runs the spawner fallback.
                object forceCmd = Activator.CreateInstance(forceCmdType);
                List<string> forceParams = new List<string>();
                forceParams.Add("force");

                // On this path the invoked command prints its own output; this method prints
                // nothing after the call.
                forceExec.Invoke(forceCmd, new object[] { forceParams, senderInfo });
            }
            catch (Exception ex)
            {
                // Runs even when the exception came from the invoked bridge command, so a horde
                // can still be spawned after an AI01 error.
                string fallbackMsg;
                if (TryForceMegaHordeFallback(senderInfo, out fallbackMsg))
                {
                    Out("[GARDENIA-AI01] " + fallbackMsg + " (spawner fallback after error: " + ex.Message + ")");
                    return;
                }

                Out("[GARDENIA] AI01 force error: " + ex.Message + " | fallback: " + fallbackMsg);
            }
        }

        /// <summary>
        /// Spawns a horde without any AI01 code. It offsets the caller's or the first player's
        /// position, reads the biome hazard level from SpawnDebugPatcher.BiomeEscalationLevels,
        /// maps that level to a tier, and asks SpawnDebugPatcher for escort zombies and an optional
        /// boss. Returns true with a summary or false with a reason. Exceptions also give false
        /// with their message and never leave the method.
        /// </summary>
        private static bool TryForceMegaHordeFallback(CommandSenderInfo senderInfo, out string message)
        {
            // Set first so every early return carries a reason; the catch overwrites it with the
            // exception message.
            message = "fallback failed";

            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null || gm.World == null)
                {
                    message = "world not loaded";
                    return false;
                }

                UnityEngine.Vector3 playerPos;
                if (!TryGetSenderPosition(senderInfo, gm, out playerPos) &&
                    !TryGetFirstPlayerPosition(gm, out playerPos))
                {
                    message = "cannot resolve player position";
                    return false;
                }

                // The horde is placed 22 blocks along +X and +Z from the player and 2 above the
                // terrain height there. A player at (100, 40, 200) gives (122, h+2, 222), where h
                // is GetHeightAt(122, 222).
                UnityEngine.Vector3 hordePos = playerPos;
                hordePos.x += 22f;
                hordePos.z += 22f;
                hordePos.y = gm.World.GetHeightAt(hordePos.x, hordePos.z) + 2f;

                string biome = SpawnDebugPatcher.GetBiomeNameAt(gm.World, (int)hordePos.x, (int)hordePos.z);
                // A blank biome name is replaced by "pine_forest" before lower-casing, so the
                // hazard lookup always has a key.
                if (string.IsNullOrWhiteSpace(biome)) biome = "pine_forest";
                biome = biome.ToLowerInvariant();

                int hazard = 0;
                // A biome missing from the table counts as hazard 0. The clamp keeps stored values
                // inside 0–5, e.g. 8 becomes 5 and -1 becomes 0.
                if (!SpawnDebugPatcher.BiomeEscalationLevels.TryGetValue(biome, out hazard))
                {
                    hazard = 0;
                }
                hazard = Math.Max(0, Math.Min(5, hazard));

                int absoluteTier = MapHazardToAbsoluteTier(hazard);

                // The game stage is the highest among players within 200 of the horde point,
                // raised to at least 1 so an empty area still gets a usable value.
                int hordeGs = SpawnDebugPatcher.GetHighestPlayerGsNearPosition(hordePos, 200f);
                hordeGs = Math.Max(1, hordeGs);

                // Hazard 0 spawns 30 escorts and any higher level 40. With hazard 3 the tier is 9,
                // and if a boss also spawns the summary ends with "spawned=40+1".
                int spawnCount = (hazard <= 0) ? 30 : 40;
                SpawnDebugPatcher.SpawnHeatmapEscortZombies(hordePos, hordeGs, absoluteTier, spawnCount);

                int bossSpawn = 0;
                string bossEntityClass;
                int bossTier;
                int bossGsBand;
                // The boss class, tier and band outputs are not used; success only sets bossSpawn
                // to 1 for the summary.
                if (SpawnDebugPatcher.TrySpawnEventBossForHeatmap(hordePos, hordeGs, absoluteTier, out bossEntityClass, out bossTier, out bossGsBand))
                {
                    bossSpawn = 1;
                }

                message = "Mega-horde forced at (" +
                          ((int)hordePos.x) + "," + ((int)hordePos.y) + "," + ((int)hordePos.z) + ") biome=" +
                          biome + " hazard=" + hazard + " tier=" + absoluteTier +
                          " spawned=" + spawnCount + "+" + bossSpawn;
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Changes biome hazard through the AI02 assembly. "up" and "down" resolve the caller's
        /// biome and call TriggerFromMaster on the increase or decrease event type. "set" calls
        /// SetHazardLevel(biome, level, ref message) on the runtime type for a named biome.
        /// Successful changes are also announced in world chat; failures are printed only to the
        /// console.
        /// </summary>
        private static void CmdAi02(List<string> allParams, CommandSenderInfo senderInfo)
        {
            // A missing action prints usage; unlike the force commands, there is no default.
            string subai02 = allParams.Count > 1 ? allParams[1].ToLowerInvariant() : "";
            if (string.IsNullOrWhiteSpace(subai02))
            {
                Out("[GARDENIA] Usage: gardenia ai02 up | down | set <biome> <0-5>");
                return;
            }

            try
            {
                Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                Assembly ai02 = null;
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (string.Equals(loaded[i].GetName().Name, "SylanoCustomZombieAI02", StringComparison.Ordinal))
                    {
                        ai02 = loaded[i];
                        break;
                    }
                }

                if (ai02 == null)
                {
                    Out("[GARDENIA] AI02 module not loaded. Check SylanoCustomZombieAI02.dll deployment.");
                    return;
                }

                if (string.Equals(subai02, "up", StringComparison.Ordinal) ||
                    string.Equals(subai02, "down", StringComparison.Ordinal))
                {
                    GameManager gm = GameManager.Instance;
                    if (gm == null || gm.World == null)
                    {
                        Out("[GARDENIA] World not loaded.");
                        return;
                    }

                    UnityEngine.Vector3 callerPos;
                    if (!TryGetSenderPosition(senderInfo, gm, out callerPos) &&
                        !TryGetFirstPlayerPosition(gm, out callerPos))
                    {
                        Out("[GARDENIA] Cannot determine caller position.");
                        return;
                    }

                    string biome = SpawnDebugPatcher.GetBiomeNameAt(gm.World, (int)callerPos.x, (int)callerPos.z);
                    // A blank biome stops the command here, whereas AI03, AI04 and AI05 substitute
                    // a default biome.
                    if (string.IsNullOrWhiteSpace(biome))
                    {
                        Out("[GARDENIA] Failed to resolve biome at your position.");
                        return;
                    }

                    biome = biome.ToLowerInvariant();

                    // Up and down differ only in which event type is looked up; both need a public
                    // static TriggerFromMaster(string, ref string).
                    string typeName = string.Equals(subai02, "up", StringComparison.Ordinal)
                        ? "SylanoCustomZombieAI02.HeatmapHazardIncreaseEvent"
                        : "SylanoCustomZombieAI02.HeatmapHazardDecreaseEvent";

                    Type actionType = ai02.GetType(typeName, false);
                    MethodInfo actionTrigger = actionType?.GetMethod(
                        "TriggerFromMaster",
                        BindingFlags.Public | BindingFlags.Static,
                        null,
                        new Type[] { typeof(string), typeof(string).MakeByRefType() },
                        null);

                    if (actionTrigger == null)
                    {
                        Out("[GARDENIA] AI02 trigger API not found for action: " + subai02);
                        return;
                    }

                    object[] args = new object[] { biome, string.Empty };
                    object output = actionTrigger.Invoke(null, args);
                    bool ok = false;
                    if (output is bool) ok = (bool)output;
                    string message = args[1] as string ?? "no-message";

                    Out(ok
                        ? ("[GARDENIA-AI02] " + message)
                        : ("[GARDENIA-AI02] Action failed: " + message));

                    if (ok)
                    {
                        // The announcement name comes from SpawnDebugPatcher's localization lookup
                        // with an English fallback. It is then formatted together with the biome
                        // and the module's message before broadcasting.
                        string indicKey = string.Equals(subai02, "up", StringComparison.Ordinal)
                            ? "event_name.hazard_increase"
                            : "event_name.hazard_decrease";
                        string indicFallback = string.Equals(subai02, "up", StringComparison.Ordinal)
                            ? "Hazard increase"
                            : "Hazard decrease";
                        string indicName = SpawnDebugPatcher.PublicGetEventLocalization(indicKey, indicFallback);
                        string ai02Msg = SpawnDebugPatcher.PublicFormatAiEventMessage(
                            biome,
                            indicName,
                            message,
                            "FF7A00");
                        BroadcastWorldChat(ai02Msg);
                    }

                    return;
                }

                if (string.Equals(subai02, "set", StringComparison.Ordinal))
                {
                    if (allParams.Count < 4)
                    {
                        Out("[GARDENIA] Usage: gardenia ai02 set <biome> <0-5>");
                        return;
                    }

                    // The biome argument is trimmed and lower-cased to match the lower-case names
                    // used by the other commands, e.g. " Desert " becomes "desert". It is not
                    // checked against known biomes here.
                    string biomeArg = (allParams[2] ?? string.Empty).Trim().ToLowerInvariant();
                    if (string.IsNullOrWhiteSpace(biomeArg))
                    {
                        Out("[GARDENIA] Invalid biome.");
                        return;
                    }

                    int hazardArg;
                    // Only integer parsing happens here; the level is passed to SetHazardLevel as
                    // typed, with no clamping to 0–5 in this method.
                    if (!int.TryParse(allParams[3], out hazardArg))
                    {
                        Out("[GARDENIA] Invalid hazard level: '" + allParams[3] + "'.");
                        return;
                    }

                    Type engineType = ai02.GetType("SylanoCustomZombieAI02.HeatmapHazardEventsRuntime", false);
                    MethodInfo setMethod = engineType?.GetMethod(
                        "SetHazardLevel",
                        BindingFlags.Public | BindingFlags.Static,
                        null,
                        new Type[] { typeof(string), typeof(int), typeof(string).MakeByRefType() },
                        null);

                    if (setMethod == null)
                    {
                        Out("[GARDENIA] AI02 set API not found.");
                        return;
                    }

                    // The message is in the third slot because the ref string is SetHazardLevel's
                    // third parameter.
                    object[] args = new object[] { biomeArg, hazardArg, string.Empty };
                    object output = setMethod.Invoke(null, args);
                    bool ok = false;
                    if (output is bool) ok = (bool)output;
                    string message = args[2] as string ?? "no-message";

                    Out(ok
                        ? ("[GARDENIA-AI02] " + message)
                        : ("[GARDENIA-AI02] Set failed: " + message));

                    if (ok)
                    {
                        // The set announcement uses a fixed "Hazard set" label rather than a
                        // localization key, and names the biome argument rather than the caller's
                        // biome.
                        string setMsg = SpawnDebugPatcher.PublicFormatAiEventMessage(
                            biomeArg,
                            "Hazard set",
                            message,
                            "FF7A00");
                        BroadcastWorldChat(setMsg);
                    }

                    return;
                }

                // Any action other than up, down or set ends here, after the module check.
                Out("[GARDENIA] Usage: gardenia ai02 up | down | set <biome> <0-5>");
            }
            catch (Exception ex)
            {
                Out("[GARDENIA] AI02 command error: " + ex.Message);
            }
        }

        /// <summary>
        /// Triggers an AI03 event in the caller's biome. Only the action "kill" maps to a type,
        /// SpawnReplaceOnKillEvent; any other word prints usage after the module check. A blank
        /// biome falls back to "pine_forest".
        /// </summary>
        private static void CmdAi03(List<string> allParams, CommandSenderInfo senderInfo)
        {
            string subai03 = allParams.Count > 1 ? allParams[1].ToLowerInvariant() : string.Empty;
            if (string.IsNullOrWhiteSpace(subai03))
            {
                Out("[GARDENIA] Usage: gardenia ai03 kill");
                return;
            }

            try
            {
                Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                Assembly ai03 = null;
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (string.Equals(loaded[i].GetName().Name, "SylanoCustomZombieAI03", StringComparison.Ordinal))
                    {
                        ai03 = loaded[i];
                        break;
                    }
                }

                if (ai03 == null)
                {
                    Out("[GARDENIA] AI03 module not loaded. Check SylanoCustomZombieAI03.dll deployment.");
                    return;
                }

                string typeName = subai03 == "kill"
                    ? "SylanoCustomZombieAI03.SpawnReplaceOnKillEvent"
                    : string.Empty;

                if (string.IsNullOrEmpty(typeName))
                {
                    Out("[GARDENIA] Usage: gardenia ai03 kill");
                    return;
                }

                GameManager gm = GameManager.Instance;
                if (gm == null || gm.World == null)
                {
                    Out("[GARDENIA] World not loaded.");
                    return;
                }

                UnityEngine.Vector3 callerPos;
                // Uses the sender's entity, then the first player; only when both fail does the
                // command stop.
                if (!TryGetSenderPosition(senderInfo, gm, out callerPos) &&
                    !TryGetFirstPlayerPosition(gm, out callerPos))
                {
                    Out("[GARDENIA] Cannot determine caller position.");
                    return;
                }

                string biome = SpawnDebugPatcher.GetBiomeNameAt(gm.World, (int)callerPos.x, (int)callerPos.z);
                if (string.IsNullOrWhiteSpace(biome))
                {
                    biome = "pine_forest";
                }
                biome = biome.ToLowerInvariant();

                Type actionType = ai03.GetType(typeName, false);
                MethodInfo trigger = actionType?.GetMethod(
                    "TriggerFromMaster",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(string), typeof(string).MakeByRefType() },
                    null);

                if (trigger == null)
                {
                    Out("[GARDENIA] AI03 trigger API not found for action: " + subai03);
                    return;
                }

                // The message is read back from args[1], where reflection writes the by-ref
                // output.
                object[] args = new object[] { biome, string.Empty };
                object output = trigger.Invoke(null, args);
                bool ok = false;
                if (output is bool) ok = (bool)output;
                string message = args[1] as string ?? "no-message";

                Out(ok
                    ? ("[GARDENIA-AI03] " + message)
                    : ("[GARDENIA-AI03] Action failed: " + message));
            }
            catch (Exception ex)
            {
                Out("[GARDENIA] AI03 command error: " + ex.Message);
            }
        }

        /// <summary>
        /// Maps x2, x4 and x6 to the AirdropEventX2, X4 and X6 types in the AI04 assembly, then
        /// calls that type's TriggerFromMaster with the caller's biome, or with "pine_forest" when
        /// none resolves. Any other action prints usage.
        /// </summary>
        private static void CmdAi04(List<string> allParams, CommandSenderInfo senderInfo)
        {
            string subai04 = allParams.Count > 1 ? allParams[1].ToLowerInvariant() : string.Empty;
            if (string.IsNullOrWhiteSpace(subai04))
            {
                Out("[GARDENIA] Usage: gardenia ai04 x2|x4|x6");
                return;
            }

            try
            {
                Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                Assembly ai04 = null;
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (string.Equals(loaded[i].GetName().Name, "SylanoCustomZombieAI04", StringComparison.Ordinal))
                    {
                        ai04 = loaded[i];
                        break;
                    }
                }

                if (ai04 == null)
                {
                    Out("[GARDENIA] AI04 module not loaded. Check SylanoCustomZombieAI04.dll deployment.");
                    return;
                }

                string typeName;
                switch (subai04)
                {
                    case "x2":
                        typeName = "SylanoCustomZombieAI04.AirdropEventX2";
                        break;
                    case "x4":
                        typeName = "SylanoCustomZombieAI04.AirdropEventX4";
                        break;
                    case "x6":
                        typeName = "SylanoCustomZombieAI04.AirdropEventX6";
                        break;
                    default:
                        typeName = string.Empty;
                        break;
                }

                if (string.IsNullOrEmpty(typeName))
                {
                    Out("[GARDENIA] Usage: gardenia ai04 x2|x4|x6");
                    return;
                }

                GameManager gm = GameManager.Instance;
                if (gm == null || gm.World == null)
                {
                    Out("[GARDENIA] World not loaded.");
                    return;
                }

                UnityEngine.Vector3 callerPos;
                if (!TryGetSenderPosition(senderInfo, gm, out callerPos) &&
                    !TryGetFirstPlayerPosition(gm, out callerPos))
                {
                    Out("[GARDENIA] Cannot determine caller position.");
                    return;
                }

                string biome = SpawnDebugPatcher.GetBiomeNameAt(gm.World, (int)callerPos.x, (int)callerPos.z);
                if (string.IsNullOrWhiteSpace(biome))
                {
                    biome = "pine_forest";
                }
                biome = biome.ToLowerInvariant();

                // Each multiplier has its own type, so the biome and the out-message are the only
                // arguments; a missing type yields "trigger API not found" for that action.
                Type actionType = ai04.GetType(typeName, false);
                MethodInfo trigger = actionType?.GetMethod(
                    "TriggerFromMaster",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(string), typeof(string).MakeByRefType() },
                    null);

                if (trigger == null)
                {
                    Out("[GARDENIA] AI04 trigger API not found for action: " + subai04);
                    return;
                }

                object[] args = new object[] { biome, string.Empty };
                object output = trigger.Invoke(null, args);
                bool ok = false;
                if (output is bool) ok = (bool)output;
                string message = args[1] as string ?? "no-message";

                Out(ok
                    ? ("[GARDENIA-AI04] " + message)
                    : ("[GARDENIA-AI04] Action failed: " + message));
            }
            catch (Exception ex)
            {
                Out("[GARDENIA] AI04 command error: " + ex.Message);
            }
        }

        /// <summary>
        /// Defaults to "force" when no action is given. Calls BossTierDropRuntime.TriggerFromMaster
        /// with the caller's biome. When the biome lookup returns blank it uses "wasteland", unlike
        /// the "pine_forest" default of AI03 and AI04.
        /// </summary>
        private static void CmdAi05(List<string> allParams, CommandSenderInfo senderInfo)
        {
            string subai05 = allParams.Count > 1 ? allParams[1].ToLowerInvariant() : "force";
            if (!string.Equals(subai05, "force", StringComparison.Ordinal))
            {
                Out("[GARDENIA] Usage: gardenia ai05 force");
                return;
            }

            try
            {
                Assembly[] loaded = AppDomain.CurrentDomain.GetAssemblies();
                Assembly ai05 = null;
                for (int i = 0; i < loaded.Length; i++)
                {
                    if (string.Equals(loaded[i].GetName().Name, "SylanoCustomZombieAI05", StringComparison.Ordinal))
                    {
                        ai05 = loaded[i];
                        break;
                    }
                }

                if (ai05 == null)
                {
                    Out("[GARDENIA] AI05 module not loaded. Check SylanoCustomZombieAI05.dll deployment.");
                    return;
                }

                GameManager gm = GameManager.Instance;
                if (gm == null || gm.World == null)
                {
                    Out("[GARDENIA] World not loaded.");
                    return;
                }

                UnityEngine.Vector3 callerPos;
                if (!TryGetSenderPosition(senderInfo, gm, out callerPos) &&
                    !TryGetFirstPlayerPosition(gm, out callerPos))
                {
                    Out("[GARDENIA] Cannot determine caller position.");
                    return;
                }

                string biome = SpawnDebugPatcher.GetBiomeNameAt(gm.World, (int)callerPos.x, (int)callerPos.z);
                if (string.IsNullOrWhiteSpace(biome))
                {
                    biome = "wasteland";
                }
                biome = biome.ToLowerInvariant();

                Type runtime = ai05.GetType("SylanoCustomZombieAI05.BossTierDropRuntime", false);
                MethodInfo trigger = runtime?.GetMethod(
                    "TriggerFromMaster",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(string), typeof(string).MakeByRefType() },
                    null);

                if (trigger == null)
                {
                    Out("[GARDENIA] AI05 trigger API not found.");
                    return;
                }

                object[] args = new object[] { biome, string.Empty };
                object output = trigger.Invoke(null, args);
                bool ok = false;
                if (output is bool) ok = (bool)output;
                string message = args[1] as string ?? "no-message";

                Out(ok
                    ? ("[GARDENIA-AI05] " + message)
                    : ("[GARDENIA-AI05] Force failed: " + message));
            }
            catch (Exception ex)
            {
                Out("[GARDENIA] AI05 command error: " + ex.Message);
            }
        }

        /// <summary>
        /// Clamps the level to 0–5 and returns three times it: 1→3, 2→6, 3→9, 4→12, 5→15. Level 0,
        /// and anything clamped to 0 such as -2, returns 0; 7 is clamped to 5 and returns 15.
        /// </summary>
        private static int MapHazardToAbsoluteTier(int hazardLevel)
        {
            hazardLevel = Math.Max(0, Math.Min(5, hazardLevel));

            switch (hazardLevel)
            {
                case 1: return 3;
                case 2: return 6;
                case 3: return 9;
                case 4: return 12;
                case 5: return 15;
                default: return 0;
            }
        }

        /// <summary>
        /// Splits the controller report on both newline characters and drops empty entries, so
        /// "\r\n" line endings do not produce blank console lines.
        /// </summary>
        private static void CmdStatus()
        {
            string raw = SpawnDebugPatcher.GetControllerStatus();
            string[] lines = raw.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
                Out(line);
        }

        /// <summary>
        /// Same line splitting as CmdStatus, applied to the compatibility report.
        /// </summary>
        private static void CmdCompat()
        {
            string raw = SpawnDebugPatcher.GetCompatibilityReport();
            string[] lines = raw.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
                Out(line);
        }

        /// <summary>
        /// Only calls ForceReloadController and prints a confirmation; the rules file is not read
        /// in this method.
        /// </summary>
        private static void CmdReload()
        {
            SpawnDebugPatcher.ForceReloadController();
            Out("[GARDENIA] Controller reset — will reload on next spawn.");
        }

        /// <summary>
        /// Prints the game-stage report one line per entry, with empty entries dropped.
        /// </summary>
        private static void CmdGs()
        {
            string raw = SpawnDebugPatcher.GetAllPlayersGsString();
            string[] lines = raw.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
                Out(line);
        }

        /// <summary>
        /// Spawns at the caller's position, or at the first player's when the caller has none. The
        /// class name goes to SpawnDebugPatcher unchanged, and its result message is printed.
        /// </summary>
        private static void CmdSpawn(string entityClass, CommandSenderInfo senderInfo)
        {
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.World == null)
            {
                Out("[GARDENIA] World not loaded.");
                return;
            }

            UnityEngine.Vector3 pos;
            if (!TryGetSenderPosition(senderInfo, gm, out pos))
            {
                if (!TryGetFirstPlayerPosition(gm, out pos))
                {
                    Out("[GARDENIA] Could not determine a spawn position.");
                    return;
                }
            }

            // Offset 3 blocks along world +Z from the player's position
            pos = pos + UnityEngine.Vector3.forward * 3f;

            string resultMsg;
            bool ok = SpawnDebugPatcher.PublicTrySpawnEntityAtPosition(entityClass, pos, out resultMsg);
            if (ok)
                Out("[GARDENIA] " + resultMsg);
            else
                Out("[GARDENIA] Failed — " + resultMsg);
        }

        /// <summary>
        /// Prints the settings reload report line by line, with empty entries dropped.
        /// </summary>
        private static void CmdSettings()
        {
            string raw = SpawnDebugPatcher.ReloadSettingsAndApply();
            string[] lines = raw.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
                Out(line);
        }

        /// <summary>
        /// A class id of 0 is treated as unknown, so the two cases cannot be told apart here.
        /// </summary>
        private static void CmdClassId(string entityClass)
        {
            int id = SpawnDebugPatcher.PublicResolveEntityClassId(entityClass);
            if (id == 0)
                Out("[GARDENIA] Unknown entity: '" + entityClass + "'");
            else
                Out("[GARDENIA] classId('" + entityClass + "') = " + id);
        }

        /// <summary>
        /// Prints SpawnDebugPatcher's summary in a single Out call, without splitting it into
        /// lines.
        /// </summary>
        private static void CmdKillWild()
        {
            Out(SpawnDebugPatcher.PublicKillWildernessZombies());
        }

        /// <summary>
        /// Reads or edits heatmap state at the caller's position through static methods of
        /// HeatmapConsoleApi in the SylanoCustomZombieEvents assembly. The world and position are
        /// checked before the assembly, so those errors are reported first. show passes (position,
        /// radius), set passes (position, kills) and reset passes (position).
        /// </summary>
        private static void CmdHeatmap(List<string> allParams, CommandSenderInfo senderInfo)
        {
            // "gardenia hm [show N | set <kills> | reset]"
            GameManager gm = GameManager.Instance;
            if (gm == null || gm.World == null)
            {
                Out("[GARDENIA] World not loaded.");
                return;
            }

            UnityEngine.Vector3 callerPos;
            if (!TryGetSenderPosition(senderInfo, gm, out callerPos))
            {
                if (!TryGetFirstPlayerPosition(gm, out callerPos))
                {
                    Out("[GARDENIA] Cannot determine caller position.");
                    return;
                }
            }

            // Access SylanoCustomZombieEvents heatmap API
            Type heatmapApiType = null;
            foreach (System.Reflection.Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Equals(asm.GetName().Name, "SylanoCustomZombieEvents", StringComparison.Ordinal))
                {
                    // GetType(string) returns null for an unknown type name, so a missing type and
                    // a missing assembly give the same message.
                    heatmapApiType = asm.GetType("SylanoCustomZombieEvents.HeatmapConsoleApi");
                    break;
                }
            }

            if (heatmapApiType == null)
            {
                Out("[GARDENIA] SylanoCustomZombieEvents not loaded — heatmap commands unavailable.");
                return;
            }

            string sub = allParams.Count > 1 ? allParams[1].ToLower() : "show";

            switch (sub)
            {
                case "show":
                {
                    // Radius defaults to 3 and is clamped to 0–10: "show 25" uses 10 and "show -4"
                    // uses 0. A non-numeric value also gives 0, because TryParse zeroes its
                    // output.
                    int radius = 3;
                    if (allParams.Count > 2)
                        int.TryParse(allParams[2], out radius);
                    radius = Math.Max(0, Math.Min(radius, 10));

                    // GetMethod by name alone finds public methods, and Invoke with a null target
                    // calls a static one.
                    MethodInfo mi = heatmapApiType.GetMethod("GetStatus");
                    string result = (string)mi.Invoke(null, new object[] { callerPos, radius });
                    PrintLines(result);
                    break;
                }
                case "set":
                {
                    if (allParams.Count < 3)
                    {
                        Out("[GARDENIA] Usage: gardenia hm set <kills>");
                        return;
                    }

                    int kills;
                    // The kill count is passed exactly as parsed, negative values included.
                    if (!int.TryParse(allParams[2], out kills))
                    {
                        Out("[GARDENIA] Invalid number: '" + allParams[2] + "'");
                        return;
                    }

                    MethodInfo mi = heatmapApiType.GetMethod("SetKills");
                    string result = (string)mi.Invoke(null, new object[] { callerPos, kills });
                    Out(result);
                    break;
                }
                case "reset":
                {
                    MethodInfo mi = heatmapApiType.GetMethod("Reset");
                    // Reset acts only on the cell at the caller's position; no radius is involved.
                    string result = (string)mi.Invoke(null, new object[] { callerPos });
                    Out(result);
                    break;
                }
                default:
                {
                    // unknown sub-command — same as "show" with default radius
                    MethodInfo mi = heatmapApiType.GetMethod("GetStatus");
                    string result = (string)mi.Invoke(null, new object[] { callerPos, 3 });
                    PrintLines(result);
                    break;
                }
            }
        }

        // ----------------------------------------------------------------
        // Shared helpers
        // ----------------------------------------------------------------

        private static void PrintLines(string text)
        {
            // Null or empty text prints nothing. Splitting on both \n and \r with
            // RemoveEmptyEntries turns "a\r\n\r\nb" into two lines, a and b, so blank lines in
            // reports are dropped.
            if (string.IsNullOrEmpty(text)) return;
            string[] lines = text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
                Out(line);
        }

        /// <summary>
        /// Attempts to resolve the caller's position from senderInfo.
        /// Works when the command is typed in the in-game console.
        /// Returns false when typed in the server terminal (no player context).
        /// </summary>
        private static bool TryGetSenderPosition(CommandSenderInfo senderInfo, GameManager gm, out UnityEngine.Vector3 pos)
        {
            // pos is zero on every false return, so callers must rely on the bool and not on the
            // vector.
            pos = UnityEngine.Vector3.zero;
            try
            {
                // In-game console: RemoteClientInfo is set, look up entity by ID
                // ClientInfo.entityId is read as a field via reflection
                ClientInfo remoteClient = senderInfo.RemoteClientInfo;
                if (remoteClient != null)
                {
                    FieldInfo eidField = remoteClient.GetType().GetField("entityId",
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    if (eidField != null)
                    {
                        // The field is unboxed as int. Any failure in this chain, including a null
                        // World, is swallowed and reported as false.
                        int entityId = (int)eidField.GetValue(remoteClient);
                        Entity entity = gm.World.GetEntity(entityId);
                        if (entity != null)
                        {
                            pos = entity.position;
                            return true;
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Returns the position of players[0] from World.GetPlayers, dead or alive, unlike
        /// TryGetSenderEntity, which skips dead players. A null or empty list, or any exception,
        /// gives false and a zero vector.
        /// </summary>
        private static bool TryGetFirstPlayerPosition(GameManager gm, out UnityEngine.Vector3 pos)
        {
            pos = UnityEngine.Vector3.zero;
            try
            {
                List<EntityPlayer> players = gm.World.GetPlayers();
                if (players == null || players.Count == 0) return false;
                pos = players[0].position;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes to the game console singleton. If that throws, for instance because the console
        /// instance is not available, the message goes to SpawnDebugPatcher.LogPink with an
        /// "[GARDENIA-Cmd]" prefix instead.
        /// </summary>
        private static void Out(string msg)
        {
            try
            {
                SingletonMonoBehaviour<SdtdConsole>.Instance.Output(msg);
            }
            catch
            {
                SpawnDebugPatcher.LogPink("[GARDENIA-Cmd] " + msg);
            }
        }

        /// <summary>
        /// Sends a chat announcement. It tries a GameManager message method first and uses the
        /// console "say" command only when that attempt returns false. Blank messages are dropped
        /// before either attempt.
        /// </summary>
        private static void BroadcastWorldChat(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            if (TryBroadcastViaGameManager(message))
            {
                return;
            }

            TryBroadcastViaConsoleSay(message);
        }

        /// <summary>
        /// Finds a GameManager method named GameMessageServer or ChatMessageServer whose last
        /// parameter is a string, fills neutral arguments for the others, and calls the first such
        /// method found. GetMethods returns methods in no guaranteed order, so with several
        /// overloads the one chosen may vary. Returns true after one call; an exception anywhere
        /// gives false.
        /// </summary>
        private static bool TryBroadcastViaGameManager(string message)
        {
            try
            {
                GameManager gm = GameManager.Instance;
                if (gm == null)
                {
                    return false;
                }

                MethodInfo[] methods = gm.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                for (int m = 0; m < methods.Length; m++)
                {
                    MethodInfo method = methods[m];
                    if (!(string.Equals(method.Name, "GameMessageServer", StringComparison.Ordinal) ||
                          string.Equals(method.Name, "ChatMessageServer", StringComparison.Ordinal)))
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    // Methods with no parameters, or whose last parameter is not a string, are
                    // skipped because the message must go in that last slot.
                    if (parameters.Length == 0 || parameters[parameters.Length - 1].ParameterType != typeof(string))
                    {
                        continue;
                    }

                    // The last parameter gets the message, other strings get empty text, ints get
                    // -1, bools get false, other structs their default, and references null. A
                    // method (int, bool, string, string) would be called with (-1, false, "",
                    // message).
                    object[] args = new object[parameters.Length];
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        Type pt = parameters[i].ParameterType;
                        if (i == parameters.Length - 1)
                        {
                            args[i] = message;
                        }
                        else if (pt == typeof(string))
                        {
                            args[i] = string.Empty;
                        }
                        else if (pt == typeof(int))
                        {
                            args[i] = -1;
                        }
                        else if (pt == typeof(bool))
                        {
                            args[i] = false;
                        }
                        else if (pt.IsValueType)
                        {
                            args[i] = Activator.CreateInstance(pt);
                        }
                        else
                        {
                            args[i] = null;
                        }
                    }

                    // Only the first matching method is invoked. If it throws, the catch returns
                    // false and the console "say" route runs next.
                    method.Invoke(gm, args);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Runs a console "say" command built from the message. Double quotes are replaced by
        /// single quotes so the quoted argument stays whole: He said "go" becomes say "He said
        /// 'go'". It calls the first ExecuteSync or ExecuteCommand method whose first parameter is
        /// a string, filling the remaining strings with empty text, non-nullable structs with
        /// defaults and everything else with null.
        /// </summary>
        private static bool TryBroadcastViaConsoleSay(string message)
        {
            try
            {
                object console = SingletonMonoBehaviour<SdtdConsole>.Instance;
                if (console == null)
                {
                    return false;
                }

                string command = "say \"" + message.Replace("\"", "'") + "\"";
                MethodInfo[] methods = console.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                for (int m = 0; m < methods.Length; m++)
                {
                    MethodInfo method = methods[m];
                    if (!(string.Equals(method.Name, "ExecuteSync", StringComparison.Ordinal) ||
                          string.Equals(method.Name, "ExecuteCommand", StringComparison.Ordinal)))
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    if (parameters.Length == 0 || parameters[0].ParameterType != typeof(string))
                    {
                        continue;
                    }

                    object[] args = new object[parameters.Length];
                    // The command text always goes in the first slot, which the filter above
                    // requires to be a string.
                    args[0] = command;
                    for (int i = 1; i < parameters.Length; i++)
                    {
                        Type pt = parameters[i].ParameterType;
                        if (pt == typeof(string))
                        {
                            args[i] = string.Empty;
                        }
                        else if (pt.IsValueType && Nullable.GetUnderlyingType(pt) == null)
                        {
                            args[i] = Activator.CreateInstance(pt);
                        }
                        else
                        {
                            args[i] = null;
                        }
                    }

                    method.Invoke(console, args);
                    return true;
                }
            }
            catch
            {
            }

            // False when the console is missing, no method matches, or the call throws;
            // BroadcastWorldChat ignores this result.
            return false;
        }
    }
}
