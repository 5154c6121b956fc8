/*
 * Checks how map icons set in body configs are built and cached. The test writes a real PNG for
 * Star only, leaves Lost's file missing and gives Plain no icon, then expects exactly one skip
 * line for Lost over the whole run. Through Traverse, the child reaches the private _spriteCache
 * and _orbitIconsReady fields of the single RuntimeUtility. It checks them first in a scene with
 * no map, then across three map scenes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using KSP;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class IconTests
    {
        private const string Bodies = @"
BODY { name = Star
  star = true
  iconTexture = Icons/star.png
  position = 0, 0, 0 }
BODY { name = Lost
  iconTexture = Icons/none.png
  position = 1e9, 0, 0 }
BODY { name = Plain
  position = 2e9, 0, 0 }
CAMERA { scene = TRACKSTATION
  target = Star }
CAMERA { scene = FLIGHT
  mapView = true }
";

        [Fact]
        public void IconShownOnceMadeMissingFileReportedOnce()
        {
            string gameData = Install.Make(Bodies, "SDF", "Kopernicus");
            Directory.CreateDirectory(Path.Combine(gameData, "Icons"));
            // A blank 6 x 4 PNG.
            File.WriteAllBytes(Path.Combine(gameData, "Icons", "star.png"), Convert.FromHexString(
                "89504E470D0A1A0A0000000D4948445200000006000000040806000000AD044E430000000C4944415478DA6360A03D000000640001B899EF990000000049454E44AE426082"));
            string log = Child.Run(typeof(IconTests), nameof(TrackStationChild), gameData);
            // Assert.Single with a predicate means that, over all three map scenes, the missing
            // file is reported on exactly one line.
            Assert.Single(log.Split('\n'), l => l.Contains("[SDF] map icon skipped for Lost: texture did not load (missing file?)"));
            Assert.DoesNotContain("skipped for Star", log);
            Assert.DoesNotContain("skipped for Plain", log);
        }

        public static void TrackStationChild(Game game)
        {
            game.RunScene(GameScenes.LOADING, 1);
            var utility = Traverse.Create(UnityEngine.Object.FindObjectsOfType<Kopernicus.RuntimeUtility.RuntimeUtility>().Single());
            var cache = utility.Field("_spriteCache").GetValue<Dictionary<CelestialBody, Sprite>>();
            CelestialBody star = FlightGlobals.GetBodyByName("Star");

            // Flagged ready before any map node exists: nothing is applied and the flag stays.
            game.EnterScene(GameScenes.SPACECENTER);
            utility.Field("_orbitIconsReady").SetValue(true);
            for (int i = 0; i < 3; i++) game.Frame();
            Assert.True(utility.Field("_orbitIconsReady").GetValue<bool>());
            Assert.Empty(cache);

            Sprite first = null;
            // Each scene's map has new nodes, also after a scene whose map had some.
            foreach (GameScenes scene in new[] { GameScenes.TRACKSTATION, GameScenes.FLIGHT, GameScenes.TRACKSTATION })
            {
                game.RunScene(scene, 30);
                Sprite icon = star.MapObject.uiNode.Icon;
                // The sprite covers the whole 6 x 4 texture, and its pivot is at the centre, (3,
                // 2) in pixels.
                Assert.Equal(new Rect(0, 0, 6, 4), icon.rect);
                Assert.Equal(new Vector2(3, 2), icon.pivot);
                Assert.Same(cache[star], icon);
                // On the first pass first is null, so the icon is compared with itself; later
                // passes require the very sprite made in the first scene.
                Assert.Same(first ?? icon, icon);
                first = icon;
                Assert.Same(World.DefaultIcon, FlightGlobals.GetBodyByName("Lost").MapObject.uiNode.Icon);
                Assert.Same(World.DefaultIcon, FlightGlobals.GetBodyByName("Plain").MapObject.uiNode.Icon);
                // Only Star is cached: neither the failed load nor the body without an icon adds
                // an entry.
                Assert.Single(cache);
            }
        }
    }
}
