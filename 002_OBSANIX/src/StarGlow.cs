using System;
using System.Globalization;
using UnityEngine;

namespace OBSANIX
{
    /// <summary>
    /// Near-field glow for stars: one particle sprite per star inside the
    /// current radius, sized by its distance and the camera's field of view
    /// so each star covers about the same share of the screen. The radius
    /// shrinks when more stars than the cap fall inside it and grows back
    /// towards its maximum when far fewer do.
    /// </summary>
    internal class StarGlow
    {
        internal static bool enabled = true;
        internal static double distance = 150d;   // [config] far edge, and the opt-out below
        private static float size = 0.05f;        // the sprite's size, as a fraction of the frame's width
        private static float brightness = 0.8f;   // [config]
        private static int maxStars = 600;        // the sprite cap (config max 20000)

        private static bool loaded;
        private static Material mat;

        internal double radius;       // current near-star radius, ly
        private readonly double maxRadius; // the radius ly; never grows past this
        private GameObject go;
        private ParticleSystem ps;
        private ParticleSystemRenderer r;
        private ParticleSystem.Particle[] buf;
        private int n;          // sprites written this frame
        private int seen;       // stars inside radius, counted past the cap
        private float sky;      // sky visibility this pass
        private float screen;   // 2·tan(fov/2): units-per-depth to frame-width
        private bool want;      // last End handed it sprites

        internal static void Load()
        {
            if (loaded) return;
            loaded = true;
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("OBSANIX_STAR_GLOW"))
            {
                node.TryGetValue("enabled", ref enabled);
                node.TryGetValue("distance", ref distance);
                node.TryGetValue("size", ref size);
                node.TryGetValue("brightness", ref brightness);
                node.TryGetValue("maxStars", ref maxStars);
            }
            // the cap sizes the particle buffer
            maxStars = Mathf.Clamp(maxStars, 1, 20000);
            // a zero or negative value is the opt-out; non-positive radius,
            // size or brightness would build a degenerate scale/alpha, so it
            // switches off too
            if (distance <= 0d || brightness <= 0f || size <= 0f) enabled = false;
            // Invariant culture, so decimals log with a dot whatever the system locale.
            Debug.Log("[NSAFK] star glow: " + string.Format(CultureInfo.InvariantCulture,
                "{0}, {1} ly, size {2}, brightness {3}, at most {4}",
                enabled, distance, size, brightness, maxStars));
        }

        internal StarGlow(double maxRadiusLy)
        {
            // Floored above zero because growth in End is multiplicative, and a zero radius could
            // never grow back.
            maxRadius = radius = Math.Max(maxRadiusLy, 1e-3);
        }

        internal void Begin(Camera cam, float skyNow)
        {
            n = seen = 0;
            sky = skyNow;
            screen = 2f * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // Sized once from maxStars, so Load must run before the first Begin for the configured
            // cap to apply.
            if (buf == null) buf = new ParticleSystem.Particle[maxStars];
        }

        internal void Add(Vector3 rel, Color32 c, double unitsPerLy)
        {
            double rMax = radius * unitsPerLy;
            double d2 = (double)rel.x * rel.x + (double)rel.y * rel.y + (double)rel.z * rel.z;
            // strictly inside the radius, and not on the camera itself
            if (d2 >= rMax * rMax || d2 < 1e-12) return;
            seen++;
            // Counted even once the buffer is full, so End knows how far over the cap the radius
            // is.
            if (n >= buf.Length) return;
            float d = (float)Math.Sqrt(d2);
            // 1 at the camera, 0 at the edge; d = 0.25·rMax gives 0.75.
            float near = 1f - (float)(d / rMax);
            float cAlpha = c.a / 255f;
            var p = default(ParticleSystem.Particle);
            p.position = rel;
            // World size grows with d, so the share of frame width stays fixed: size 0.05, near 1,
            // full alpha gives 0.05·1·1.2 = 6% of the width.
            p.startSize = size * (0.35f + 0.65f * near) * Mathf.Lerp(0.5f, 1.2f, cAlpha) * screen * d;
            Color colour = c;
            // Smoothstep fades to zero with zero slope at the edge, so stars crossing the radius
            // don't pop. near 0.5 gives 0.5.
            colour.a = Mathf.Clamp01(near * near * (3f - 2f * near) * (0.5f + 0.5f * cAlpha)
                * brightness * sky);
            p.startColor = colour;
            // Lifetimes this long, with the system paused, keep sprites from expiring between
            // writes.
            p.startLifetime = 1e9f;
            p.remainingLifetime = 1e9f;
            buf[n++] = p;
        }

        internal void End()
        {
            // Star count in a sphere grows with r³, so the radius shrinks by roughly the cube root
            // of cap/seen. Cap 600 with 4800 seen gives 0.125^0.34·0.98 ≈ 0.48, floored to 0.5, so
            // at most halving per frame.
            if (seen > maxStars)
                radius *= Math.Max(0.5, Math.Pow((double)maxStars / seen, 0.34) * 0.98);
            else if (seen < maxStars * 0.8 && radius < maxRadius)
                radius = Math.Min(maxRadius, radius * 1.02);
            want = n > 0 && sky > 0.005f;
            if (!want) { Hide(); return; }
            if (go == null) Make();
            ps.SetParticles(buf, n);
            // Paused, so the simulation neither moves nor ages the sprites just written.
            ps.Pause();
        }

        internal void Hide()
        {
            want = false;
            if (r != null && r.enabled) r.enabled = false;
        }

        internal void Place(Vector3 at, Quaternion turn)
        {
            if (go == null || !want) return;
            go.transform.position = at;
            go.transform.rotation = turn;
            int layer = DiskStarColors.LayerFor(10);
            if (go.layer != layer) go.layer = layer;
            if (!r.enabled) r.enabled = true;
        }

        internal void Destroy()
        {
            if (go != null) UnityEngine.Object.Destroy(go);
            go = null; r = null; want = false;
        }

        private void Make()
        {
            go = new GameObject("OBSANIXStarGlow") { layer = DiskStarColors.LayerFor(10) };
            ps = go.AddComponent<ParticleSystem>();
            // With emission and shape also off, SetParticles is the only source of particles.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.maxParticles = maxStars;
            // Local space, so the positions written in Add follow the transform set in Place.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;

            r = go.GetComponent<ParticleSystemRenderer>();
            if (mat == null) mat = MakeMaterial();
            r.sharedMaterial = mat;
            r.sortMode = ParticleSystemSortMode.None;
            r.minParticleSize = 0f;
            r.maxParticleSize = 1f;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.enabled = false;
        }

        /// <summary>
        /// A white sprite whose alpha is a bright core plus a softer halo,
        /// fading to exactly zero at the texture's edge circle.
        /// </summary>
        private static Material MakeMaterial()
        {
            var src = new Texture2D(128, 128, TextureFormat.RGBA32, true);
            src.wrapMode = TextureWrapMode.Clamp;
            var px = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float u = (x + 0.5f) / 128f * 2f - 1f;
                    float v = (y + 0.5f) / 128f * 2f - 1f;
                    float rad = Mathf.Sqrt(u * u + v * v);
                    // Squaring the clip drives alpha to zero at the edge circle, so the quad's
                    // corners are fully transparent.
                    float clip = Mathf.Clamp01(1f - rad);   // exactly 0 at the edge
                    // bright pinpoint plus a wider halo
                    float a = (0.6f * Mathf.Exp(-rad * rad / 0.012f)
                        + 0.5f * Mathf.Exp(-rad / 0.2f)) * clip * clip;
                    px[y * 128 + x] = new Color32(255, 255, 255, (byte)(255f * Mathf.Clamp01(a)));
                }
            }
            src.SetPixels32(px);
            // Builds mipmaps and drops the CPU-side copy; the texture is no longer readable
            // afterwards.
            src.Apply(true, true);
            return new Material(Shader.Find("Sprites/Default"))
            {
                mainTexture = src
            };
        }
    }
}
