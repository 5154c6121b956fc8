/*
 * Applies per-nebula domain scaling from OBSANIX_NEBULA_SHAPE nodes and supplies galaxy tilts from
 * OBSANIX_GALAXY nodes. The shape table is static, so the first Awake fills it and the instances
 * created in later scenes reuse it. Each LateUpdate rescans for nebula objects on a timer and
 * writes each listed nebula's material scale. GalaxyFrame fills its tilt table, keyed by parent
 * body name, on the first TryGet call and also exposes the planetarium's rotation.
 */
using System.Collections.Generic;
using NiftyNebulae;
using UnityEngine;

namespace OBSANIX
{
    // Overrides the _DomainScale of every nebula listed in a
    // OBSANIX_NEBULA_SHAPE node: the nebula's lossyScale multiplied per axis by
    // the configured shapeScale. Nebulae are searched for again every 10
    // seconds (every second while none are found).
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public class NebulaDomainFix : MonoBehaviour
    {
        private static Dictionary<string, Vector3> shapes;
        /// <summary>
        /// Starting empty keeps the loop safe before any scan; nextScan starts at 0, so the first
        /// LateUpdate scans at once.
        /// </summary>
        private NiftyNebulae.Nebula[] nebulae = new NiftyNebulae.Nebula[0];
        private float nextScan;

        void Awake()
        {
            if (shapes != null) return;
            shapes = new Dictionary<string, Vector3>();
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("OBSANIX_NEBULA_SHAPE"))
            {
                string name = node.GetValue("name");
                string raw = node.GetValue("shapeScale");
                if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(raw)) continue;
                Vector3 scale = ConfigNode.ParseVector3(raw);
                // A zero or negative axis is rejected, so "1,0,2" is logged and skipped.
                if (scale.x <= 0f || scale.y <= 0f || scale.z <= 0f)
                {
                    Debug.LogWarning("[NSAFK] " + name + ": shapeScale must be above 0 on every axis, got " + raw);
                    continue;
                }
                // Indexer assignment means a repeated name keeps the last node's value.
                shapes[name] = scale;
                Debug.Log("[NSAFK] " + name + ": shapeScale " + scale.ToString("F3"));
            }
        }

        void LateUpdate()
        {
            if (shapes.Count == 0) return;
            if (Time.unscaledTime >= nextScan)
            {
                nebulae = Object.FindObjectsOfType<NiftyNebulae.Nebula>();
                nextScan = Time.unscaledTime + (nebulae.Length == 0 ? 1f : 10f);
            }
            foreach (NiftyNebulae.Nebula nebula in nebulae)
            {
                // The cached array can hold nebulae destroyed since the last scan; Unity's
                // overloaded null check skips them.
                if (nebula == null || nebula.settings == null || nebula.material == null) continue;
                Vector3 shape;
                if (!shapes.TryGetValue(nebula.settings.name, out shape)) continue;
                // The scale is recomputed every frame, so transform changes are followed; lossy
                // (2,2,2) with shape (1,0.5,1) gives (2,1,2,0).
                Vector3 lossy = nebula.transform.lossyScale;
                nebula.material.SetVector("_DomainScale",
                    new Vector4(lossy.x * shape.x, lossy.y * shape.y, lossy.z * shape.z, 0f));
            }
        }
    }

    /// <summary>
    /// The galaxies' orientation, read from OBSANIX_GALAXY nodes.
    /// </summary>
    internal static class GalaxyFrame
    {
        private static Dictionary<string, Quaternion> tilts;

        /// <summary>
        /// A galaxy's orientation, keyed by its parent body. False for a
        /// body with no galaxy.
        /// </summary>
        internal static bool TryGet(string body, out Quaternion tilt)
        {
            if (tilts == null)
            {
                tilts = new Dictionary<string, Quaternion>();
                foreach (ConfigNode node in GameDatabase.Instance
                    .GetConfigNodes("OBSANIX_GALAXY"))
                {
                    string host = node.GetValue("kspParentBody");
                    if (string.IsNullOrEmpty(host)) continue;
                    Vector3 inclination = Vector3.zero;
                    // A missing inclination stays zero, which gives the identity rotation; Euler
                    // takes degrees.
                    node.TryGetValue("inclination", ref inclination);
                    tilts[host] = Quaternion.Euler(inclination);
                }
            }
            tilt = Quaternion.identity;
            // A null body returns false and leaves tilt at identity.
            return body != null && tilts.TryGetValue(body, out tilt);
        }

        /// <summary>
        /// The planetarium's current rotation.
        /// </summary>
        internal static QuaternionD Turn => Planetarium.Rotation;
    }
}
