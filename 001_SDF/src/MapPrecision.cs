using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SDF {
    // Keeps map-view geometry close to the camera and groups it per parent body. Body markers and
    // orbit lines are placed at the anchor body's drawn spot plus the summed orbit offsets along the
    // chain of parent bodies, so the draw arithmetic uses small numbers.
    internal static class MapPrecision {
        // Per-frame state, captured for whichever body KSP is currently drawing.
        private static int frame = -1;
        /// <summary>
        /// Valid only while frame equals Time.frameCount. anchorChain runs from the anchor up to
        /// the root body.
        /// </summary>
        private static CelestialBody anchor;
        private static Vector3d anchorScaled;
        private static readonly List<CelestialBody> anchorChain = new List<CelestialBody>();
        private static readonly List<CelestialBody> bodyChain = new List<CelestialBody>();

        // One child holder per parent body, so orbit lines group in the hierarchy by parent.
        private static readonly Dictionary<CelestialBody, Transform> holders =
            new Dictionary<CelestialBody, Transform>();

        /// <summary>
        /// Each patch stands alone. One that is not found or fails leaves stock behaviour for that
        /// step only.
        /// </summary>
        public static void Apply(Harmony harmony) {
            Try(harmony, "ScaledMovement.OnLateUpdate",
                AccessTools.Method(typeof(ScaledMovement), "OnLateUpdate"),
                prefix: "ScaledMovementPrefix");
            Try(harmony, "OrbitRendererBase.UpdateSpline",
                AccessTools.Method(typeof(OrbitRendererBase), "UpdateSpline"),
                postfix: "UpdateSplinePostfix");
            Try(harmony, "OrbitRendererBase.DrawSpline",
                AccessTools.Method(typeof(OrbitRendererBase), "DrawSpline"),
                prefix: "DrawSplinePrefix");
        }

        private static void Try(Harmony harmony, string label, MethodInfo m,
            string prefix = null, string postfix = null) {
            try {
                if (m == null) { Debug.Log("[SDF] skipped " + label + ": not found"); return; }
                harmony.Patch(m,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(MapPrecision), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(MapPrecision), postfix));
                Debug.Log("[SDF] patched " + label + " (map precision)");
            } catch (System.Exception e) {
                Debug.LogWarning("[SDF] skipped " + label + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        // Refreshes the per-frame anchor and chain (several calls per frame share them).
        private static bool Active() {
            if (HighLogic.LoadedScene != GameScenes.TRACKSTATION && !MapView.MapIsEnabled) return false;
            // Recomputed only on the first call of a new frame. Later calls in the same frame
            // reuse it.
            if (frame != Time.frameCount) {
                frame = Time.frameCount;
                anchor = FindAnchor();
                if (anchor != null) {
                    anchorScaled = ScaledSpace.LocalToScaledSpace(anchor.position);
                    Chain(anchor, anchorChain);
                }
            }
            return anchor != null;
        }

        // The camera target's body, or the reference body of the targeted vessel's orbit.
        private static CelestialBody FindAnchor() {
            PlanetariumCamera cam = PlanetariumCamera.fetch;
            MapObject target = cam != null ? cam.target : null;
            if (target == null) return null;
            if (target.celestialBody != null) return target.celestialBody;
            if (target.vessel != null && target.vessel.orbit != null)
                return target.vessel.orbit.referenceBody;
            return null;
        }

        /// <summary>
        /// The chain holds the body first, then each referenceBody, and stops at the first body
        /// without an orbitDriver.
        /// </summary>
        private static void Chain(CelestialBody b, List<CelestialBody> into) {
            into.Clear();
            for (var node = b; node != null; node = node.orbitDriver != null ? node.referenceBody : null) {
                into.Add(node);
                // Stops at 65 entries, so a reference cycle cannot loop forever.
                if (into.Count > 64) break; // defensive: never more than a few levels
            }
        }

        // Offset of a body from the anchor, summed from the orbit offsets below their common ancestor.
        // Returns false if the two bodies never meet.
        private static bool OffsetFromAnchor(CelestialBody body, out Vector3d offset) {
            offset = Vector3d.zero;
            if (body == anchor) return true;
            Chain(body, bodyChain);
            int bi = -1, ai = -1;
            // The first body in the body's chain that also appears in the anchor's chain is their
            // nearest common ancestor.
            for (int i = 0; i < bodyChain.Count && bi < 0; i++) {
                int j = anchorChain.IndexOf(bodyChain[i]);
                if (j >= 0) { bi = i; ai = j; }
            }
            if (bi < 0) return false;
            // Up the body's own tower, then back down the anchor's tower to the meeting point.
            for (int k = 0; k < bi; k++) offset += bodyChain[k].orbitDriver.pos;
            for (int k = 0; k < ai; k++) offset -= anchorChain[k].orbitDriver.pos;
            return true;
        }

        // Scaled-space (draw) position of a body = anchor draw position + its offset from the anchor.
        private static bool DrawPosition(CelestialBody body, out Vector3d scaled) {
            scaled = Vector3d.zero;
            Vector3d offset;
            if (!OffsetFromAnchor(body, out offset)) return false;
            // The offset is in metres. InverseScaleFactor turns it into scaled-space units.
            scaled = ScaledSpace.LocalToScaledSpace(anchor.position)
                     + offset * ScaledSpace.InverseScaleFactor;
            return true;
        }

        // Replaces the stock placement of celestial-body markers: draw where OUR chain says the body
        // is, as plain small positions.
        public static bool ScaledMovementPrefix(ScaledMovement __instance) {
            try {
                // Only celestial-body markers are moved. Every other map object keeps stock
                // placement.
                if (__instance.type != MapObject.ObjectType.CelestialBody) return true;
                CelestialBody body = __instance.celestialBody;
                if (body == null || __instance.tgtRef == null || !Active()) return true;
                Vector3d scaled;
                if (!DrawPosition(body, out scaled)) return true; // unrelated body: stock placement
                __instance.transform.position = scaled;
                __instance.transform.localRotation = __instance.tgtRef.rotation;
                __instance.firstUpdate = true;
                return false; // skip stock placement
            } catch (System.Exception) {
                return true; // fail safe: stock placement
            }
        }

        // Child holder under the parent body, reused across frames.
        private static Transform Holder(CelestialBody parent) {
            Transform t;
            // Unity's null check is also true for a destroyed object, so a lost holder is
            // recreated.
            if (holders.TryGetValue(parent, out t) && t != null) return t;
            var go = new GameObject("SDF orbit holder " + parent.bodyName);
            // Kept across scene loads so the cached transform stays valid.
            GameObject.DontDestroyOnLoad(go);
            holders[parent] = go.transform;
            return go.transform;
        }

        private static Vectrosity.VectorLine Line(OrbitRendererBase r) {
            return Traverse.Create(r).Field("orbitLine").GetValue<Vectrosity.VectorLine>();
        }

        // Places the line's draw transform at the parent body's drawn spot before the line is drawn.
        public static void DrawSplinePrefix(OrbitRendererBase __instance) {
            try {
                var line = Line(__instance);
                if (line == null || line.drawTransform == null) return;
                var orbit = Traverse.Create(__instance).Property("orbit").GetValue<Orbit>();
                if (orbit == null || orbit.referenceBody == null) return;
                Vector3d scaled;
                // Without an anchor the transform is still moved, to the parent's plain scaled
                // position. A holder is shared by every orbit around the same parent, so each line
                // re-places it before drawing.
                if (!Active() || !DrawPosition(orbit.referenceBody, out scaled))
                    scaled = ScaledSpace.LocalToScaledSpace(orbit.referenceBody.position);
                // The identity rotation means the points are offsets along world axes.
                line.drawTransform.SetPositionAndRotation((Vector3)scaled, Quaternion.identity);
            } catch (System.Exception) { /* fail safe: stock */ }
        }

        // Rebuilds the points in double precision, parented under a holder at the parent body's drawn
        // spot, so point values are small positions relative to the parent body.
        private static bool splineWarned;

        public static void UpdateSplinePostfix(OrbitRendererBase __instance) {
            Vectrosity.VectorLine line = null;
            try {
                var t = Traverse.Create(__instance);
                var orbit = t.Property("orbit").GetValue<Orbit>();
                line = Line(__instance);
                if (line == null) return;
                if (orbit == null || orbit.referenceBody == null || !Active()) {
                    line.drawTransform = null; // stock fallback path
                    return;
                }
                Vector3d drawPos;
                if (!DrawPosition(orbit.referenceBody, out drawPos)) {
                    line.drawTransform = null; // unrelated body: stock placement
                    return;
                }
                var pts = line.points3;
                if (pts == null || pts.Count == 0) return;

                // Points become offsets from the parent body, and the holder supplies the position
                // at draw time.
                line.drawTransform = Holder(orbit.referenceBody); // local space relative to drawn spot
                double smE = orbit.semiMinorAxis, scale = ScaledSpace.InverseScaleFactor;
                if (orbit.eccentricity < 1.0) {
                    double res = t.Field("sampleResolution").GetValue<double>();
                    // Takes one sample per res degrees of eccentric anomaly, capped by the buffer
                    // size. For example, res = 2 gives 180 points.
                    int n = System.Math.Min((int)System.Math.Floor(360.0 / res), pts.Count);
                    double stepRad = res * (System.Math.PI / 180.0);
                    for (int i = 0; i < n; i++)
                        pts[i] = orbit.getRelativePositionFromEccAnomalyWithSemiMinorAxis(i * stepRad, smE).xzy * scale;
                    // The last point is overwritten with the first, so the ellipse closes without
                    // a gap.
                    pts[pts.Count - 1] = pts[0]; // close the loop exactly
                } else {
                    // Open orbits have no full loop. The renderer's st and itv give the start and
                    // step of the sampled anomaly range.
                    double st = t.Field("st").GetValue<double>();
                    double itv = t.Field("itv").GetValue<double>();
                    for (int i = 0; i < pts.Count; i++)
                        pts[i] = orbit.getRelativePositionFromEccAnomalyWithSemiMinorAxis(st + itv * i, smE).xzy * scale;
                }
            } catch (System.Exception e) {
                if (line != null) line.drawTransform = null; // stock fallback
                if (!splineWarned) { splineWarned = true; Debug.LogWarning("[SDF] orbit line fix failed: " + e); }
            }
        }
    }
}
