using System;
using HarmonyLib;
using Kopernicus.Components;
using Kopernicus.RuntimeUtility;
using UnityEngine;

namespace SDF
{
    /// <summary>
    /// Runs once when the game starts, so the patches are applied a single time.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class SDFCore : MonoBehaviour
    {
        void Awake()
        {
            Harmony harmony = new Harmony("SDF");

            // Wrapped so a failed attribute patch still lets the remaining fixes below be applied.
            try
            {
                harmony.CreateClassProcessor(typeof(StarSwitchHysteresis)).Patch();
                Debug.Log("[SDF] Star switch hysteresis patch applied to Kopernicus StarLightSwitcher.Update");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SDF] skipped star switch hysteresis: " + e.Message);
            }

            ScattererPrecision.Apply(harmony);
            SingularityPrecision.Apply(harmony);
            MapPrecision.Apply(harmony);
            IconCustomization.Apply(harmony);
        }
    }

    // Stability in multi-star setups: Kopernicus's StarLightSwitcher.Update swaps the sunlight to the
    // nearest star with no tolerance, so when the observer is roughly equidistant from two stars the
    // winner flips frame to frame and two star shadows visibly flicker. This widens the active star's
    // advantage: a switch only happens when another star is more than 5% closer than the current one.
    //
    // Kopernicus's own multi-star opt-out is honoured, two or more stars must be configured, and if the
    // active star is not among them the original method runs unchanged.
    [HarmonyPatch(typeof(StarLightSwitcher), "Update")]
    public static class StarSwitchHysteresis
    {
        /// <summary>
        /// A ratio, not an offset: with the nearest star at 100 units, the active star keeps the
        /// light until it is farther than 105.
        /// </summary>
        private const double SwitchMargin = 1.05;

        public static bool Prefix(StarLightSwitcher __instance)
        {
            if (!KopernicusStar.UseMultiStarLogic)
                return true;

            var stars = __instance.stars;
            if (stars == null || stars.Count < 2)
                return true;

            Vector3d pos;
            if (!TryGetObserver(out pos))
                return true;

            double min = double.MaxValue;
            // Distances are never negative, so -1 marks that no active star was found in the list.
            double active = -1;
            for (int i = 0; i < stars.Count; i++)
            {
                var star = stars[i];
                if (star == null || star.CelestialBody == null)
                    continue;
                double d = (pos - star.CelestialBody.position).magnitude;
                // min includes the active star, so when it is itself nearest the original is
                // skipped and nothing changes.
                if (d < min)
                    min = d;
                if (star.IsActiveStar())
                    active = d;
            }

            // Null stars or bodies are skipped, so min stays unset when no entry had a body.
            if (active < 0 || min == double.MaxValue)
                return true;

            // Blocks the stock selection only when the current star is still within the margin of the
            // closest one.
            return active > min * SwitchMargin;
        }

        /// <summary>
        /// Gives an observer position for each scene; any other scene returns false and the stock
        /// switcher runs.
        /// </summary>
        private static bool TryGetObserver(out Vector3d position)
        {
            position = Vector3d.zero;
            switch (HighLogic.LoadedScene)
            {
                case GameScenes.FLIGHT:
                    if (FlightGlobals.ActiveVessel == null)
                        return false;
                    position = FlightGlobals.ActiveVessel.GetTransform().position;
                    return true;
                case GameScenes.TRACKSTATION:
                    if (PlanetariumCamera.fetch == null || !PlanetariumCamera.fetch.enabled)
                        return false;
                    // The tracking-station camera sits in scaled space, so its position is
                    // converted to local space before being compared with body positions.
                    position = ScaledSpace.ScaledToLocalSpace(PlanetariumCamera.fetch.GetCameraTransform().position);
                    return true;
                case GameScenes.SPACECENTER:
                    if (SpaceCenter.Instance == null || SpaceCenter.Instance.SpaceCenterTransform == null)
                        return false;
                    position = SpaceCenter.Instance.SpaceCenterTransform.position;
                    return true;
                default:
                    return false;
            }
        }
    }
}
