/*
 * Checks how the Singularity fix keys lensing renderers by distance in the main menu. Renderers
 * are added for East, West, Lost and Far: East and West tie, and Lost and Far have no finite
 * distance. Each tie must therefore get a distinct key one float step above the key before it.
 * Other cases check that the stock method still runs when the renderer or camera is missing, that
 * stock alone throws on the duplicate key, and that SDF alone logs that there is nothing to fix.
 */
using System;
using System.Linq;
using KSP;
using Singularity;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SingularityTests
    {
        // The main menu's scaled camera sits at the origin: East and West are at one distance from it,
        // Lost (NaN) and Far (infinite in float) at none.
        private const string Holes = @"
BODY { name = East
  position = 1e9, 0, 0 }
BODY { name = West
  position = -1e9, 0, 0 }
BODY { name = Lost
  position = NaN, 0, 0 }
BODY { name = Far
  position = 1e300, 0, 0 }
Singularity { Singularity_object { name = East } }
Singularity { Singularity_object { name = West } }
Singularity { Singularity_object { name = Lost } }
Singularity { Singularity_object { name = Far } }
";

        [Fact]
        public void PatchedKeepsEqualDistancesUnderDistinctKeys()
        {
            Child.Run(typeof(SingularityTests), nameof(PatchedChild), Install.Make(Holes, "SDF", "Singularity"));
        }

        public static void PatchedChild(Game game)
        {
            game.RunScene(GameScenes.LOADING, 1);
            game.RunScene(GameScenes.MAINMENU, 2);
            StackedLensingRenderer r = StackedLensingRenderer.lensingRenderer;
            Assert.True(r.renderingEnabled);
            // Each renderer object's name starts with its body's name, so the first
            // space-separated word identifies the body.
            Assert.Equal(new[] { "East", "West", "Lost", "Far" }, r.renderersAdded.Values.Select(v => v.Item1.name.Split(' ')[0]));
            float[] k = r.renderersAdded.Keys.ToArray();
            // East is 1e9 m from the camera, and dividing by ScaledSpace.ScaleFactor gives its
            // scaled distance, checked to a relative tolerance of 1e-6.
            Assert.Equal(1e9 / ScaledSpace.ScaleFactor, k[0], 1e-6 * k[0]);
            Assert.Equal(NextUp(k[0]), k[1]);
            Assert.Equal(1.7014117e+38f, k[2]);
            Assert.Equal(NextUp(k[2]), k[3]);

            // Without the renderer or the scaled camera, the stock method runs.
            var (mr, mat) = r.renderersAdded.Values[0];
            // With the camera gone, the call reaches the stock method, which throws on the null
            // instead of the patch handling it.
            ScaledCamera.Instance.cam = null;
            Assert.Throws<NullReferenceException>(() => StackedLensingRenderer.RenderForThisFrame((MeshRenderer)mr, mat));
            StackedLensingRenderer.lensingRenderer = null;
            Assert.Throws<NullReferenceException>(() => StackedLensingRenderer.RenderForThisFrame((MeshRenderer)mr, mat));
        }

        /// <summary>
        /// For a positive finite float, adding one to its bit pattern gives the next float above
        /// it, which is how a tied key is expected to be bumped.
        /// </summary>
        private static float NextUp(float f) { return BitConverter.Int32BitsToSingle(BitConverter.SingleToInt32Bits(f) + 1); }

        [Theory]
        [InlineData("Singularity", "[ERR] ArgumentException: An item with the same key has already been added")]
        [InlineData("SDF", "[SDF] Singularity not installed, Singularity fix not applied")]
        public void StockThrowsAndAbsentIsLogged(string mod, string line)
        {
            // With only Singularity installed the stock code throws on the tied key, and with only
            // SDF installed the fix reports that it has nothing to patch.
            Assert.Contains(line, Child.Run(typeof(SingularityTests), nameof(MenuChild), Install.Make(Holes, mod)));
        }

        public static void MenuChild(Game game)
        {
            game.RunScene(GameScenes.LOADING, 1);
            game.RunScene(GameScenes.MAINMENU, 1);
        }
    }
}
