// Stand-in for the NiftyNebulae mod: its nebula list, read while the game loads, the nebulae it makes in
// each scene with bodies, and its sky fade.
using System.Collections.Generic;
using UnityEngine;

namespace NiftyNebulae
{
    public class NebulaCFG
    {
        [Persistent] public string name;
        [Persistent] public string parentName;
        /// <summary>Offset from the parent body, in metres.</summary>
        [Persistent] public Vector3 position;
        /// <summary>The nebula's size in scaled space.</summary>
        [Persistent] public Vector3 scale = Vector3.one;
        /// <summary>How fast its gas turns, in radians a second.</summary>
        [Persistent] public float rotationSpeed;
    }

    /// <summary>Fills the nebula list from every NiftyNebula node while the game loads.</summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class ConfigLoader : MonoBehaviour
    {
        public static List<NebulaCFG> nebulae;

        void Awake()
        {
            nebulae = new List<NebulaCFG>();
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("NiftyNebula"))
            {
                var cfg = new NebulaCFG();
                ConfigNode.LoadObjectFromConfig(cfg, node);
                nebulae.Add(cfg);
            }
        }
    }

    /// <summary>Makes the listed nebulae, and the sky fade, in each scene with bodies.</summary>
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public class NebulaSpawner : MonoBehaviour
    {
        void Awake()
        {
            if (FlightGlobals.Bodies.Count == 0) return;
            SkyFade.Instance = new GameObject("SkyFade").AddComponent<SkyFade>();
            if (ConfigLoader.nebulae == null) return;
            foreach (NebulaCFG cfg in ConfigLoader.nebulae)
            {
                CelestialBody parent = FlightGlobals.GetBodyByName(cfg.parentName);
                if (parent == null) continue;
                var neb = new GameObject("Nebula " + cfg.name).AddComponent<Nebula>();
                neb.settings = cfg;
                neb.parentBody = parent;
            }
        }
    }

    /// <summary>A nebula: its box in scaled space at its parent's place, its material, its gas turning.</summary>
    public class Nebula : MonoBehaviour
    {
        public NebulaCFG settings;
        public Material material;
        public CelestialBody parentBody;

        void Awake() { material = new Material(Shader.Find("NiftyNebulae/Nebula")); }

        void Start()
        {
            transform.localScale = settings.scale;
            material.SetVector("_DomainScale", new Vector4(settings.scale.x, settings.scale.y, settings.scale.z, 0f));
            material.SetFloat("_Rotation", 0f);
            Update();
        }

        void Update()
        {
            transform.position = ScaledSpace.LocalToScaledSpace(parentBody.position + (Vector3d)settings.position);
            material.SetFloat("_Rotation", settings.rotationSpeed * Time.time);
        }
    }

    /// <summary>
    /// How much the sky hides the stars, worked out each frame at the scaled camera's place: by the
    /// atmosphere, by day, by the sun's glare.
    /// </summary>
    public class SkyFade : MonoBehaviour
    {
        public static SkyFade Instance;
        public float totalFade, atmosFade, dayTimeFade, glareFade;

        void Update()
        {
            atmosFade = dayTimeFade = glareFade = 0f;
            Camera cam = ScaledCamera.Instance != null ? ScaledCamera.Instance.cam : null;
            if (cam != null)
            {
                Vector3d place = ScaledSpace.ScaledToLocalSpace(cam.transform.position);
                // The body whose atmosphere holds the place: 1 at its surface, 0 at its top.
                CelestialBody body = FlightGlobals.Bodies.Find(b => b.atmosphere && (place - b.position).magnitude < b.Radius + b.atmosphereDepth);
                if (body != null)
                    atmosFade = Mathf.Clamp01((float)(1 - ((place - body.position).magnitude - body.Radius) / body.atmosphereDepth));
                CelestialBody sun = Sun.Instance != null ? Sun.Instance.sun : null;
                if (sun != null)
                {
                    Vector3 toSun = (sun.position - place).normalized;
                    // The sun's height above the horizon, and how nearly the camera looks at it.
                    if (body != null) dayTimeFade = Mathf.Clamp01(Vector3.Dot((place - body.position).normalized, toSun)) * atmosFade;
                    glareFade = Mathf.Clamp01(Vector3.Dot(cam.transform.forward, toSun));
                }
            }
            totalFade = Mathf.Clamp01(atmosFade + dayTimeFade + glareFade);
        }
    }
}
