using System;
using System.Linq;
using HarmonyLib;
using KSP;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class MapTests
    {
        // Star S far from the origin, planet P, its moon Moon (periapsis turned 90°), H on an open orbit
        // around S; F is a star of its own, with the vessel. Every body is at periapsis at the epoch.
        private const double Sx = 1e12, Pa = 2e10, Pe = 0.25, Ma = 4e7, Me = 0.5, Ha = 3e10, He = 2, Fx = -1e12;
        private const string Bodies = @"
BODY { name = S
  star = true
  position = 1e12, 0, 0 }
BODY { name = P
  referenceBody = S
  ORBIT { semiMajorAxis = 2e10
    eccentricity = 0.25 } }
BODY { name = Moon
  referenceBody = P
  ORBIT { semiMajorAxis = 4e7
    eccentricity = 0.5
    argumentOfPeriapsis = 90 } }
BODY { name = H
  referenceBody = S
  ORBIT { semiMajorAxis = 3e10
    eccentricity = 2 } }
BODY { name = F
  star = true
  position = -1e12, 0, 0 }
VESSEL { name = Ship
  body = F
  position = 1e9, 0, 0 }
CAMERA { scene = TRACKSTATION
  target = Moon }
CAMERA { scene = FLIGHT }
";

        [Fact]
        public void MarkersAndOrbitLinesArePlacedFromTheAnchor()
        {
            Child.Run(typeof(MapTests), nameof(MarkersAndOrbitLinesArePlacedFromTheAnchorChild), Install.Make(Bodies, "SDF", "Kopernicus"));
        }

        public static void MarkersAndOrbitLinesArePlacedFromTheAnchorChild(Game game)
        {
            game.RunScene(GameScenes.LOADING, 1);
            // Positions in double, from the elements: each body's parent plus its periapsis offset.
            var s = new Vector3d(Sx, 0, 0);
            var p = s + new Vector3d(Pa * (1 - Pe), 0, 0);
            var moon = p + new Vector3d(0, 0, Ma * (1 - Me));
            var h = s + new Vector3d(Ha * (He - 1), 0, 0);
            var f = new Vector3d(Fx, 0, 0);
            double k = ScaledSpace.InverseScaleFactor;

            game.RunScene(GameScenes.TRACKSTATION, 2);
            // Markers: the anchor's drawn spot plus the offset along the chain; F is unrelated.
            Vector3d spot = ScaledSpace.LocalToScaledSpace(moon);
            foreach (var (name, at) in new[] { ("S", s), ("P", p), ("Moon", moon), ("H", h) })
                Marker(name, true, spot + (at - moon) * k);
            Marker("F", false, f * k);

            // The moon's line: offsets from P, closed, under P's holder at P's drawn spot.
            var line = Line("Moon");
            Assert.Equal("SDF orbit holder P", line.drawTransform.name);
            Near(line.drawTransform.position, spot + (p - moon) * k, 1e-6);
            double b = Ma * Math.Sqrt(1 - Me * Me);
            for (int i = 0; i < line.points3.Count - 1; i++)
            {
                double e = i * 2 * Math.PI / 180;
                Near(line.points3[i], new Vector3d(-b * Math.Sin(e), 0, Ma * (Math.Cos(e) - Me)) * k, 1e-6);
            }
            Assert.Equal(line.points3[0], line.points3[^1]);

            // The open orbit runs from st in steps of itv: its middle point is the periapsis, its ends
            // ten times as far (where the stock line stops).
            var open = Line("H").points3;
            double q = Ha * (He - 1) * k;
            Near(open[open.Count / 2], new Vector3d(q, 0, 0), 1e-6);
            Assert.Equal(10 * q, open[0].magnitude, 10 * q * 1e-6);
            Assert.Equal(10 * q, open[^1].magnitude, 10 * q * 1e-6);

            // FLIGHT with the map off: stock placement, and the line has no draw transform.
            game.RunScene(GameScenes.FLIGHT, 2);
            Marker("Moon", false, moon * k);
            Assert.Null(Line("Moon").drawTransform);

            // Tracking station on the vessel: its body F is the anchor, and S's bodies become unrelated.
            game.EnterScene(GameScenes.TRACKSTATION);
            PlanetariumCamera.fetch.target = UnityEngine.Object.FindObjectsOfType<Vessel>().Single().mapObject;
            game.Frame();
            Marker("F", true, f * k);
            Marker("Moon", false, moon * k);
            Assert.Null(Line("Moon").drawTransform);
        }

        private static void Marker(string body, bool patched, Vector3d want)
        {
            var m = FlightGlobals.GetBodyByName(body).scaledBody.GetComponent<ScaledMovement>();
            Assert.True(m.firstUpdate == patched, body + (patched ? " kept stock placement" : " was moved"));
            Near(m.transform.position, want, 2e-7);
        }

        private static Vectrosity.VectorLine Line(string body)
        {
            var r = UnityEngine.Object.FindObjectsOfType<OrbitRendererBase>().Single(o => o.name == body + " orbit");
            return Traverse.Create(r).Field("orbitLine").GetValue<Vectrosity.VectorLine>();
        }

        /// <summary>Within a relative tolerance of the wanted point (at least one float step of it).</summary>
        private static void Near(Vector3 got, Vector3d want, double rel)
        {
            double err = ((Vector3d)got - want).magnitude;
            Assert.True(err <= rel * Math.Max(want.magnitude, 1), "got " + got + ", want " + want + " (off by " + err + ")");
        }
    }
}
