using UnityEngine;

namespace OBSANIX
{
    // Forces the galaxy cube's colour range to one configured colour
    // (black unless OBSANIX_SKYBOX says otherwise).
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public class SkyboxOverride : MonoBehaviour
    {
        private static bool loaded;
        private static bool active;
        private static Color color = Color.black;
        void Awake()
        {
            // Static, so the config is read once per session even though a new instance wakes in
            // every scene.
            if (loaded) return;
            loaded = true;
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("OBSANIX_SKYBOX"))
            {
                active = true;
                // absent field keeps the black default
                node.TryGetValue("color", ref color);
                Debug.Log("[NSAFK] skybox forced to " + color);
            }
        }

        void LateUpdate()
        {
            // after KSP's own per-frame write of minGalaxyColor
            if (!active) return;
            GalaxyCubeControl instance = GalaxyCubeControl.Instance;
            if (instance == null) return;
            // Equal min and max leave no colour range, so the cube shows one flat colour.
            instance.minGalaxyColor = color;
            instance.maxGalaxyColor = color;
        }
    }
}
