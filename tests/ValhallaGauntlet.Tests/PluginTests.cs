/*
 * Issue: the plugin loads and answers at the console. Loading binds the settings, registers the
 * arena command, applies every Harmony patch, adds the ten components and registers the bot,
 * arena-prop and trap prefabs; `arena` alone and `arena status` give the no-run text, and an
 * unknown word gives the help.
 */
using System.Linq;
using HarmonyLib;
using ValhallaGauntlet.Arena;
using ValhallaGauntlet.Bots;
using ValhallaGauntlet.Run;
using ValhallaGauntlet.Ui;
using Xunit;

namespace ValhallaGauntlet.Tests
{
    public class PluginTests
    {
        [Fact]
        public void LoadingPatchesAddsComponentsAndRegistersPrefabs()
        {
            TestWorld.Start();

            Assert.Contains("ValhallaGauntlet 0.16.0 loaded. Open the console (F5) and type: arena build, then arena start", TestWorld.LoadOutput);
            Assert.DoesNotContain("[Error]", TestWorld.LoadOutput);
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(ValhallaGauntletPlugin.PluginGUID));
            Assert.Equal(48, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(ValhallaGauntletPlugin.PluginGUID)));
            var host = TestWorld.Plugin.gameObject;
            Assert.NotNull(host.GetComponent<GauntletRun>());
            Assert.NotNull(host.GetComponent<GauntletChains>());
            Assert.NotNull(host.GetComponent<CurseEffects>());
            Assert.NotNull(host.GetComponent<PerkEffects>());
            Assert.NotNull(host.GetComponent<PerkFx>());
            Assert.NotNull(host.GetComponent<TrapEffects>());
            Assert.NotNull(host.GetComponent<MonsterTraitEffects>());
            Assert.NotNull(host.GetComponent<FallenGallery>());
            Assert.NotNull(host.GetComponent<GauntletHud>());
            Assert.NotNull(host.GetComponent<PerkPanel>());
            Assert.NotNull(ZNetScene.instance.GetPrefab(BotPrefab.Name));
            Assert.NotNull(ZNetScene.instance.GetPrefab(ArenaProps.RuneStoneName));
            Assert.NotNull(ZNetScene.instance.GetPrefab(ArenaProps.ReadyBellName));
        }

        [Fact]
        public void ArenaAloneAndStatusGiveTheNoRunText()
        {
            TestWorld.Start();

            Assert.Contains("No run is on. Stand in the arena with everyone who's playing and type: arena start", TestWorld.Run("arena"));
            Assert.Contains("No run is on.", TestWorld.Run("arena status"));
        }

        [Fact]
        public void AnUnknownWordPrintsTheHelp()
        {
            TestWorld.Start();

            Assert.Contains("Valhalla Gauntlet: build (arena around you", TestWorld.Run("arena nonsense"));
        }
    }
}
