// Stand-in for the Galactic Disk mod: a seeded disk of stars around a planet, drawn as one particle
// system in scaled space, made in each scene with bodies from the install's GalacticDisk nodes.
using System;
using UnityEngine;

namespace GalacticDisk
{
    public class DiskConfig
    {
        [Persistent] public string planet;
        /// <summary>The disk's particles are built this many times larger than it is drawn.</summary>
        [Persistent] public float renderScale = 1f;
        /// <summary>In metres.</summary>
        [Persistent] public float galaxyRadius;
        [Persistent] public int starCount = 1000;
        [Persistent] public int seed = 1;
    }

    /// <summary>Makes a disk for each GalacticDisk node whose planet exists, in each scene with bodies.</summary>
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public class DiskSpawner : MonoBehaviour
    {
        void Awake()
        {
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("GalacticDisk"))
            {
                var cfg = new DiskConfig();
                ConfigNode.LoadObjectFromConfig(cfg, node);
                if (FlightGlobals.GetBodyByName(cfg.planet) == null) continue;
                var go = new GameObject("GalacticDisk " + cfg.planet) { layer = 10 };
                go.AddComponent<ParticleSystem>();
                // Its stars are drawn with a tinted material.
                go.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("GalacticDisk/Stars")) { color = Color.white };
                go.AddComponent<GalacticDiskObject>().config = cfg;
            }
        }
    }

    /// <summary>The disk: its stars, uniform over a thin disk of galaxyRadius, in its own local units.</summary>
    public class GalacticDiskObject : MonoBehaviour
    {
        public DiskConfig config;
        public ParticleSystem.Particle[] particles;
        private CelestialBody planet;
        private bool map;

        void Start()
        {
            planet = FlightGlobals.GetBodyByName(config.planet);
            // A local unit is renderScale times smaller than a scaled-space unit.
            transform.localScale = Vector3.one / config.renderScale;
            Build();
            Update();
        }

        /// <summary>Builds again whenever the map view opens or closes: a new array, the same stars for the same seed.</summary>
        void Build()
        {
            map = MapView.MapIsEnabled;
            var random = new System.Random(config.seed);
            double radius = config.galaxyRadius / ScaledSpace.ScaleFactor * config.renderScale;
            particles = new ParticleSystem.Particle[config.starCount];
            for (int i = 0; i < particles.Length; i++)
            {
                double r = radius * Math.Sqrt(random.NextDouble()), a = 2 * Math.PI * random.NextDouble();
                particles[i].position = new Vector3((float)(r * Math.Cos(a)), (float)(radius * 0.02 * (random.NextDouble() - 0.5)), (float)(r * Math.Sin(a)));
                particles[i].startSize = config.renderScale;
                particles[i].startColor = new Color32(255, 255, 255, 255);
            }
            var ps = GetComponent<ParticleSystem>();
            var main = ps.main;
            main.maxParticles = particles.Length;
            ps.SetParticles(particles, particles.Length);
        }

        void Update()
        {
            if (map != MapView.MapIsEnabled) Build();
            transform.position = ScaledSpace.LocalToScaledSpace(planet.position);
        }
    }
}
