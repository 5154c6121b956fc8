/*
 * Runs end-to-end checks of the galactic disk's stars in pairs. A [Fact] writes config nodes,
 * builds an install with the three mods through Install.Make, runs its static ...Child method
 * through Child.Run and checks the log text that comes back. The Child method drives scenes and
 * frames on the Game it gets and asserts on the live stub objects. The helpers at the end find a
 * planet's disk and its chunk particle systems, read particles and renderers, move the scaled
 * camera and count type-a stars. The stub's FindObjectsOfType returns chunks in creation order,
 * and only those in an active hierarchy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalacticDisk;
using KSP;
using NiftyNebulae;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    public class DiskTests
    {
        /// <summary>
        /// This is the length unit all distances are written in: galaxyRadius 9.4757e16 in Gal is
        /// 1000 of these, and the glow test's camera offset 1.89514e16 is 200.
        /// </summary>
        const double Ly = 9.4757e13;
        static readonly string[] Mods = { "OBSANIX", "GalacticDisk", "NiftyNebulae" };

        // Type a: three in four, red, size 2-4; type b: blue, size 10-20.
        const string AB = @"
  TYPE { name = a
    count = 3
    color = 1, 0, 0
    minSize = 2
    maxSize = 4 }
  TYPE { name = b
    count = 1
    color = 0, 0, 1
    minSize = 10
    maxSize = 20 }";

        // A body at the origin with a Galactic Disk of 1000 ly.
        static string Gal(string p, int stars, string more = "") =>
            $"BODY {{ name = {p}\n position = 0, 0, 0 }}\nGalacticDisk {{ planet = {p}\n galaxyRadius = 9.4757e16\n starCount = {stars}\n {more} }}\n";

        /// <summary>
        /// The inner text must carry the star types and any sub-blocks. Only the outer block is
        /// closed here, so a caller that opens RINGS must close it itself.
        /// </summary>
        static string Types(string p, string more) => $"OBSANIX_DISK_STAR_TYPES {{ planet = {p}\n {more} }}\n";

        [Fact]
        public void TypesCoreAndRebuild()
        {
            string cfg = Gal("G", 260000, "renderScale = 100") + Gal("H", 20000)
                + Types("G", "jitter = 0.05" + AB) + Types("H", "coreRadius = 500" + AB.Replace("count = 3", "count = 3\n coreCount = 0"))
                + "OBSANIX_STAR_GLOW { enabled = false }";
            string log = Child.Run(typeof(DiskTests), nameof(TypesChild), Install.Make(cfg, Mods));
            Assert.Contains("[SYTANIA] dropped 1 stars with broken (NaN) positions", log);
        }

        public static void TypesChild(Game game)
        {
            game.RunScene(GameScenes.LOADING, 1);
            game.RunScene(GameScenes.FLIGHT, 2);
            // at most 250,000 stars a particle system
            Assert.Equal(new[] { 250000, 10000 }, Chunks("G").Select(c => c.particleCount));
            var before = Chunks("G").SelectMany(Stars).ToArray();
            // Each star is type a with chance 3/4. The mean is 0.75 × 260000 = 195000 and the
            // variance is 260000 × 0.1875 = 48750, so σ ≈ 221 and between about 194117 and 195883
            // stars must be red.
            Mix(before, s => 0.75);
            foreach (var s in before)
            {
                bool a = IsA(s);
                Color c = s.startColor;
                // Each channel may stray by the 0.05 jitter plus one 1/255 step from storing the
                // colour as Color32.
                foreach (float d in new[] { c.r - (a ? 1 : 0), c.g, c.b - (a ? 0 : 1) }) Assert.InRange(Math.Abs(d), 0, 0.05f + 1 / 255f);
                // Sizes are the config's divided by renderScale 100, so type a lies in 0.02–0.04
                // and type b in 0.1–0.2, with 0.01% slack for rounding.
                Assert.InRange(s.startSize, (a ? 2 : 10) / 100f * 0.9999f, (a ? 4 : 20) / 100f * 1.0001f);
            }
            // the core: type a from none at the centre to three in four at 500 ly
            Mix(Chunks("H").SelectMany(Stars), s =>
            {
                // d is the distance from the centre in units of the 500 ly coreRadius, capped at
                // 1. Type a weighs 3d against type b's 1, so at 250 ly d = 0.5 and the chance is
                // 1.5 / 2.5 = 0.6.
                double d = Math.Min(1, s.position.magnitude * ScaledSpace.ScaleFactor / (500 * Ly));
                return 3 * d / (3 * d + 1);
            });

            // The map view toggles: the disk hands over a new array, one star of it broken.
            typeof(MapView).GetProperty("MapIsEnabled").SetValue(null, true);
            // One frame lets the disk hand over its new particle array before a star in that array
            // is broken.
            game.Frame();
            DiskOf("G").particles[0].position = new Vector3(float.NaN, 0, 0);
            for (int i = 0; i < 60; i++) game.Frame();
            var after = Chunks("G").SelectMany(Stars).Select(s => (s.position, s.startColor, s.startSize));
            // After the 60 frames the chunks must hold every original star in the same order, with
            // only the first, broken one gone.
            Assert.Equal(before.Skip(1).Select(s => (s.position, s.startColor, s.startSize)), after);
        }

        [Fact]
        public void RingsSplitAndDrawnNearTheCamera()
        {
            // The rings are listed out of order, and the text leaves RINGS open, so each caller
            // adds the closing brace, G after its neighbours and RING_FAINT lines. Sorted by
            // radius they are the log's rings 1 (0–300), 2 (300–600) and 3 (600–1000).
            const string rings = @"
  RINGS { margin = 50
    ring = 600, 1000
    ring = 0, 300
    ring = 300, 600";
            string cfg = Gal("G", 20000, "seed = 3") + Gal("H", 20000, "seed = 4")
                + Types("G", AB + rings + "\n neighbours = 1\n RING_FAINT { ring = 2\n types = b } }") + Types("H", AB + rings + " }")
                + "OBSANIX_STAR_GLOW { enabled = false }";
            string log = Child.Run(typeof(DiskTests), nameof(RingsChild), Install.Make(cfg, Mods));
            Assert.Contains("[SYTANIA] ring 2 (300-600 ly) faint: ", log);
            Assert.Contains("-> in ring 1, drawing rings 1-2", log);
            Assert.Contains("-> in ring 2, drawing rings 1-3", log);
            Assert.Contains("-> outside the disk, no rings", log);
        }

        public static void RingsChild(Game game)
        {
            game.RunScene(GameScenes.LOADING, 1);
            game.RunScene(GameScenes.FLIGHT, 1);
            double[] edges = { 0, 300, 600, 1000 };
            // Each chunk holds its ring's stars; type b apart as faint in G's ring 2.
            foreach (string p in new[] { "G", "H" })
            {
                foreach (ParticleSystem c in Chunks(p))
                {
                    // G has two chunks per ring: slot 2k holds ring k's ordinary stars and 2k+1
                    // its faint ones. H has one chunk per ring. Ring is 0-based here, so G's faint
                    // ring 2 is index 1.
                    int slot = Slot(c), ring = p == "G" ? slot / 2 : slot;
                    bool faint = p == "G" && slot % 2 == 1;
                    Func<ParticleSystem.Particle, bool> mine = s =>
                    {
                        // The radius is taken in the x-z plane in Ly. A star belongs to the chunk
                        // only if it lies in the ring, and it must be faint exactly when it is a
                        // type-b star of G's 300–600 ring.
                        double r = Math.Sqrt(s.position.x * s.position.x + s.position.z * s.position.z) * ScaledSpace.ScaleFactor / Ly;
                        return r >= edges[ring] && r < edges[ring + 1] && faint == (p == "G" && ring == 1 && !IsA(s));
                    };
                    // The count must match the disk's whole array, so each chunk holds all of its
                    // ring's stars and none from elsewhere. The sum below checks that no star is
                    // lost.
                    Assert.Equal(DiskOf(p).particles.Count(mine), c.particleCount);
                    Assert.True(Stars(c).All(mine));
                }
                Assert.Equal(20000, Chunks(p).Sum(c => c.particleCount));
            }

            void See(double x, double y, string g, string h)
            {
                Cam(x * Ly, y * Ly);
                game.Frame();
                Assert.Equal(g, On("G"));
                Assert.Equal(h, On("H"));
            }
            // G: the camera's ring and one each side, faint only in its own; H: rings within 50 ly (gap and height together).
            See(100, 0, "0 2", "0");
            // At 450 ly G draws rings 0–2 plus ring 1's faint chunk, slot 3. H's ring 1 edges at
            // 300 and 600 are both 150 ly off.
            See(450, 0, "0 2 3 4", "1");
            // For H, 40 ly past the 300 ly edge and 40 ly up is √(40² + 40²) ≈ 56.6 ly from ring
            // 0, beyond the 50 ly margin. At 320 ly it is √(20² + 40²) ≈ 44.7 ly, within it.
            See(340, 40, "0 2 3 4", "1");
            See(320, 40, "0 2 3 4", "0 1");
            // 100 ly above the plane counts as outside the disk for both planets.
            See(450, 100, "", "");
        }

        [Fact]
        public void ShapeWaitsForItsNebulaThenFillsItsBlob()
        {
            string cfg = Gal("N", 5000) + "BODY { name = M\n position = 6e9, 0, 0 }\n"
                + Types("N", AB + "\n SHAPE { nebula = Cloud\n edge = 0.05\n blob = 0.3, -0.3, 0.5 }");
            string log = Child.Run(typeof(DiskTests), nameof(ShapeChild), Install.Make(cfg, Mods));
            Assert.Contains("[SYTANIA] shaped 5000 stars to the Cloud nebula", log);
        }

        public static void ShapeChild(Game game)
        {
            game.RunScene(GameScenes.LOADING, 1);
            game.RunScene(GameScenes.FLIGHT, 70);
            // While the nebula is missing, the disk builds no chunks at all.
            Assert.Empty(Chunks("N"));
            var cloud = new GameObject("Cloud").AddComponent<Nebula>();
            cloud.settings = new NebulaCFG { name = "Cloud", scale = new Vector3(4e5f, 1e5f, 2e5f) };
            cloud.parentBody = FlightGlobals.GetBodyByName("M");
            for (int i = 0; i < 61; i++) game.Frame();
            // All in the nebula's box (-1 to 1), nearly all where the blob is above the edge.
            Transform t = DiskOf("N").transform;
            // Star positions go to world space through the disk's transform, relative to the
            // nebula. They are then divided by half the nebula's x and z scale (4e5 / 2 and 2e5 /
            // 2).
            var at = Chunks("N").SelectMany(Stars).Select(s => t.position + s.position * t.localScale.x - cloud.transform.position)
                .Select(o => new Vector2(o.x / 2e5f, o.z / 1e5f)).ToList();
            Assert.Equal(5000, at.Count);
            Assert.True(at.All(v => Math.Abs(v.x) <= 1.0001f && Math.Abs(v.y) <= 1.0001f));
            // This is the distance from the blob's centre at which exp(-2(r/0.5)²) falls to the
            // 0.05 edge: 0.5·√(ln 20 / 2) ≈ 0.612. At least 4950 of the 5000 stars must lie within
            // it.
            double reach = 0.5 * Math.Sqrt(Math.Log(1 / 0.05) / 2);
            Assert.InRange(at.Count(v => Math.Sqrt((v.x - 0.3) * (v.x - 0.3) + (v.y + 0.3) * (v.y + 0.3)) < reach), 0.99 * 5000, 5000);
        }

        [Fact]
        public void HiddenFarAndFadedWithTheSky()
        {
            // The space centre on P, which has an atmosphere; the sun S, and H1 and H2, above its horizon.
            string cfg = "BODY { name = S\n star = true\n position = 1e12, 0, 2e11 }\n" + Gal("H1", 100) + Gal("H2", 100) + Gal("H3", 100)
                + "BODY { name = P\n radius = 6e5\n atmosphereDepth = 7e4\n position = -6e8, 0, -1.2e8 }\nSPACECENTER { body = P\n position = 0, 0, 6e5 }\n"
                + Types("H1", "hideBeyondDistance = 1e12" + AB) + Types("H2", "hideBeyondBody = S\n hideBeyondFactor = 2" + AB)
                + Types("H3", "hideBeyondDistance = 1e12")
                + "OBSANIX_STAR_FADE { atmosphere = 0.5\n noGlareBody = H1 }\nSingularity { Singularity_object { name = H2 } }";
            string log = Child.Run(typeof(DiskTests), nameof(HideFadeChild), Install.Make(cfg, Mods));
            Assert.DoesNotContain("diag: scene MAINMENU", log);
            // Splitting on the text gives one more piece than it has occurrences, so exactly two
            // tracking station lines are expected.
            Assert.Equal(2, log.Split("diag: scene TRACKSTATION").Length - 1);
            Assert.Contains("mask has star layer True", log);
        }

        public static void HideFadeChild(Game game)
        {
            game.RunScene(GameScenes.LOADING, 1);
            game.RunScene(GameScenes.MAINMENU, 1);
            game.RunScene(GameScenes.TRACKSTATION, 310);
            // In the tracking station nothing fades, though the camera stands in P's atmosphere.
            Assert.Equal((1f, 1f), (SkyFade.Instance.atmosFade, Alpha()));
            game.EnterScene(GameScenes.FLIGHT);
            string Shown(double x)
            {
                Cam(x);
                game.Frame();
                return string.Join(" ", new[] { "H1", "H2" }.Select(p => Chunks(p).Any(c => R(c).enabled) ? p : "-"))
                    + (DiskOf("H3").GetComponent<ParticleSystemRenderer>().enabled ? " H3" : " -");
            }
            // H1 and H3 hide beyond 1e12 m, H2 beyond twice S's distance.
            Assert.Equal("H1 H2 H3", Shown(-5e11));
            // S lies √(1e24 + 4e22) ≈ 1.02e12 from the disks at the origin, so H2 hides beyond
            // about 2.04e12. It is shown at 1.5e12 and hidden at 2.5e12.
            Assert.Equal("- H2 -", Shown(-1.5e12));
            Assert.Equal("- - -", Shown(-2.5e12));
            // Coming back near shows all three again, so hiding undoes itself.
            Assert.Equal("H1 H2 H3", Shown(-5e11));

            // Looking straight at the sun, its glare hides them.
            ScaledCamera.Instance.cam.transform.rotation = Quaternion.LookRotation(new Vector3(1.5e12f, 0, 2e11f));
            // The look direction is S's position minus the camera's: (1e12 + 5e11, 0, 2e11).
            Assert.Equal("- - -", Shown(-5e11));

            // On P's day side the sky fades them by its parts there: the glare counts unless the sun
            // is a singularity (H2) or a noGlareBody (H1).
            game.EnterScene(GameScenes.SPACECENTER);
            SkyFade fade = SkyFade.Instance;
            // H2 and H1 as suns must leave glare out of the alpha, while S adds it. The
            // atmosphere's share is weighted by the 0.5 set in OBSANIX_STAR_FADE.
            foreach (var (sun, glare) in new[] { ("H2", false), ("H1", false), ("S", true) })
            {
                Sun.Instance.sun = FlightGlobals.GetBodyByName(sun);
                game.Frame();
                Assert.True(fade.atmosFade == 1 && fade.dayTimeFade > 0.1f && fade.glareFade > 0.1f);
                Assert.Equal(1 - Mathf.Sqrt(fade.dayTimeFade + (glare ? fade.glareFade : 0) + 0.5f * fade.atmosFade), Alpha(), 5);
            }
            // On its night side, with the sun behind the camera, only the atmosphere's share dims them.
            ScaledCamera.Instance.cam.transform.SetPositionAndRotation(new Vector3(-1e5f, 0, -20100), Quaternion.Euler(0, 180, 0));
            game.Frame();
            // With no day or glare share left, alpha is 1 − √(0.5 × 1) ≈ 0.293.
            Assert.Equal(1 - Mathf.Sqrt(0.5f), Alpha(), 5);

            // on the first unnamed layer from 31 down, which the scaled camera draws
            int layer = Enumerable.Range(0, 32).Last(l => LayerMask.LayerToName(l) == "");
            Assert.All(Chunks("H2"), c => Assert.Equal(layer, c.gameObject.layer));
            Assert.NotEqual(0, ScaledCamera.Instance.cam.cullingMask & 1 << layer);
        }

        [Fact]
        public void NearStarsGlowAndTheGasTurnsTheStars()
        {
            // The camera starts 1.89514e16 = 200 Ly out along x, inside the 1000 Ly disk.
            string cfg = Gal("G", 20000, "renderScale = 10") + Types("G", AB) + "OBSANIX_STAR_GLOW { distance = 60 }\n"
                + "NiftyNebula { name = Gas\n parentName = G }\nCAMERA { scene = FLIGHT\n offset = 1.89514e16, 0, 0 }";
            Child.Run(typeof(DiskTests), nameof(GlowGasChild), Install.Make(cfg, Mods));
        }

        public static void GlowGasChild(Game game)
        {
            game.RunScene(GameScenes.LOADING, 1);
            game.RunScene(GameScenes.FLIGHT, 3);
            // The stars within 60 ly of the camera (200 ly out), as sprites around it.
            double ly = Ly / ScaledSpace.ScaleFactor;
            // ly is one Ly in scaled-space units, and toLy turns a disk-local particle position
            // into Ly through the disk's scale.
            float toLy = (float)(DiskOf("G").transform.localScale.x / ly);
            var near = DiskOf("G").particles.Select(s => s.position * toLy - new Vector3(200, 0, 0))
                .Where(v => v.magnitude < 60).OrderBy(v => v.x).ToList();
            ParticleSystem glow = Object.FindObjectsOfType<ParticleSystem>().Single(p => p.name == "OBSANIXStarGlow");
            // Glow particles are divided by ly as offsets from the camera. Both lists are sorted
            // by x so they pair up star by star, each pair within 1e-3 Ly.
            var drawn = Stars(glow).Select(s => s.position / (float)ly).OrderBy(v => v.x).ToList();
            Assert.NotEmpty(near);
            Assert.Equal(near.Count, drawn.Count);
            for (int i = 0; i < near.Count; i++) Assert.True((near[i] - drawn[i]).magnitude < 1e-3f);
            Assert.True(R(glow).enabled);
            // At 2000 Ly, outside the disk, no star is within 60 Ly.
            Cam(2000 * Ly);
            game.Frame();
            Assert.False(R(glow).enabled);

            // The gas turns: the chunks turn by as much about the disk's axis.
            Object.FindObjectsOfType<Nebula>().Single().settings.rotationSpeed = 3f;
            game.Frame();
            // The expected turn is rotationSpeed times Time.time, in radians about the y axis, and
            // is the same for every chunk.
            Quaternion turn = Quaternion.Euler(0, 3f * Time.time * Mathf.Rad2Deg, 0);
            Assert.True(Chunks("G").All(c => c.transform.localRotation == turn));
            // and the glow stays on the drawn stars.
            Cam(200 * Ly);
            game.Frame();
            // Chunk stars are taken to world space, now through each chunk's rotation.
            var at = Chunks("G").SelectMany(c => Stars(c).Select(s => c.transform.position + c.transform.rotation * s.position * c.transform.localScale.x)).ToList();
            Assert.NotEmpty(Stars(glow));
            // Every glow star, taken back to world space through the glow's transform, must sit
            // within 1e-3 Ly of some rotated chunk star.
            Assert.All(Stars(glow), s => Assert.InRange(at.Min(p => (p - glow.transform.TransformPoint(s.position)).magnitude), 0, 1e-3 * ly));
        }

        static GalacticDiskObject DiskOf(string planet) =>
            Object.FindObjectsOfType<GalacticDiskObject>().Single(d => d.config.planet == planet);

        static ParticleSystem[] Chunks(string planet)
        {
            Transform t = DiskOf(planet).transform;
            // A deactivated chunk is left out, because FindObjectsOfType skips inactive
            // hierarchies.
            return Object.FindObjectsOfType<ParticleSystem>().Where(p => p.transform.parent == t).ToArray();
        }

        static ParticleSystem.Particle[] Stars(ParticleSystem ps)
        {
            var a = new ParticleSystem.Particle[ps.particleCount];
            ps.GetParticles(a);
            return a;
        }

        static ParticleSystemRenderer R(Component c) => c.GetComponent<ParticleSystemRenderer>();
        /// <summary>
        /// This reads sharedMaterial because the material getter would swap in a copy.
        /// </summary>
        static float Alpha() => R(Chunks("H1")[0]).sharedMaterial.GetColor("_Color").a;
        /// <summary>
        /// Type a has r 255 and type b has r 0, so 127 separates them even after the 0.05 jitter.
        /// </summary>
        static bool IsA(ParticleSystem.Particle s) => s.startColor.r > 127;
        /// <summary>
        /// The slot is the number after the first character of the name's second '_'-separated
        /// part.
        /// </summary>
        static int Slot(ParticleSystem c) => int.Parse(c.name.Split('_')[1].Substring(1));
        static string On(string p) => string.Join(" ", Chunks(p).Where(c => R(c).enabled).Select(Slot));

        /// <summary>
        /// x and y are local-space positions turned into scaled space, and y is the height over the
        /// disk plane.
        /// </summary>
        static void Cam(double x, double y = 0) =>
            ScaledCamera.Instance.cam.transform.position = (Vector3)ScaledSpace.LocalToScaledSpace(new Vector3d(x, y, 0));

        // The count of type a is the sum of each star's chance of it, within four sigma.
        static void Mix(IEnumerable<ParticleSystem.Particle> stars, Func<ParticleSystem.Particle, double> chance)
        {
            // Each star is a Bernoulli trial with chance p, so the count's mean is Σp and its
            // variance Σp(1 − p).
            double mean = 0, var = 0;
            int seen = 0;
            foreach (var s in stars)
            {
                double p = chance(s);
                mean += p;
                var += p * (1 - p);
                if (IsA(s)) seen++;
            }
            Assert.InRange(seen, mean - 4 * Math.Sqrt(var), mean + 4 * Math.Sqrt(var));
        }
    }
}
