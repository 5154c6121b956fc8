/*
 * Runs a flight under HeatFix in which one part's temperature is NaN, then reads the child's log
 * back line by line. The child runs five flight frames, destroys the vessel and runs three more
 * frames, printing "vessel gone" in between. The test can then count the warnings and check that
 * none of them comes after the vessel is gone.
 */
using System;
using System.Globalization;
using System.Linq;
using KSP;
using Xunit;

namespace Tests
{
    public class HeatFixTests
    {
        private const string Ship = @"
BODY { name = Home
  position = 0, 0, 0 }
VESSEL { name = Ship
  body = Home
  position = 0, 700000, 0
  PART { title = Tank
    temperature = 300 }
  PART { title = Engine
    temperature = NaN }
  PART { title = Probe
    temperature = 290 } }
CAMERA { scene = FLIGHT
  offset = 300, 0, -400 }
";

        [Fact]
        public void BrokenPartLoggedEachPhysicsFrame()
        {
            string[] log = Child.Run(typeof(HeatFixTests), nameof(FlightChild), Install.Make(Ship, "HeatFix")).Split('\n');
            int gone = Array.FindIndex(log, l => l.StartsWith("vessel gone"));
            string[] lines = log.Where(l => l.StartsWith("[HeatFix]")).ToArray();
            // There is one line per flight frame, so five frames give five lines; Tank and Probe
            // have finite temperatures and add none.
            Assert.Equal(5, lines.Length);
            Assert.All(lines, l => Assert.StartsWith("[HeatFix] Engine broken at camera distance ", l));
            // The camera is offset (300, 0, -400) m from the vessel.
            Assert.All(lines, l => Assert.Equal(Math.Sqrt(300 * 300 + 400 * 400), double.Parse(l.Split(' ').Last(), CultureInfo.InvariantCulture), 0.1));
            Assert.True(Array.FindLastIndex(log, l => l.StartsWith("[HeatFix]")) < gone);
        }

        public static void FlightChild(Game game)
        {
            game.RunScene(GameScenes.LOADING, 1);
            game.RunScene(GameScenes.FLIGHT, 5);
            UnityEngine.Object.Destroy(FlightGlobals.ActiveVessel.gameObject);
            Console.WriteLine("vessel gone");
            for (int i = 0; i < 3; i++) game.Frame();
        }
    }
}
