using System.Collections.Generic;
using UnityEngine;

namespace OBSANIX
{
    // Rebuilds NiftyNebulae's nebula list from the (patched) NiftyNebula
    // config nodes, leaving out every nebula whose parent body does not
    // exist in this install.
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class NebulaConfigSync : MonoBehaviour
    {
        void Awake()
        {
            if (NiftyNebulae.ConfigLoader.nebulae == null)
            {
                // nothing loaded by NiftyNebulae, nothing to refresh
                Debug.LogWarning("[NSAFK] nebula sync: NiftyNebulae has no nebula list yet -- skipped");
                return;
            }

            // names of the bodies that actually exist here
            HashSet<string> have = new HashSet<string>();
            foreach (CelestialBody b in FlightGlobals.Bodies)
                if (b != null) have.Add(b.name);

            // Counted before the clear, only for the log line below.
            int before = NiftyNebulae.ConfigLoader.nebulae.Count;
            List<NiftyNebulae.NebulaCFG> kept = new List<NiftyNebulae.NebulaCFG>();
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("NiftyNebula"))
            {
                NiftyNebulae.NebulaCFG cfg = new NiftyNebulae.NebulaCFG();
                ConfigNode.LoadObjectFromConfig(cfg, node);
                // HashSet.Contains is false for a null name, so a nebula with no parentName is
                // left out too.
                if (!have.Contains(cfg.parentName))
                {
                    Debug.LogWarning("[NSAFK] nebula sync: " + cfg.name
                        + " left out -- no body called '" + cfg.parentName + "'");
                    continue;
                }
                kept.Add(cfg);
            }

            // The list is cleared and refilled in place, so anything already holding a reference
            // to it sees the new contents.
            NiftyNebulae.ConfigLoader.nebulae.Clear();
            NiftyNebulae.ConfigLoader.nebulae.AddRange(kept);
            Debug.Log("[NSAFK] nebula sync: NiftyNebulae had " + before
                + " nebulae from the unpatched configs, now " + kept.Count
                + " from the patched ones");
        }
    }
}
