/*
 * Checks how nebula configs reach NiftyNebulae when OBSANIX runs alongside it. The config adds
 * three nebulae to the two-star bodies: one whose parent does not exist, one with a valid shape
 * and one with a zero axis, plus a sky colour. The first child checks which nebulae survive, that
 * the sky colour is forced in each scene, and how the shape scales each nebula's _DomainScale. The
 * theory covers the sky with no skybox node and with an empty one.
 */
using System.Linq;
using KSP;
using NiftyNebulae;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class NebulaTests
    {
        private const string Nebulae = HostTests.TwoStars + @"
NiftyNebula { name = Wide
  parentName = A
  scale = 2, 2, 2 }
NiftyNebula { name = Flat
  parentName = Planet
  scale = 3, 3, 3 }
NiftyNebula { name = Lost
  parentName = Nowhere }
OBSANIX_NEBULA_SHAPE { name = Wide
  shapeScale = 1, 0.5, 1 }
OBSANIX_NEBULA_SHAPE { name = Flat
  shapeScale = 1, 0, 1 }
OBSANIX_SKYBOX { color = 0.1, 0.2, 0.3, 1 }
";

        [Fact]
        public void NebulaeSyncedSkyForcedDomainReshaped()
        {
            string log = Child.Run(typeof(NebulaTests), nameof(NebulaeSyncedSkyForcedDomainReshapedChild), Install.Make(Nebulae, "OBSANIX", "NiftyNebulae"));
            Assert.Contains("nebula sync: Lost left out -- no body called 'Nowhere'", log);
            Assert.Contains("NiftyNebulae had 3 nebulae from the unpatched configs, now 2 from the patched ones", log);
            Assert.Contains("[WRN] [NSAFK] Flat: shapeScale must be above 0 on every axis, got 1, 0, 1", log);
        }

        public static void NebulaeSyncedSkyForcedDomainReshapedChild(Game game)
        {
            game.RunScene(GameScenes.LOADING, 1);
            game.RunScene(GameScenes.MAINMENU, 1);
            // Config order is kept, and Lost, whose parent is missing, is dropped before
            // NiftyNebulae loads.
            Assert.Equal(new[] { "Wide", "Flat" }, ConfigLoader.nebulae.Select(n => n.name));

            var sky = new Color(0.1f, 0.2f, 0.3f, 1f);
            foreach (GameScenes scene in new[] { GameScenes.SPACECENTER, GameScenes.FLIGHT })
            {
                game.RunScene(scene, 2);
                Assert.Equal(sky, GalaxyCubeControl.Instance.minGalaxyColor);
                Assert.Equal(sky, GalaxyCubeControl.Instance.maxGalaxyColor);
                // The names are sorted so the check does not depend on the order in which
                // FindObjectsOfType returns objects.
                Assert.Equal(new[] { "Flat", "Wide" }, Object.FindObjectsOfType<Nebula>().Select(n => n.settings.name).OrderBy(n => n));
            }

            Nebula wide = Object.FindObjectsOfType<Nebula>().Single(n => n.settings.name == "Wide");
            Nebula flat = Object.FindObjectsOfType<Nebula>().Single(n => n.settings.name == "Flat");
            // Wide's scale (2, 2, 2) times its shapeScale (1, 0.5, 1) gives (2, 1, 2); Flat's
            // zero-axis shape is rejected, so its scale (3, 3, 3) passes through unchanged.
            Assert.Equal("(2.00, 1.00, 2.00, 0.00)", wide.material.GetVector("_DomainScale").ToString());
            Assert.Equal("(3.00, 3.00, 3.00, 0.00)", flat.material.GetVector("_DomainScale").ToString());
            wide.transform.localScale = new Vector3(4, 4, 4);
            game.Frame();
            // After one frame the new scale (4, 4, 4) times (1, 0.5, 1) gives (4, 2, 4), so the
            // domain follows the transform from frame to frame.
            Assert.Equal("(4.00, 2.00, 4.00, 0.00)", wide.material.GetVector("_DomainScale").ToString());

            // A scene that starts with no nebula rescans each second and finds one made later.
            game.EnterScene(GameScenes.TRACKSTATION);
            foreach (Nebula n in Object.FindObjectsOfType<Nebula>()) Object.Destroy(n.gameObject);
            game.Frame();
            var late = new GameObject("late").AddComponent<Nebula>();
            late.settings = wide.settings;
            late.parentBody = FlightGlobals.Bodies[0];
            late.transform.localScale = new Vector3(2, 2, 2);
            // These frames give the once-a-second rescan time to find the late nebula, which takes
            // Wide's shape, so (2, 2, 2) becomes (2, 1, 2).
            for (int i = 0; i < 61; i++) game.Frame();
            Assert.Equal("(2.00, 1.00, 2.00, 0.00)", late.material.GetVector("_DomainScale").ToString());
        }

        [Theory]
        [InlineData("", nameof(GameColourChild))]
        [InlineData("OBSANIX_SKYBOX { }", nameof(BlackChild))]
        public void SkyboxKeepsTheGamesColourOrTurnsBlack(string node, string child)
        {
            Child.Run(typeof(NebulaTests), child, Install.Make(HostTests.TwoStars + node, "OBSANIX", "NiftyNebulae"));
        }

        public static void GameColourChild(Game game) { Sky(game, new Color(0.1f, 0.1f, 0.1f, 1f)); }
        public static void BlackChild(Game game) { Sky(game, Color.black); }

        private static void Sky(Game game, Color expected)
        {
            game.RunScene(GameScenes.LOADING, 1);
            game.RunScene(GameScenes.SPACECENTER, 2);
            Assert.Equal(expected, GalaxyCubeControl.Instance.minGalaxyColor);
        }
    }
}
