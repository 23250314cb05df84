/*
 * Loads the mod at startup. It binds the settings, adds the arena console command and applies
 * Harmony patches. It then attaches the run, effect, gallery and UI components to the plugin's own
 * GameObject and registers the bot, arena-prop and trap prefabs. Nothing else here holds state, so
 * the order within Awake is the only sequencing this file sets.
 */
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using ValhallaGauntlet.Arena;
using ValhallaGauntlet.Bots;
using ValhallaGauntlet.Run;
using ValhallaGauntlet.Ui;

namespace ValhallaGauntlet
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class ValhallaGauntletPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.valhallagauntlet.valheim";
        public const string PluginName = "ValhallaGauntlet";
        public const string PluginVersion = "0.16.0";

        private void Awake()
        {
            // Settings are bound first, so every later step in Awake runs after the config entries
            // exist.
            GauntletConfig.Bind(Config);

            CommandManager.Instance.AddConsoleCommand(new ArenaCommand());

            var harmony = new HarmonyLib.Harmony(PluginGUID);
            // PatchAll applies every Harmony patch class in this assembly under one id.
            harmony.PatchAll();

            // All these components share the plugin's GameObject, so they are created and
            // destroyed together with the plugin.
            gameObject.AddComponent<GauntletRun>();
            gameObject.AddComponent<GauntletChains>();
            gameObject.AddComponent<CurseEffects>();
            gameObject.AddComponent<PerkEffects>();
            gameObject.AddComponent<PerkFx>();
            gameObject.AddComponent<TrapEffects>();
            gameObject.AddComponent<MonsterTraitEffects>();
            gameObject.AddComponent<FallenGallery>();
            gameObject.AddComponent<GauntletHud>();
            gameObject.AddComponent<PerkPanel>();

            BotPrefab.Register();
            ArenaProps.Register();
            TrapModels.Register();

            Jotunn.Logger.LogInfo($"{PluginName} {PluginVersion} loaded. Open the console (F5) and type: arena build, then arena start");
        }
    }
}
