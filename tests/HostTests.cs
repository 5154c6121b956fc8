/*
 * Loads two stars and a planet with SDF and the mods it targets, then asks Harmony which methods
 * carry patches owned by "SDF". The test reads the log for the applied message and for any "not
 * found" report. The child checks a fixed list of Type.Method names against the patched methods.
 */
using System.Linq;
using HarmonyLib;
using KSP;
using Xunit;

namespace Tests
{
    public class HostTests
    {
        /// <summary>
        /// This is public so NebulaTests can build its configs on these bodies: B sits 1e12 m from
        /// A, and Planet orbits A.
        /// </summary>
        public const string TwoStars = @"
BODY { name = A
  star = true
  position = 0, 0, 0 }
BODY { name = B
  star = true
  position = 1e12, 0, 0 }
BODY { name = Planet
  referenceBody = A
  ORBIT { semiMajorAxis = 1e10 } }
";

        [Fact]
        public void SdfPatchesEveryTargetWhileLoading()
        {
            string log = Child.Run(typeof(HostTests), nameof(SdfPatchesEveryTargetWhileLoadingChild),
                Install.Make(TwoStars, "SDF", "Kopernicus", "Scatterer", "Singularity"));
            Assert.Contains("[SDF] Star switch hysteresis patch applied to Kopernicus StarLightSwitcher.Update", log);
            Assert.DoesNotContain("not found", log);
        }

        public static void SdfPatchesEveryTargetWhileLoadingChild(Game game)
        {
            game.RunScene(GameScenes.LOADING, 1);
            string[] expected =
            {
                "StarLightSwitcher.Update", "ScaledMovement.OnLateUpdate", "OrbitRendererBase.UpdateSpline",
                "OrbitRendererBase.DrawSpline", "RuntimeUtility.ApplyOrbitIconCustomization",
                "ProlandManager.getDirectionToMainSun", "ProlandManager.getDirectionToCelestialBody",
                "ProlandManager.UpdateSecondarySuns", "SkyNode.UpdateLightExtinctions", "SkyNode.UpdateEclipseCasters",
                "ScattererCelestialBodiesManager.UpdateProlandManagers", "OceanCameraUpdateHook.updateCameraSpecificUniforms",
                "PlanetShineLight.updateLight", "StackedLensingRenderer.RenderForThisFrame",
            };
            var patched = Harmony.GetAllPatchedMethods()
                .Where(m => Harmony.GetPatchInfo(m).Owners.Contains("SDF"))
                .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
            // Every expected name must be present, while extra SDF patches do not fail the test.
            foreach (string name in expected) Assert.Contains(name, patched);
        }
    }
}
