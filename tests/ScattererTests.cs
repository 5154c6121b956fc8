/*
 * Read drives each child: it runs the loading scene, the main menu and flight, then strips every
 * patch owned by "SDF" and runs one more frame. It returns Home's values in that order. Each test
 * compares the patched flight value with one worked out in double from FlightGlobals positions and
 * checks that the stock value differs. The log checks count the patch sites SDF reports.
 */
using System;
using HarmonyLib;
using KSP;
using Scatterer;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SDF's Scatterer fixes, with bodies about 1e12 m from the origin, where a float position steps by
    /// 65536 m. Each value is read in flight with SDF's patches, then again with them taken off: the stock one.
    /// </summary>
    public class ScattererTests
    {
        // Home is 150 m from Sun, 90 m of it along x; Dust's NaN radius gives it a NaN altitude.
        private const string Bodies = @"
BODY { name = Sun
  star = true
  position = 1e12, 0, 0 }
BODY { name = Home
  position = 1000000000090, 0, 120 }
BODY { name = Sun2
  star = true
  position = 1e12, 150, 0 }
BODY { name = Dust
  radius = NaN
  position = 1e12, 0, 150 }
VESSEL { name = Ship
  body = Home
  position = 0, 700000, 3004 }
";

        private static string Run(string child)
        {
            return Child.Run(typeof(ScattererTests), child, Install.Make(Bodies, "SDF", "Scatterer"));
        }

        /// <summary>Home's value in the main menu, then in flight patched, then in flight stock.</summary>
        private static T[] Read<T>(Game game, Func<ProlandManager, T> read)
        {
            // This is a local function, so the manager is fetched again at each read rather than
            // held over from an earlier scene.
            ProlandManager Home() => Core.Instance.scattererCelestialBodiesManager.prolandManagers[0];
            game.RunScene(GameScenes.LOADING, 1);
            game.RunScene(GameScenes.MAINMENU, 1);
            T menu = read(Home());
            game.RunScene(GameScenes.FLIGHT, 1);
            T patched = read(Home());
            // UnpatchAll with an id removes only the patches owned by that id, so other mods'
            // patches stay; the frame after it lets the stock code write the values again.
            new Harmony("stock").UnpatchAll("SDF");
            game.Frame();
            return new[] { menu, patched, read(Home()) };
        }

        private static Vector3d Delta(string to, string from)
        {
            // The subtraction is done on double Vector3d values, so small offsets survive; the
            // tests cast only the result to float.
            return FlightGlobals.GetBodyByName(to).position - FlightGlobals.GetBodyByName(from).position;
        }

        [Fact]
        public void DirectionsFromDoublePositions()
        {
            Assert.Contains("[SDF] Scatterer fixes: 8 applied, 0 skipped", Run(nameof(DirectionsChild)));
        }

        public static void DirectionsChild(Game game)
        {
            var v = Read(game, m => (m.sunDirection, m.sunOffset));
            Assert.Equal((Vector3)Delta("Sun", "Home").normalized, v[1].sunDirection);
            Assert.Equal((Vector3)Delta("Sun", "Home"), v[1].sunOffset);
            // The stock output differs: its x offset is a whole multiple of the float step at
            // 1e12, so the 90 m part is lost.
            Assert.NotEqual(v[1], v[2]);
            Assert.Equal(0f, v[2].sunOffset.x % (MathF.BitIncrement(1e12f) - 1e12f));
            // The main menu keeps Scatterer's own direction.
            Assert.Equal(v[2].sunDirection, v[0].sunDirection);
        }

        [Fact]
        public void BodySubtractionsAndConversionsInDouble()
        {
            string log = Run(nameof(BodySubtractionsAndConversionsChild));
            Assert.Contains("[SDF] patched ProlandManager.UpdateSecondarySuns (1 sites)", log);
            Assert.Contains("[SDF] patched SkyNode.UpdateLightExtinctions (1 sites)", log);
            Assert.Contains("[SDF] patched SkyNode.UpdateEclipseCasters (2 sites)", log);
        }

        public static void BodySubtractionsAndConversionsChild(Game game)
        {
            var v = Read(game, m => (m.secondarySunDirections[0], m.m_skyNode.cameraOffset, m.m_skyNode.casterPositions[0]));
            Assert.Equal(((Vector3)Delta("Sun2", "Home")).normalized, v[1].Item1);
            // The sky node's camera offset must match the vessel's double position to within 1e-3
            // m, while the stock one is off by more than 1000 m.
            Assert.True((v[1].Item2 - FlightGlobals.ActiveVessel.orbitDriver.pos).magnitude < 1e-3);
            // Dust's caster position is its double offset from Home, taken into scaled space
            // before the cast to float.
            Assert.Equal((Vector3)ScaledSpace.LocalToScaledSpace(Delta("Dust", "Home")), v[1].Item3);
            Assert.NotEqual(v[1].Item1, v[2].Item1);
            Assert.True((v[2].Item2 - v[1].Item2).magnitude > 1000);
            Assert.NotEqual(v[1].Item3, v[2].Item3);
        }

        [Fact]
        public void SafeMinPassesOverNaN() { Run(nameof(SafeMinChild)); }

        public static void SafeMinChild(Game game)
        {
            var v = Read(game, m => (m.cameraAltitude, Core.Instance.scattererCelestialBodiesManager.nearestAltitude));
            // Dust's NaN radius gives it a NaN altitude. With the patch, the nearest altitude
            // passes over it and equals Home's camera altitude; the stock result ends as NaN.
            Assert.Equal(v[1].cameraAltitude, v[1].nearestAltitude);
            Assert.True(float.IsNaN(v[2].nearestAltitude));
        }

        [Fact]
        public void SqrMagnitudeSummedInDouble() { Run(nameof(SqrMagnitudeChild)); }

        public static void SqrMagnitudeChild(Game game)
        {
            var v = Read(game, m => (m.oceanHook.cameraOffset, m.oceanHook.cameraDistanceSquared));
            Vector3 o = v[1].cameraOffset;
            // With the patch, each component is squared and summed in double, then cast to float
            // once; stock sums in float, and for this offset the two results differ.
            Assert.Equal((float)((double)o.x * o.x + (double)o.y * o.y + (double)o.z * o.z), v[1].cameraDistanceSquared);
            Assert.Equal(o.x * o.x + o.y * o.y + o.z * o.z, v[2].cameraDistanceSquared);
            Assert.NotEqual(v[1].cameraDistanceSquared, v[2].cameraDistanceSquared);
        }

        [Fact]
        public void PlanetShineAimedFromDoublePositions() { Run(nameof(PlanetShineChild)); }

        public static void PlanetShineChild(Game game)
        {
            GameObject Light(string body, bool scaled)
            {
                PlanetShineLight l = Core.Instance.planetShineLights.Find(x => x.source.bodyName == body);
                return scaled ? l.scaledLight : l.localLight;
            }
            var v = Read(game, m => (Light("Home", false).transform.rotation, Light("Home", true).transform.rotation,
                Light("Sun2", false).transform.rotation));
            Quaternion toSun = Quaternion.LookRotation((Vector3)Delta("Sun", "Home").normalized);
            // Home's local and scaled lights must both look along the double direction to Sun,
            // while the stock local light does not.
            Assert.Equal((toSun, toSun), (v[1].Item1, v[1].Item2));
            Assert.False(v[2].Item1 == toSun);
            // A star's own light is left as Scatterer leaves it.
            Assert.Equal(Quaternion.identity, v[1].Item3);
        }
    }
}
