// Stand-in for the Kopernicus mod: its stars and star-light switcher, its runtime icon step, and its
// per-body storage, set up while the game loads.
using System.Collections.Generic;
using System.IO;
using Kopernicus.Components;
using UnityEngine;

namespace Kopernicus
{
    /// <summary>Values Kopernicus keeps per body: here each body's icon texture.</summary>
    public static class Storage
    {
        private static readonly Dictionary<CelestialBody, Dictionary<string, object>> values =
            new Dictionary<CelestialBody, Dictionary<string, object>>();

        public static bool Has(CelestialBody body, string key)
        {
            return body != null && values.TryGetValue(body, out var v) && v.ContainsKey(key);
        }

        public static T Get<T>(CelestialBody body, string key) where T : class
        {
            return body != null && values.TryGetValue(body, out var v) && v.TryGetValue(key, out object o) ? o as T : null;
        }

        internal static void Set(CelestialBody body, string key, object value)
        {
            if (!values.TryGetValue(body, out var v)) values[body] = v = new Dictionary<string, object>();
            v[key] = value;
        }
    }

    /// <summary>Runs once while the game loads: the settings, the stars, the switcher, the icons.</summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class Loader : MonoBehaviour
    {
        void Awake()
        {
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("Kopernicus_config"))
                node.TryGetValue("UseMultiStarLogic", ref KopernicusStar.UseMultiStarLogic);

            var switcher = new GameObject("StarLightSwitcher").AddComponent<StarLightSwitcher>();
            DontDestroyOnLoad(switcher);
            foreach (CelestialBody body in FlightGlobals.Bodies)
            {
                if (!body.isStar) continue;
                var star = body.gameObject.AddComponent<KopernicusStar>();
                star.CelestialBody = body;
                switcher.stars.Add(star);
                if (KopernicusStar.Current == null) KopernicusStar.Current = star;
            }

            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("BODY"))
            {
                string icon = node.GetValue("iconTexture");
                CelestialBody body = FlightGlobals.GetBodyByName(node.GetValue("name"));
                if (body == null || string.IsNullOrEmpty(icon)) continue;
                string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", icon);
                Texture2D texture = null;
                if (File.Exists(path))
                {
                    texture = new Texture2D(2, 2) { name = icon };
                    if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(path))) texture = null;
                }
                Storage.Set(body, "iconTexture", texture);
            }

            DontDestroyOnLoad(new GameObject("RuntimeUtility").AddComponent<RuntimeUtility.RuntimeUtility>());
        }
    }
}

namespace Kopernicus.Components
{
    public class KopernicusStar : MonoBehaviour
    {
        /// <summary>Off when the settings turn multi-star lighting off.</summary>
        public static bool UseMultiStarLogic = true;
        /// <summary>The star whose light the scene has now.</summary>
        public static KopernicusStar Current;
        public CelestialBody CelestialBody;

        public bool IsActiveStar() { return Current == this; }
    }

    /// <summary>Each frame, gives the light to the star nearest the scene's observer.</summary>
    public class StarLightSwitcher : MonoBehaviour
    {
        public List<KopernicusStar> stars = new List<KopernicusStar>();

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        void Update()
        {
            Vector3d observer;
            if (!Observer(out observer)) return;
            KopernicusStar nearest = null;
            double best = double.MaxValue;
            foreach (KopernicusStar star in stars)
            {
                if (star == null || star.CelestialBody == null) continue;
                double d = (observer - star.CelestialBody.position).magnitude;
                if (d < best) { best = d; nearest = star; }
            }
            if (nearest == null || nearest == KopernicusStar.Current) return;
            KopernicusStar.Current = nearest;
            if (Sun.Instance != null) Sun.Instance.sun = nearest.CelestialBody;
            Debug.Log("[Kopernicus] active star is now " + nearest.CelestialBody.bodyName);
        }

        /// <summary>The active vessel, the tracking camera or the space centre; elsewhere the scaled camera.</summary>
        private static bool Observer(out Vector3d position)
        {
            position = Vector3d.zero;
            if (HighLogic.LoadedScene == GameScenes.FLIGHT && FlightGlobals.ActiveVessel != null)
                position = FlightGlobals.ActiveVessel.GetTransform().position;
            else if (HighLogic.LoadedScene == GameScenes.TRACKSTATION && PlanetariumCamera.fetch != null)
                position = ScaledSpace.ScaledToLocalSpace(PlanetariumCamera.fetch.GetCameraTransform().position);
            else if (HighLogic.LoadedScene == GameScenes.SPACECENTER && SpaceCenter.Instance != null)
                position = SpaceCenter.Instance.SpaceCenterTransform.position;
            else if (ScaledCamera.Instance != null && ScaledCamera.Instance.cam != null)
                position = ScaledSpace.ScaledToLocalSpace(ScaledCamera.Instance.cam.transform.position);
            else
                return false;
            return true;
        }
    }
}

namespace Kopernicus.RuntimeUtility
{
    /// <summary>Kopernicus's runtime step: once a scene's map nodes exist, its icon pass runs.</summary>
    public class RuntimeUtility : MonoBehaviour
    {
        private bool _orbitIconsReady;
        private readonly Dictionary<CelestialBody, Sprite> _spriteCache = new Dictionary<CelestialBody, Sprite>();
        private object nodesSeen;

        void LateUpdate()
        {
            // Each scene's map makes new nodes: the flag is raised once for them.
            object nodes = FlightGlobals.Bodies.Find(b => b.MapObject != null && b.MapObject.uiNode != null)?.MapObject.uiNode;
            if (nodes != null && nodes != nodesSeen) _orbitIconsReady = true;
            nodesSeen = nodes;
            ApplyOrbitIconCustomization();
        }

        /// <summary>
        /// Kopernicus's own pass: each map node is given the icon cached for its body, where one is; the
        /// bodies' own icon textures are not read here.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void ApplyOrbitIconCustomization()
        {
            if (!_orbitIconsReady) return;
            foreach (CelestialBody body in FlightGlobals.Bodies)
            {
                if (body.MapObject == null || body.MapObject.uiNode == null) continue;
                if (_spriteCache.TryGetValue(body, out Sprite sprite) && sprite != null) body.MapObject.uiNode.SetIcon(sprite);
            }
            _orbitIconsReady = false;
        }
    }
}
