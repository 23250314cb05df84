/*
 * Issue: the arena. Build, info, rebuild, clear and the outer portal are typed at the console
 * while standing on the stand-in ground; the arena's pieces are then hit, rained on, used and
 * walked into; the pieces and items listings are read back. Then the rules those jobs rest on:
 * the site checks' refusals on ground a test shapes, the layout's counts at other settings, and
 * the collider bounds of a rotated child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValhallaGauntlet.Arena;
using ValhallaGauntlet.Run;
using Xunit;
using Object = UnityEngine.Object;

namespace ValhallaGauntlet.Tests
{
    public class ArenaTests
    {
        private const string Built = "Built the arena: 437 pieces, 58 m across, floor at 32.0 m.";

        /// <summary>
        /// The facts share one pattern: TestWorld.Start() makes a fresh world with the player at
        /// the origin, console commands go through TestWorld.Run, and the printed text, the
        /// networked objects, their ZDOs and the ground are then checked. The last facts call
        /// ArenaLayout and ArenaCommand.DescribeBounds directly.
        /// </summary>
        [Fact]
        public void BuildPlacesTheArenaWithTheArmoryAheadAndRefusesASecond()
        {
            TestWorld.Start();
            Player player = Player.m_localPlayer;
            player.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Spawn("Beech1", new Vector3(10f, 0f, 5f));
            Spawn("Rock_3", new Vector3(-12f, 0f, -3f));

            Assert.Contains(Built + " Cleared 2 trees, rocks and plants. The armory is straight ahead, through the iron gate.",
                TestWorld.Run("arena build"));

            // FindTable returns the arena's table near a position and passes the arena's piece
            // count out. The site's centre, yaw and sizes are read from the table's ZDO.
            ZNetView table = ArenaBuilder.FindTable(player.transform.position, out int pieces);
            ZDO site = table.GetZDO();
            Assert.Equal(437, pieces);
            // Assert.Equal uses Vector3.Equals, which compares exactly, not the approximate ==, so
            // the stored centre must be exactly (0, 32, 0).
            Assert.Equal(new Vector3(0f, 32f, 0f), site.GetVec3(ArenaPieces.CenterKey, Vector3.zero));
            // A precision of 3 compares to three decimal places, so small float error from the
            // rotation still passes.
            Assert.Equal(90f, site.GetFloat(ArenaPieces.YawKey), 3);
            Assert.Equal((6, 4, 4), (site.GetInt(ArenaPieces.SegmentsKey), site.GetInt(ArenaPieces.RowsKey), site.GetInt(ArenaPieces.StationsKey)));
            // Facing east puts the armory, and its table, east of the centre.
            Assert.True(table.transform.position.x > 30f && Mathf.Abs(table.transform.position.z) < 0.1f);
            Assert.Empty(Named("Beech1").Concat(Named("Rock_3")));

            Assert.Contains("There's already an arena 36 m from here. Type 'arena clear' near it first.", TestWorld.Run("arena build"));
            Assert.Equal(437, ArenaBuilder.Within(Vector3.zero, 150f).Count(ArenaPieces.IsArena));
        }

        [Fact]
        public void InfoDescribesTheArenaOrHowToBuildOne()
        {
            TestWorld.Start();

            Assert.Contains("No arena within 150 m. Stand where you want its centre, face where the armory should go, and type: arena build",
                TestWorld.Run("arena info"));
            TestWorld.Run("arena build");
            // Standing 20 m south of the centre, at floor height, gives the "20 m from you" in the
            // report.
            Player.m_localPlayer.transform.position = new Vector3(0f, 32f, -20f);
            Assert.Contains("Arena centre 0, 0 (floor 32.0 m), 20 m from you. 58 m across, walls 8 m high, 4 gear stations, 4 spawn pens. " +
                            "437 of its 437 pieces are loaded.", TestWorld.Run("arena info"));
        }

        [Fact]
        public void RebuildReplacesTheArenaInPlaceAtTheCurrentSizesKeepingItsRecords()
        {
            TestWorld.Start();
            TestWorld.Run("arena build");
            GauntletScore.WriteRecords(ArenaBuilder.FindTable(Vector3.zero, out _).GetZDO(),
                new Dictionary<Difficulty, (int, string)> { [Difficulty.Hard] = (7, "Stranger") });
            Player.m_localPlayer.transform.SetPositionAndRotation(new Vector3(12f, 32f, -8f), Quaternion.Euler(0f, 200f, 0f));

            // The outputs of start and rebuild are joined, so the refusal is found whichever part
            // prints it; the run must then be stopped before rebuilding.
            Assert.Contains("A run is on. Type 'arena stop' first.", TestWorld.Run("arena start") + TestWorld.Run("arena rebuild"));
            TestWorld.Run("arena stop");

            // At the defaults the counts fit 8·segments·rows + 44·rows + 57 + 3·stations: 8·8·4 +
            // 44·4 + 57 + 3·4 = 501. The finally restores 6 because the config value is shared,
            // and a failed assert would otherwise leave later facts building 501 pieces.
            GauntletConfig.WallSegments.Value = 8;
            try
            {
                Assert.Contains("Rebuilt the arena in place: removed 437 old pieces, placed 501.", TestWorld.Run("arena rebuild"));
            }
            finally
            {
                GauntletConfig.WallSegments.Value = 6;
            }
            ZDO site = ArenaBuilder.FindTable(Vector3.zero, out int pieces).GetZDO();
            Assert.Equal(501, pieces);
            Assert.Equal(new Vector3(0f, 32f, 0f), site.GetVec3(ArenaPieces.CenterKey, Vector3.one));
            Assert.Equal(0f, site.GetFloat(ArenaPieces.YawKey, 1f));
            Assert.Equal(8, site.GetInt(ArenaPieces.SegmentsKey));
            Assert.Equal((7, "Stranger"), GauntletScore.ReadRecords(site)[Difficulty.Hard]);
        }

        [Fact]
        public void ClearRemovesThePiecesAndLeavesTheGroundLevelledAndPaved()
        {
            TestWorld.Start();
            // A 6 m rise in the ring, which the build levels away.
            Level(new Vector3(10f, 38f, 10f), 5f);
            TestWorld.Run("arena build");

            Assert.Contains("Removed 437 arena pieces. The ground stays levelled and paved.", TestWorld.Run("arena clear"));
            Assert.DoesNotContain(ArenaBuilder.Within(Vector3.zero, 150f), ArenaPieces.IsArena);
            Heightmap ground = Heightmap.FindHeightmap(Vector3.zero);
            Assert.Equal(32f, ground.GetHeight(10f, 10f), 3);
            // GetPaint reports whether the compiler holds paint at that point; the cleared ground
            // keeps the Paved paint.
            Assert.True(ground.GetAndCreateTerrainCompiler().GetPaint(new Vector3(10f, 0f, 10f), out var paint));
            Assert.Equal(TerrainModifier.PaintType.Paved, paint);

            // With the pieces gone, a second clear finds no arena.
            Assert.Contains("No arena within 150 m.", TestWorld.Run("arena clear"));
        }

        [Fact]
        public void PortalPairsWithTheArmorysIsReplacedRemovedAndRefusedAtTheArena()
        {
            TestWorld.Start();
            TestWorld.Run("arena build");
            Player player = Player.m_localPlayer;

            // At the arena the command refuses and places nothing. The armory's own portal is not
            // counted by OuterPortals.
            Assert.Contains("That's at the arena, which has its own portal, in the armory.", TestWorld.Run("arena portal"));
            Assert.Empty(OuterPortals());

            player.transform.position = new Vector3(0f, 32f, -100f);
            Assert.Contains("Put up the gauntlet's portal here. It takes you to the portal in the arena's armory", TestWorld.Run("arena portal"));
            TeleportWorld outer = OuterPortals().Single();
            Assert.Equal(new Vector3(0f, 32f, -96f), outer.transform.position);
            Assert.True(outer.HaveTarget());
            Assert.Equal("Portal to the Valhalla Gauntlet\n<size=14>Walk through it to the arena's armory.</size>", outer.GetHoverText());
            // Capture runs the call and hands back what it printed. Using the portal prints a
            // message instead of renaming it, and its text stays the tag that marks it.
            TestWorld.Capture(() => player.Interact(outer.gameObject, false, false), out string printed);
            Assert.Contains("[message] The gauntlet's portal keeps its name. Walk through it to travel.", printed);
            Assert.Equal(ArenaPieces.PortalTag, outer.GetText());

            // Moving 20 m east and running the command again replaces the portal: exactly one is
            // left, at the new spot.
            player.transform.position = new Vector3(20f, 32f, -100f);
            Assert.Contains("Put up the gauntlet's portal here. The old one is gone.", TestWorld.Run("arena portal"));
            Assert.Equal(new Vector3(20f, 32f, -96f), OuterPortals().Single().transform.position);

            Assert.Contains("Took down the gauntlet's portal. The armory's own stays.", TestWorld.Run("arena portal remove"));
            Assert.Empty(OuterPortals());
            // The upper-case REMOVE still reaches the remove path, and with no outer portal it
            // reports that there is none.
            Assert.Contains("There's no gauntlet portal outside the arena.", TestWorld.Run("arena portal REMOVE"));
        }

        [Fact]
        public void ArenaPiecesTakeNoHarmKeepTheirFiresAndServeAtFullLevel()
        {
            TestWorld.Start();
            TestWorld.Run("arena build");
            EnvMan.instance.SetForceEnvironment("Rain");
            // A plain wall and fire of the same kinds, away from the arena.
            WearNTear plainWall = Spawn("stone_wall_4x2", new Vector3(200f, 1f, 0f)).GetComponent<WearNTear>();
            Fireplace plainFire = Spawn("piece_brazierfloor01", new Vector3(200f, 1f, 10f)).GetComponent<Fireplace>();

            WearNTear wall = Named("stone_wall_4x2").First(ArenaPieces.IsArena).GetComponent<WearNTear>();
            // The arena wall takes 500 blunt damage and a Remove call, and the plain wall takes
            // 30. After 2 s of steps the arena wall is still valid at 100 health, while the plain
            // one is at 70.
            wall.Damage(Hit(500f));
            plainWall.Damage(Hit(30f));
            wall.Remove();
            TestWorld.Step(2f);
            Assert.True(wall.m_nview.IsValid());
            Assert.Equal(100f, wall.GetHealth());
            Assert.False(wall.GetComponent<Piece>().m_canBeRemoved);
            Assert.Equal(70f, plainWall.GetHealth());

            Fireplace fire = Named("piece_brazierfloor01").First().GetComponent<Fireplace>();
            Assert.True(fire.IsBurning());
            Assert.Equal(fire.m_maxFuel, fire.GetFuel());
            Assert.False(plainFire.IsBurning());

            foreach (string name in ArenaLayout.CraftingStations)
            {
                CraftingStation station = Named(name).Single().GetComponent<CraftingStation>();
                Assert.Equal((4, false, false), (station.GetLevel(), station.m_craftRequireRoof, station.m_craftRequireFire));
            }
            Assert.Equal(1, Spawn("forge", new Vector3(200f, 0f, 20f)).GetComponent<CraftingStation>().GetLevel());

            // The arena's wardrobe inventory is 8 by 4.
            Inventory chest = Named("piece_chest_warderobe").Single().GetComponent<Container>().GetInventory();
            Assert.Equal((8, 4), (chest.m_width, chest.m_height));
            // The berry barrel is no loot chest, so it keeps its size.
            Assert.Equal(6, Named("piece_chest_barrel").Single().GetComponent<Container>().GetInventory().m_width);
        }

        [Fact]
        public void TheArmoryShelterAndWarmsAndNoWildSpawnsNearTheArena()
        {
            TestWorld.Start();
            TestWorld.Run("arena build");
            EnvMan.instance.SetForceEnvironment("SnowStorm");
            Player player = Player.m_localPlayer;
            ArenaSite site = ArenaSite.Find(Vector3.zero);

            // ToWorld turns a layout point into a world point using the site's centre and yaw.
            // This puts the player in the armory's entry.
            player.transform.position = site.ToWorld(site.Layout.ArmoryEntry);
            TestWorld.Step(1.5f);
            Assert.True(player.m_underRoof);
            Assert.Equal(1f, player.m_coverPercentage);
            Assert.True(player.m_nearFireTimer < 0.1f);

            player.transform.position = new Vector3(0f, 32f, -10f);
            TestWorld.Step(1.5f);
            Assert.False(player.m_underRoof);
            Assert.True(player.m_nearFireTimer > 1f);

            // Spawn points 15 m past the outer wall are turned down; 40 m past it they are not.
            Vector3 near = new Vector3(0f, 0f, -(site.Layout.Apothem + 15f)), far = new Vector3(0f, 0f, -(site.Layout.Apothem + 40f));
            Assert.False(SpawnSystem.IsSpawnPointGood(ref near));
            Assert.True(SpawnSystem.IsSpawnPointGood(ref far));
        }

        [Fact]
        public void PiecesListsTheMatchingPieceKindsWithTheirColliderBounds()
        {
            TestWorld.Start();

            // The upper-case filter CHEST matches lower-case prefabs. Lines come back sorted by
            // prefab under a header that gives the count and the columns.
            Assert.Equal(new[]
            {
                "3 piece(s): prefab | name | category | material | collider bounds (min..max, relative to the pivot)",
                "piece_chest | Chest | Furniture | Wood | (-0.6,0,-0.4)..(0.6,0.8,0.4) size (1.2,0.8,0.8)",
                "piece_chest_barrel | Barrel | Furniture | Wood | (-0.4,0,-0.4)..(0.4,1.2,0.4) size (0.8,1.2,0.8)",
                "piece_chest_warderobe | Wardrobe | Furniture | Wood | (-1,0,-0.4)..(1,2,0.4) size (2,2,0.8)",
            }, Printed(TestWorld.Run("arena pieces CHEST")));
            // The filter matches the whole line, so a material finds pieces too.
            List<string> marble = Printed(TestWorld.Run("arena pieces marble"));
            // [..10] compares only the count at the start of the header, leaving its column list
            // out of the check.
            Assert.Equal("1 piece(s)", marble[0][..10]);
            Assert.StartsWith("blackmarble_column_3 | Black marble column | BuildingStonecutter | Marble | (-0.5,-4,-0.5)..(0.5,4,0.5)", marble[1]);
        }

        [Fact]
        public void ItemsListsTheMatchingItemsAndNamesTheArmoryItemsTheGameLacks()
        {
            TestWorld.Start();

            List<string> bows = Printed(TestWorld.Run("arena items bow"));
            Assert.Equal("7 item(s): prefab | name | type", bows[0]);
            // The lines after the header must already be in case-insensitive order.
            Assert.Equal(bows.Skip(1).OrderBy(l => l, StringComparer.OrdinalIgnoreCase), bows.Skip(1));
            Assert.Contains("BowHuntsman | Bow Huntsman | Bow", bows);

            // Taking BowHuntsman out of ObjectDB makes it an armory item the game lacks. The full
            // listing then ends with a line naming it, so the header's count is all.Count - 2
            // (header and trailer).
            ObjectDB.instance.m_items.Remove(ObjectDB.instance.GetItemPrefab("BowHuntsman"));
            List<string> all = Printed(TestWorld.Run("arena items"));
            Assert.Equal($"{all.Count - 2} item(s): prefab | name | type", all[0]);
            Assert.Equal("Armory items the game doesn't have: BowHuntsman", all[^1]);
            // With the consumable filter the listing has no missing-items line.
            Assert.DoesNotContain("Armory items", TestWorld.Run("arena items consumable"));
        }

        [Fact]
        public void WithNoWorldTheArenaJobsAskForOne()
        {
            TestWorld.Start();
            // GameWorld.Stop ends the world, so each job must answer without one.
            GameWorld.Stop();
            // The console outlives worlds in the game (it is there in the main menu).
            global::Console console = new GameObject("GUI").AddComponent<global::Console>();
            foreach (string job in new[] { "build", "pieces", "items" })
            {
                // The lambda returns 0 so it can be passed where Capture expects a value-returning
                // call.
                TestWorld.Capture(() => { console.TryRunCommand("arena " + job); return 0; }, out string printed);
                Assert.Contains("Load a world first.", printed);
            }
        }

        [Fact]
        public void TheSiteChecksRefuseWaterSlopesLandmarksNoBuildPlacesAndBuiltPieces()
        {
            // Each refused case restarts the world, shapes it, runs a build, and checks both that
            // no build report was printed and that no table exists at the origin. It returns the
            // output so the reason can be matched.
            string Refused(Action shape)
            {
                TestWorld.Start();
                shape();
                string printed = TestWorld.Run("arena build");
                Assert.DoesNotContain("Built the arena", printed);
                Assert.Null(ArenaBuilder.FindTable(Vector3.zero, out _));
                return printed;
            }

            Assert.Contains("Too much of the area is under water. Move further inland.",
                Refused(() => Level(new Vector3(0f, 22f, 0f), 60f)));
            Assert.Contains("The ground inside the walls would vary by 20 m, and the arena can only even out 16 m.",
                Refused(() => Level(new Vector3(0f, 52f, 30f), 8f)));
            Assert.Contains("There's a landmark in the way (Vegvisir_Eikthyr). Build somewhere else.",
                Refused(() => Spawn("Vegvisir_Eikthyr", new Vector3(-20f, 0f, 20f))));
            Assert.Contains("Too close to a place where building isn't allowed",
                Refused(() => new GameObject("StartTemple").AddComponent<Location>().transform.position = new Vector3(30f, 32f, 0f)));
            // SetCreator(42) gives the wall a creator, which makes it a built piece inside the
            // arena's area.
            Assert.Contains("1 built pieces are inside the arena's",
                Refused(() => Spawn("stone_wall_4x2", new Vector3(0f, 1f, -20f)).GetComponent<Piece>().SetCreator(42L)));

            // Ground within reach of the floor is fine: a 7 m dip is filled in.
            TestWorld.Start();
            // Levelling to y 25 makes a dip 7 m below the 32 m floor, within the 16 m limit, so
            // the default build succeeds.
            Level(new Vector3(-15f, 25f, 0f), 6f);
            Assert.Contains(Built, TestWorld.Run("arena build"));
        }

        [Fact]
        public void TheLayoutRoundsAndBoundsItsSizesAndCountsItsPieces()
        {
            // Odd segment counts round up, rows are at least 3, and stations at most 8: a 6-segment,
            // 3-row arena with 8 stations.
            ArenaLayout layout = new ArenaLayout(5, 2, 9);
            // 5 segments round up to 6, 2 rows rise to 3, and 9 stations fall to 8. The count is
            // 8·6·3 + 44·3 + 57 + 3·8 = 357, and the stand count of 24 is 3 per station.
            Assert.Equal((6, 3, 8), (layout.Segments, layout.Rows, layout.Stations));
            Assert.Equal(357, layout.Pieces.Count);
            Assert.Equal(8, layout.StationFronts.Count);
            Assert.Equal(24, layout.Pieces.Count(p => p.Prefab == ArenaLayout.ItemStand || p.Prefab == ArenaLayout.ArmorStand));
            Assert.Equal(4, layout.SpawnPoints.Count);

            ArenaLayout big = new ArenaLayout(12, 8, 1);
            Assert.Equal(8 * 12 * 8 + 44 * 8 + 57 + 3, big.Pieces.Count);
            // The armory centre is both covered and in the armory, a spawn point is covered but
            // outside it, and a point 3 m past the apothem is not covered.
            Assert.True(big.Covers(big.ArmoryCenter) && big.InArmory(big.ArmoryCenter));
            Assert.True(big.Covers(big.SpawnPoints[0]) && !big.InArmory(big.SpawnPoints[0]));
            Assert.False(big.Covers(new Vector3(0f, 0f, -(big.Apothem + 3f))));
        }

        [Fact]
        public void DescribeBoundsTakesEveryCornerOfARotatedChildAndSkipsTriggers()
        {
            // The bounds are relative to the pivot, so the root's world position and 30° turn do
            // not change them.
            TestWorld.Start();
            GameObject prefab = new GameObject("turned");
            prefab.transform.SetPositionAndRotation(new Vector3(50f, 3f, -7f), Quaternion.Euler(0f, 30f, 0f));
            // A prefab with no collider gives "no colliders".
            Assert.Equal("no colliders", ArenaCommand.DescribeBounds(prefab));

            GameObject box = new GameObject("box");
            box.transform.SetParent(prefab.transform, false);
            box.transform.localRotation = Quaternion.Euler(0f, 45f, 0f);
            box.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
            GameObject mesh = new GameObject("mesh");
            mesh.transform.SetParent(prefab.transform, false);
            mesh.transform.localPosition = new Vector3(0f, 2f, 0f);
            // The mesh bounds span y 0..1 and sit 2 m up, so 2..3. Joined with the box's -1..1
            // this gives y -1..3, size 4.
            mesh.AddComponent<MeshCollider>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one) };
            // This 20 m trigger would swamp the other bounds; the result shows triggers are
            // skipped.
            BoxCollider trigger = prefab.AddComponent<BoxCollider>();
            trigger.size = new Vector3(20f, 20f, 20f);
            trigger.isTrigger = true;

            Assert.Equal("(-1.41,-1,-1.41)..(1.41,3,1.41) size (2.83,4,2.83)", ArenaCommand.DescribeBounds(prefab));
        }

        /// <summary>Levels a circle of ground to the point's height.</summary>
        private static void Level(Vector3 at, float radius)
        {
            // A level operation flattens a circle of the given radius to the point's y.
            var settings = new TerrainOp.Settings { m_level = true, m_levelRadius = radius };
            Heightmap.FindHeightmap(at).GetAndCreateTerrainCompiler().DoOperation(at, Vector3.zero, settings);
        }

        /// <summary>Puts a prefab in the world, at the ground's height plus the point's.</summary>
        private static GameObject Spawn(string prefab, Vector3 at)
        {
            // The y passed in is an offset above the ground, so 0 places the prefab on the ground.
            at.y += ZoneSystem.instance.GetGroundHeight(at);
            return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);
        }

        /// <summary>The live networked objects made from the prefab.</summary>
        private static IEnumerable<ZNetView> Named(string prefab) =>
            ZNetScene.instance.m_instances.Values.Where(v => v && v.IsValid() && Utils.GetPrefabName(v.gameObject) == prefab).ToList();

        /// <summary>
        /// The wooden portals that IsOuterPortal accepts. This leaves out the armory's own portal,
        /// which the test expects to stay.
        /// </summary>
        private static List<TeleportWorld> OuterPortals() =>
            Named("portal_wood").Where(ArenaPieces.IsOuterPortal).Select(v => v.GetComponent<TeleportWorld>()).ToList();

        /// <summary>
        /// A hit with only blunt damage set, enough for the damage checks above.
        /// </summary>
        private static HitData Hit(float blunt)
        {
            HitData hit = new HitData();
            hit.m_damage.m_blunt = blunt;
            return hit;
        }

        /// <summary>The printed lines, without the echo and the log's copies.</summary>
        private static List<string> Printed(string output) =>
            output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0 && !l.StartsWith("> ") && !l.StartsWith("[")).ToList();
    }
}
