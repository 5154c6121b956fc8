using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using KSP;
using NiftyNebulae;
using OBSANIX;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using Cells = System.Collections.Generic.Dictionary<(int, int, int), UnityEngine.ParticleSystem.Particle[]>;

namespace Tests
{
    public class StreamTests
    {
        // A galaxy at Gal (the origin), no bulge: T stars, disk scale length H and thickness S, in light years.
        private const double T = 3000000, H = 2000, S = 200, Cell = 100, Load = 150, Glow = 60;
        private static readonly double U = 9.4757e13 / ScaledSpace.ScaleFactor;   // scaled units a light year

        private static string Stream(string extra) => $$"""
            BODY { name = Gal
              position = 0, 0, 0 }
            NiftyNebula { name = Gas
              parentName = Gal }
            OBSANIX_STAR_STREAM { body = Gal
              totalStars = {{T}}
              diskScaleLength = {{H}}
              diskThickness = {{S}}
              diskRadius = 6000
              insideHeight = 1000
              bulgeFraction = 0
              cellSize = {{Cell}}
              loadRadius = {{Load}}
              {{extra}}
              TYPE { name = red
                count = 3
                color = 1, 0.5, 0.4, 1
                maxSize = 0.05 }
              TYPE { name = blue
                count = 1
                maxSize = 0.1 } }
            """;

        [Fact]
        public void GrowsAroundTheCameraHandsOverAndLetsGo()
        {
            Child.Run(typeof(StreamTests), nameof(GrowsAroundTheCameraHandsOverAndLetsGoChild), Install.Make(Stream("") + $$"""
                GalacticDisk { planet = Gal
                  galaxyRadius = 4.7e17
                  starCount = 300 }
                OBSANIX_DISK_STAR_TYPES { planet = Gal
                  TYPE { name = white
                    count = 1
                    maxSize = 1 } }
                OBSANIX_STAR_GLOW { distance = {{Glow}} }
                """, "OBSANIX", "NiftyNebulae", "GalacticDisk"));
        }

        public static void GrowsAroundTheCameraHandsOverAndLetsGoChild(Game game)
        {
            // Started in every scene: the streamer of the scene the camera is in does the work.
            game.RunScene(GameScenes.LOADING, 1);
            game.RunScene(GameScenes.MAINMENU, 1);
            game.EnterScene(GameScenes.TRACKSTATION);
            Vector3d at = Cam(new Vector3d(3010, 10, 20));
            Cells first = Grown(game, at, 1);
            Assert.True(StarStreamer.TakesOver("Gal"));
            ParticleSystemRenderer[] chunks = Renderers("OBSANIXStarChunk");
            Assert.NotEmpty(chunks);
            Assert.All(chunks, r => Assert.False(r.enabled));
            // The glow holds every star within its distance of the camera.
            ParticleSystemRenderer glow = Renderers("OBSANIXStarGlow").Single(r => r.enabled);
            int near = first.Sum(c => c.Value.Count(p => (Centre(c.Key) + (Vector3d)p.position / U - at).magnitude < Glow));
            Assert.Equal(near, glow.GetComponent<ParticleSystem>().particleCount);
            // Far off, the cells are dropped; back again, they are built with the same stars.
            Grown(game, Cam(at + new Vector3d(1000, 0, 0)), 1);
            Assert.Empty(first.Keys.Intersect(Live().Keys));
            Cells again = Grown(game, Cam(at), 1);
            foreach (var c in first) Assert.Equal(c.Value, again[c.Key]);
            // Above the disk: the cells hide and the Galactic Disk shows again.
            Cam(new Vector3d(3010, 2000, 20));
            game.Frame();
            game.Frame();
            Assert.False(StarStreamer.TakesOver("Gal"));
            Assert.NotEmpty(Renderers("OBSANIXStarCell"));
            Assert.All(Renderers("OBSANIXStarCell"), r => Assert.False(r.enabled));
            Assert.All(chunks, r => Assert.True(r.enabled));
        }

        [Fact]
        public void TiltedByTheGalaxyTextureLoadedBadShapeIgnored()
        {
            string gameData = Install.Make(Stream("texture = OBSANIX/dot.png\nshapeScale = 1, 0, 1") + """
                OBSANIX_GALAXY { kspParentBody = Gal
                  inclination = 90, 0, 0 }
                """, "OBSANIX", "NiftyNebulae");
            // A PNG's signature and header, of a 3 x 5 image.
            File.WriteAllBytes(Path.Combine(gameData, "OBSANIX", "dot.png"),
                new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 3, 0, 0, 0, 5 });
            string log = Child.Run(typeof(StreamTests), nameof(TiltedByTheGalaxyChild), gameData);
            Assert.Contains("star streamer: Gal takes its tilt from the KGSGS galaxy", log);
            Assert.Contains("[WRN] [NSAFK] star streamer: shapeScale must be above 0", log);
        }

        // Turned 90° about x, the disk stands in the x-y plane; the gas turned a quarter about y carries it to the y-z plane.
        public static void TiltedByTheGalaxyChild(Game game)
        {
            Turned(game, 2, 0);
            Texture2D tex = Renderers("OBSANIXStarCell")[0].sharedMaterial.mainTexture;
            Assert.Equal((3, 5), (tex.width, tex.height));
        }

        [Fact]
        public void TiltedByItsOwnTiltTurnsWithTheGas()
        {
            string log = Child.Run(typeof(StreamTests), nameof(TiltedByItsOwnTiltTurnsWithTheGasChild),
                Install.Make(Stream("tiltX = 90\ntexture = OBSANIX/none.png"), "OBSANIX", "NiftyNebulae"));
            Assert.Contains("[ERR] [NSAFK] star streamer: could not load", log);
        }

        // tiltX 90 stands the disk in the x-y plane; the gas turned a quarter about y carries it to the y-z plane.
        public static void TiltedByItsOwnTiltTurnsWithTheGasChild(Game game) { Turned(game, 2, 0); }

        private static void Turned(Game game, int axis, int turnedAxis)
        {
            game.RunScene(GameScenes.LOADING, 1);
            game.EnterScene(GameScenes.TRACKSTATION);
            Vector3d at = Cam(new Vector3d(10, 3010, 20));
            Grown(game, at, axis);
            Nebula gas = Object.FindObjectsOfType<Nebula>().Single();
            gas.enabled = false;
            gas.material.SetFloat("_Rotation", (float)(Math.PI / 2));
            game.Frame();
            Grown(game, at, turnedAxis);
        }

        // Waits for the cells within the load radius and half a cell's diagonal of the camera; each holds
        // density × volume stars, rounded either way, for a disk about the given axis.
        private static Cells Grown(Game game, Vector3d cam, int axis)
        {
            var want = new HashSet<(int, int, int)>();
            int span = (int)(Load / Cell) + 2;
            var (cx, cy, cz) = Index(cam);
            for (int x = cx - span; x <= cx + span; x++)
                for (int y = cy - span; y <= cy + span; y++)
                    for (int z = cz - span; z <= cz + span; z++)
                        if ((Centre((x, y, z)) - cam).magnitude <= Load + Cell * 0.87) want.Add((x, y, z));
            for (int i = 0; i < 3000 && !want.SetEquals(Live().Keys); i++)
            {
                game.Frame();
                Thread.Sleep(1);
            }
            Cells cells = Live();
            Assert.Equal(want.Order(), cells.Keys.Order());
            foreach (var c in cells)
            {
                Vector3d p = Centre(c.Key);
                double h = axis == 0 ? p.x : axis == 1 ? p.y : p.z, r = Math.Sqrt(p.x * p.x + p.y * p.y + p.z * p.z - h * h);
                double expected = T / (2 * Math.PI * H * H) * Math.Exp(-r / H) * Math.Exp(-h * h / (2 * S * S))
                    / (Math.Sqrt(2 * Math.PI) * S) * Cell * Cell * Cell;
                Assert.InRange(c.Value.Length - expected, -1, 1);
            }
            return cells;
        }

        private static Cells Live() =>
            Object.FindObjectsOfType<ParticleSystem>().Where(s => s.gameObject.name == "OBSANIXStarCell").ToDictionary(
                s => Index((Vector3d)s.transform.position / U),
                s => { var a = new ParticleSystem.Particle[s.particleCount]; s.GetParticles(a); return a; });

        private static ParticleSystemRenderer[] Renderers(string name) =>
            Object.FindObjectsOfType<ParticleSystemRenderer>().Where(r => r.gameObject.name.StartsWith(name)).ToArray();

        // Puts the scaled camera at a point in light years from Gal; gives where it stands, in floats.
        private static Vector3d Cam(Vector3d ly)
        {
            Transform t = ScaledCamera.Instance.cam.transform;
            t.position = ly * U;
            return (Vector3d)t.position / U;
        }

        private static (int, int, int) Index(Vector3d ly) =>
            ((int)Math.Floor(ly.x / Cell), (int)Math.Floor(ly.y / Cell), (int)Math.Floor(ly.z / Cell));

        private static Vector3d Centre((int x, int y, int z) i) => new Vector3d(i.x + 0.5, i.y + 0.5, i.z + 0.5) * Cell;
    }
}
