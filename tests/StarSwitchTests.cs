using System.Linq;
using Kopernicus.Components;
using KSP;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StarSwitchTests
    {
        // A at the origin, B 1e12 m along x; the vessel sits on A's line to B.
        private const string Stars = HostTests.TwoStars + @"
VESSEL { name = Ship
  body = A
  position = 4e11, 0, 0 }
SPACECENTER { body = A
  position = 0, 0, 0 }
";

        [Fact]
        public void ActiveStarHoldsWithinFivePercent()
        {
            string log = Child.Run(typeof(StarSwitchTests), nameof(ActiveStarHoldsWithinFivePercentChild), Install.Make(Stars, "SDF", "Kopernicus"));
            Assert.Contains("[Kopernicus] active star is now B", log);
            Assert.Contains("[SDF] Scatterer not installed, Scatterer fixes not applied", log);
        }

        public static void ActiveStarHoldsWithinFivePercentChild(Game game)
        {
            game.RunScene(GameScenes.LOADING, 1);
            StarLightSwitcher switcher = Object.FindObjectsOfType<StarLightSwitcher>().Single();
            KopernicusStar a = switcher.stars[0], b = switcher.stars[1];
            // An entry without a body is passed over.
            switcher.stars.Add(new GameObject("no body").AddComponent<KopernicusStar>());

            // Each observer is put where A is 2% farther than B, then 10%.
            void Check(GameScenes scene, System.Action<Vector3d> place)
            {
                game.EnterScene(scene);
                KopernicusStar.Current = a;
                place(At(1.02));
                for (int i = 0; i < 30; i++) game.Frame();
                Assert.True(a.IsActiveStar(), scene + ": A gave way within the margin");
                place(At(1.10));
                game.Frame();
                Assert.True(b.IsActiveStar(), scene + ": B did not take over past the margin");
                Assert.Equal(b.CelestialBody, Sun.Instance.sun);
            }
            Check(GameScenes.FLIGHT, p => FlightGlobals.ActiveVessel.transform.position = p);
            Check(GameScenes.TRACKSTATION, p => ScaledCamera.Instance.cam.transform.position = ScaledSpace.LocalToScaledSpace(p));
            Check(GameScenes.SPACECENTER, p => SpaceCenter.Instance.SpaceCenterTransform.position = p);

            // The main menu has no observer: the stock switch runs, with no margin.
            game.EnterScene(GameScenes.MAINMENU);
            KopernicusStar.Current = a;
            ScaledCamera.Instance.cam.transform.position = ScaledSpace.LocalToScaledSpace(At(1.02));
            game.Frame();
            Assert.True(b.IsActiveStar());

            // With multi-star logic off, the stock switch runs everywhere.
            KopernicusStar.UseMultiStarLogic = false;
            game.EnterScene(GameScenes.FLIGHT);
            KopernicusStar.Current = a;
            FlightGlobals.ActiveVessel.transform.position = At(1.02);
            game.Frame();
            Assert.True(b.IsActiveStar());
        }

        /// <summary>The point between A and B where the distance to A is ratio times the distance to B.</summary>
        private static Vector3d At(double ratio) { return new Vector3d(1e12 * ratio / (1 + ratio), 0, 0); }
    }
}
