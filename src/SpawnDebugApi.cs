/*
 * Serves as the mod entry point: InitMod passes the mod instance to SpawnDebugPatcher, reads
 * settings, loads companion assemblies and applies their settings, installs patches, then logs a
 * compatibility report.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using HarmonyLib;
using UnityEngine;

namespace GarroRel
{
    public class SpawnDebugApi : IModApi
    {
        public void InitMod(Mod modInstance)
        {
            SpawnDebugPatcher.LogPink("[GARDENIA-SpawnDebug] InitMod loaded. Spawn debug instrumentation enabled.");
            SpawnDebugPatcher.InitializeModContext(modInstance);
            // Settings are read before companion settings and patches, so those later steps can
            // use them.
            SpawnDebugPatcher.LoadSettings(SpawnDebugPatcher.GetConfiguredDllDir(), SpawnDebugPatcher.GetConfiguredModRoot());

            SpawnDebugPatcher.InitializeModContext(modInstance);
            SpawnDebugPatcher.EnsureCompanionAssembliesLoaded();
            SpawnDebugPatcher.ApplyCompanionSettingsAtStartup();
            SpawnDebugPatcher.Apply();
            SpawnDebugPatcher.LogCompatibilityReport("init");
        }
    }
}
