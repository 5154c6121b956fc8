/*
 * Streams a procedural star field around the scaled-space camera while it sits inside a configured
 * galaxy. Settings are read once from OBSANIX_STAR_STREAM nodes. Each frame, LateUpdate moves
 * finished jobs from the background thread into each galaxy's waiting list. Step then finds the
 * camera's cell in light years, plans which cells to keep and build, queues missing keys for the
 * single worker thread, and uploads finished buffers as paused particle systems within a time
 * budget. Jobs pass through the jobs queue under jobLock and back through the lock-free results
 * queue, and particle buffers come from a pool under its own lock. Just before the scaled camera
 * draws, OnCamPreCull re-places every cell on the body and switches renderers to match each cell's
 * want flag.
 */
using KSP.UI.Screens;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;

namespace OBSANIX
{
    /// <summary>
    /// Three dimensions' stars, grown where you are and handed over.
    ///
    /// From outside, a galaxy is a glowing body on the sky. Going inside, the
    /// stars appear around you: the volume is cut into cells, each cell's stars
    /// are made from the same density rule and the same seed every time, and a
    /// cell lives as long as the camera is near it.
    ///
    /// Generating is per cell and happens on a worker thread. The main thread
    /// turns a finished cell into a particle system and nothing else, with an
    /// upload budget so a row of cells finishing together does not stall a
    /// frame.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public class StarStreamer : MonoBehaviour
    {
        /// <summary>True while a body's own star-field is showing, so the
        /// system's printed dots step aside.</summary>
        public static bool TakesOver(string body)
        {
            // The set holds a body only while its Live is handed over. It is emptied in the main
            // menu, the editor and on destroy.
            return body != null && inside.Contains(body);
        }
        /// <summary>
        /// Dividing a local-space distance by this gives light years, and Ly /
        /// ScaledSpace.ScaleFactor gives the scaled-space units per light year used to place cells
        /// and the glow.
        /// </summary>
        const double Ly = 9.4757e13;
        /// <summary>
        /// Caps the jobs queued or running for one galaxy. Feed stops adding at this count, and
        /// CollectResults lowers it as each result comes back, even a stale one.
        /// </summary>
        const int MaxInFlight = 16;

        /// <summary>
        /// A star type from a TYPE node. share is its weight among the types. minD..maxD is a size
        /// range that Generate divides by the scale factor. minB..maxB is the alpha range.
        /// </summary>
        class SType
        {
            public string name;
            public double share;
            public double minD, maxD;
            public Color color;
            public float minB, maxB;        // alpha sets its brightness
            public SType() { color = Color.white; minB = maxB = 1f; }
        }

        /// <summary>
        /// Settings for one galaxy, in light years and degrees. total is the star count that the
        /// density integrates to, split between bulge, ring and disc by bulgeF, ringF and the
        /// remainder.
        /// </summary>
        class Galaxy
        {
            public string body;
            public double total = 80e6;
            public double h = 6332, rMax = 60000, sigma = 515, bulgeF = 0.01;
            public double bx = 950, by = 611, bz = 950;
            /// <summary>
            /// Stored row-major with column j holding the inverse of axis j, so ToGalaxy's product
            /// equals the inverse rotation applied to the point; it stays null when the frame has
            /// no tilt.
            /// </summary>
            public double[] inv;                 // the KGSGS galaxy's own tilt
            public double tiltX, turnY, tiltZ;
            public int armCount;
            public double armPhase;
            public double ringF, ringR;          // a ring is its own thing: a radius, not a slope
            /// <summary>
            /// Sum of every accepted type's share; Generate draws a uniform value below it to pick
            /// a type.
            /// </summary>
            public double typeTotal;
            public string texture;
            public List<SType> types = new List<SType>();
            public int seed = 1;
            /// <summary>
            /// cell is the edge of a cubic cell, load the radius within which cells are built and
            /// faded, and insideHeight the half-thickness about the plane that still counts as
            /// inside.
            /// </summary>
            public double cell = 200, load = 600, insideHeight = 5000;
            public float minScreen = 0.0012f, maxScreen = 0.006f;
            public bool takeOver = true;
            /// <summary>
            /// Milliseconds Upload may spend per frame, although the first waiting job always goes
            /// through.
            /// </summary>
            public double uploadBudget = 3;
            /// <summary>
            /// Seconds of smoothed camera velocity added to the aim point that Plan ranks cells by.
            /// </summary>
            public double lookAhead = 0.5;
            public double sx = 1, sy = 1, sz = 1, ringW = 1000, ringT = 500;
            public double armPitch = 15, armWidth = 20, armContrast = 0.7, armStart = 1000;
        }

        static List<Galaxy> galaxies;

        static readonly HashSet<string> inside = new HashSet<string>();
        /// <summary>
        /// Guards jobs only; the worker and Feed both take it, and OnDestroy takes it while
        /// pruning.
        /// </summary>
        static readonly object jobLock = new object();
        static readonly Queue<Job> jobs = new Queue<Job>();
        /// <summary>
        /// Concurrent, so the worker can enqueue without the main thread taking jobLock to drain
        /// it.
        /// </summary>
        static readonly ConcurrentQueue<Job> results = new ConcurrentQueue<Job>();
        /// <summary>
        /// Set by Feed after queuing; the worker also wakes on its own every 200 ms.
        /// </summary>
        static readonly AutoResetEvent wake = new AutoResetEvent(false);

        /// <summary>
        /// One cubic cell's particle system, plus its particle positions and colours for the glow.
        /// A cell with no stars never gets a GameObject. capacity mirrors the system's
        /// maxParticles, and alphaSet of -1 forces the first property-block write.
        /// </summary>
        class Cell
        {
            public GameObject go;
            public ParticleSystem ps;
            public ParticleSystemRenderer r;
            public Vector3d centreLy, centreUnits;
            public int count;
            public int capacity;
            public Vector3[] gPos;     // kept for the glow, so inside it lights the cloud
            public Color32[] gCol;
            /// <summary>
            /// Written by Step from the fade; OnCamPreCull turns the renderer on or off to match
            /// it.
            /// </summary>
            public bool want;
            public float alphaSet = -1f;
        }

        /// <summary>
        /// One cell's request. key picks the cell; unitPerLy and scale freeze the scaled-space
        /// conversion at queue time; gen and rot freeze the gas angle. The worker fills buf and
        /// count.
        /// </summary>
        class Job
        {
            public Live L;
            public long key;
            public double unitPerLy, scale;
            public ParticleSystem.Particle[] buf;
            public int count;
            public int gen;
            public double rot;
        }

        /// <summary>
        /// Runtime state of one galaxy, made once per configured galaxy on this component's first
        /// active frame.
        /// </summary>
        class Live
        {
            public Galaxy g;
            public GameObject root;
            public Material mat;
            public readonly Dictionary<long, Cell> cells = new Dictionary<long, Cell>();
            public int inFlight;
            public CelestialBody bodyRef;            // kept for the pre-cull pass
            public StarGlow glow;                    // the same stars as a light, so inside them they light the sky too
            public Vector3d glowAt;
            public NiftyNebulae.Nebula neb;          // its gas, whose rotation carries the stars it made
            public float nextNebLook;
            public double gasRot;
            /// <summary>
            /// Raised by GasTurn; results carrying an older value are thrown away in Upload.
            /// </summary>
            public int gen;
            public Vector3d bodyScaled;              // where the galaxy is, for the pre-cull pass
            public bool handedOver;
            /// <summary>
            /// toBuild holds keys in the order to queue, pending holds keys queued but not yet
            /// uploaded, and keep holds every key within the hold distance at the last Plan.
            /// </summary>
            public readonly List<long> toBuild = new List<long>();
            public readonly HashSet<long> pending = new HashSet<long>();
            public readonly HashSet<long> keep = new HashSet<long>();
            /// <summary>
            /// Released cells with GameObjects, reused by MakeCell before a new one is created.
            /// </summary>
            public readonly Stack<Cell> pool = new Stack<Cell>();
            /// <summary>
            /// MinValue never equals a real key, so the next Step always plans.
            /// </summary>
            public long camCell = long.MinValue;
            public float nextPlan;                   // two seconds, not per frame
            public Vector3d lastCamLy, vel;          // look ahead to where the camera is going
            public bool hasLast;
            /// <summary>
            /// Scratch lists cleared and refilled by Plan to avoid allocating each time.
            /// </summary>
            public readonly List<KeyValuePair<double, long>> order = new List<KeyValuePair<double, long>>();
            public readonly List<long> drop = new List<long>();
            public readonly List<Job> waiting = new List<Job>();
        }

        // A pool of particle buffers, shared between galaxies and the worker,
        // hence the lock. Sizes are powers of two so returned buffers fit the
        // next cell.
        static readonly Dictionary<int, Stack<ParticleSystem.Particle[]>> bufPool =
            new Dictionary<int, Stack<ParticleSystem.Particle[]>>();

        /// <summary>
        /// Per component instance; jobs whose Live is not in this list are treated as belonging to
        /// a destroyed instance.
        /// </summary>
        readonly List<Live> live = new List<Live>();
        float sky = 1f;              // how much of the galaxy's glow shows, for the stars that are there
        MaterialPropertyBlock mpb;

        // ----- settings ------------------------------------------------------

        static void LoadSettings()
        {
            // Each call replaces the list. A node is skipped when it has no body, when no type has
            // a positive count and maxSize, or when its cell size or load radius is zero or less.
            galaxies = new List<Galaxy>();
            foreach (ConfigNode n in GameDatabase.Instance.GetConfigNodes("OBSANIX_STAR_STREAM"))
            {
                Galaxy g = new Galaxy();
                g.body = n.GetValue("body");
                g.texture = n.GetValue("texture");
                if (string.IsNullOrEmpty(g.body)) continue;

                // TryGetValue leaves the field's default in place when the key is absent or does
                // not parse.
                n.TryGetValue("totalStars", ref g.total);
                n.TryGetValue("seed", ref g.seed);
                n.TryGetValue("diskScaleLength", ref g.h);
                n.TryGetValue("diskRadius", ref g.rMax);
                n.TryGetValue("diskThickness", ref g.sigma);
                n.TryGetValue("bulgeFraction", ref g.bulgeF);
                string bv = n.GetValue("bulgeSize");
                if (!string.IsNullOrEmpty(bv))
                {
                    // Fewer than three comma-separated parts leave the defaults; each part goes
                    // through D.
                    string[] s = bv.Split(','); if (s.Length >= 3) { g.bx = D(s[0]); g.by = D(s[1]); g.bz = D(s[2]); }
                }

                // A galaxy whose frame is tilted takes that tilt for its stars too.
                UnityEngine.Quaternion gt;
                // Frames within 0.05 degrees of identity are treated as untilted, so g.inv stays
                // null and ToGalaxy skips the matrix.
                if (GalaxyFrame.TryGet(g.body, out gt) && UnityEngine.Quaternion.Angle(gt, UnityEngine.Quaternion.identity) > 0.05f)
                {
                    UnityEngine.Quaternion inv = UnityEngine.Quaternion.Inverse(gt);
                    UnityEngine.Vector3 a = inv * UnityEngine.Vector3.right, b = inv * UnityEngine.Vector3.up, c = inv * UnityEngine.Vector3.forward;
                    g.inv = new double[] { a.x, b.x, c.x, a.y, b.y, c.y, a.z, b.z, c.z };
                    UnityEngine.Debug.Log("[NSAFK] star streamer: " + g.body + " takes its tilt from the KGSGS galaxy");
                }

                n.TryGetValue("tiltX", ref g.tiltX);
                n.TryGetValue("turnY", ref g.turnY);
                n.TryGetValue("tiltZ", ref g.tiltZ);
                n.TryGetValue("ringFraction", ref g.ringF);
                n.TryGetValue("ringRadius", ref g.ringR);
                n.TryGetValue("ringWidth", ref g.ringW);
                n.TryGetValue("ringThickness", ref g.ringT);
                string ssv = n.GetValue("shapeScale");
                // A non-positive axis resets all three axes to 1, because ToGalaxy and Density
                // divide by them.
                if (!string.IsNullOrEmpty(ssv)) { string[] s = ssv.Split(','); if (s.Length >= 3) { g.sx = D(s[0]); g.sy = D(s[1]); g.sz = D(s[2]); } if (g.sx <= 0 || g.sy <= 0 || g.sz <= 0) { g.sx = g.sy = g.sz = 1; UnityEngine.Debug.LogWarning("[NSAFK] star streamer: shapeScale must be above 0 -- ignored"); } }
                n.TryGetValue("cellSize", ref g.cell);
                n.TryGetValue("loadRadius", ref g.load);
                n.TryGetValue("minScreenSize", ref g.minScreen);
                n.TryGetValue("maxScreenSize", ref g.maxScreen);
                n.TryGetValue("takeOverInside", ref g.takeOver);
                n.TryGetValue("insideHeight", ref g.insideHeight);
                n.TryGetValue("uploadBudget", ref g.uploadBudget);
                n.TryGetValue("lookAhead", ref g.lookAhead);
                n.TryGetValue("armCount", ref g.armCount);
                n.TryGetValue("armPitch", ref g.armPitch);
                n.TryGetValue("armWidth", ref g.armWidth);
                n.TryGetValue("armContrast", ref g.armContrast);
                n.TryGetValue("armStart", ref g.armStart);
                n.TryGetValue("armPhase", ref g.armPhase);

                foreach (ConfigNode tn in n.GetNodes("TYPE"))
                {
                    SType t = new SType();
                    t.name = tn.GetValue("name");
                    tn.TryGetValue("count", ref t.share);
                    tn.TryGetValue("color", ref t.color);
                    tn.TryGetValue("minSize", ref t.minD);
                    tn.TryGetValue("maxSize", ref t.maxD);
                    tn.TryGetValue("minBrightness", ref t.minB);
                    tn.TryGetValue("maxBrightness", ref t.maxB);
                    // A rejected type adds nothing to typeTotal, so the remaining shares are
                    // picked as if it were never there.
                    if (t.share <= 0 || t.maxD <= 0) continue;
                    g.types.Add(t);
                    g.typeTotal += t.share;
                }

                // A galaxy with no usable type would have nothing for Generate to pick, so it is
                // dropped.
                if (g.types.Count == 0) continue;
                if (g.cell <= 0 || g.load <= 0) continue;
                galaxies.Add(g);
                UnityEngine.Debug.Log(string.Format(CultureInfo.InvariantCulture,
                    "[NSAFK] star streamer for {0}: {1:N0} stars, {2} ly cells, loaded within {3} ly",
                    g.body, g.total, g.cell, g.load));
            }
        }

        /// <summary>
        /// Invariant culture, so a decimal point parses the same in every locale.
        /// </summary>
        static double D(string s) { return double.Parse(s.Trim(), CultureInfo.InvariantCulture); }

        /// <summary>
        /// The spiral arms as a factor on the disc's density: cells where the
        /// arms run are denser. Positions do not move.
        /// </summary>
        static double Arms(Galaxy g, double x, double z, double r)
        {
            // Returns 1, leaving the disc untouched, with no arms, zero contrast, or on the axis
            // where the angle is undefined.
            if (g.armCount <= 0 || g.armContrast <= 0 || r <= 1e-6) return 1;
            double th = Math.Atan2(z, x);
            // Cotangent of the pitch. The arm angle grows by k for each e-fold of radius, so at 15
            // degrees k is about 3.73.
            double k = 1.0 / Math.Tan(g.armPitch * Math.PI / 180);
            double w = g.armWidth * Math.PI / 180;
            double hi = 0;
            for (int a = 0; a < g.armCount; a++)
            {
                // Inside armStart the log term is 0, so arms there are straight radial bands at
                // their phase angle. Beyond armStart each arm winds by log(r / armStart) times k.
                double fromArm = th - (g.armPhase * Math.PI / 180 + 2 * Math.PI * a / g.armCount + Math.Log(Math.Max(r, g.armStart) / g.armStart) * k);
                // IEEERemainder folds the difference into -pi..pi, so each arm is measured from
                // its nearest winding.
                double dd = Math.IEEERemainder(fromArm, 2 * Math.PI);
                // Takes the nearest arm's weight rather than a sum, so overlapping arms never
                // exceed 1.
                hi = Math.Max(hi, Math.Exp(-dd * dd / (w * w)));
            }
            // Renormalised by the mean, so the total star count stays what the
            // file says: contrast moves stars between the arms and the gaps, not
            // in or out. The mean of a Gaussian band on angle is the width's own
            // fraction of a period, clamped when the bands run into each other
            // on a tight spiral.
            double mean = Math.Min(1, g.armCount * w * Math.Sqrt(Math.PI) / (2 * Math.PI));
            // Example: 2 arms of 20 degrees at contrast 0.7 give a mean of about 0.197 and a norm
            // of about 0.438. On an arm the factor is about 2.28, and far from every arm about
            // 0.685.
            double norm = (1 - g.armContrast) + g.armContrast * mean;
            return ((1 - g.armContrast) + g.armContrast * hi) / norm;
        }

        /// <summary>
        /// Stars per cubic light year at a point in the galaxy's own frame: a
        /// ring, an exponential disc with its arms, and a bulge.
        /// </summary>
        static double GalaxyDensity(Galaxy g, double x, double y, double z)
        {
            // discF is what the bulge and ring leave; when they sum to 1 or more the disc adds
            // nothing.
            double r = Math.Sqrt(x * x + z * z), rho = 0;
            double discF = 1.0 - g.bulgeF - g.ringF;

            if (g.ringF > 0 && g.ringR > 0)
            {
                double rw = g.ringW, rt = g.ringT, R = g.ringR;
                // m0 is the integral over r from 0 of r times the ring's radial Gaussian.
                // Multiplied by 2 pi around and by the vertical Gaussian's integral, it gives
                // peak, so the ring holds total times ringF stars.
                double m0 = rw * rw * Math.Exp(-R * R / (2 * rw * rw))
                          + R * rw * Math.Sqrt(Math.PI / 2) * (1 + Erf(R / (rw * Math.Sqrt(2))));
                double peak = 2 * Math.PI * m0 * Math.Sqrt(2 * Math.PI) * rt;
                double t = r - R;
                rho += g.total * g.ringF / peak * Math.Exp(-t * t / (2 * rw * rw))
                                                * Math.Exp(-(y * y) / (2 * rt * rt));
            }
            if (r <= g.rMax && discF > 0)
            {
                // An exponential surface density times a normalised vertical Gaussian, which
                // integrates to total times discF over an unbounded disc. Cutting at rMax drops
                // the part beyond it.
                rho += g.total * discF / (2 * Math.PI * g.h * g.h)
                     * Math.Exp(-r / g.h) * Math.Exp(-(y * y) / (2 * g.sigma * g.sigma))
                     / (Math.Sqrt(2 * Math.PI) * g.sigma) * Arms(g, x, z, r);
            }
            if (g.bulgeF > 0)
            {
                // A triaxial Gaussian normalised to total times bulgeF, with no radial cut.
                rho += g.total * g.bulgeF / (Math.Pow(2 * Math.PI, 1.5) * g.bx * g.by * g.bz)
                     * Math.Exp(-(x * x / (2 * g.bx * g.bx) + y * y / (2 * g.by * g.by) + z * z / (2 * g.bz * g.bz)));
            }
            return rho;
        }

        // From the frame the cells are laid out in to the galaxy's own: the
        // gas's turn, the frame's tilt, the shape's scale, then the file's turns.
        static Vector3d ToGalaxy(Galaxy g, double x, double y, double z, double gasRot)
        {
            if (gasRot != 0) // the gas was carried here last, so it goes back before the galaxy is recreated
            {
                // Turns in the x-z plane by gasRot, which Math.Cos and Math.Sin take as radians.
                double cR = Math.Cos(gasRot), sR = Math.Sin(gasRot);
                double rx = cR * x - sR * z, rz = sR * x + cR * z;
                x = rx; z = rz;
            }
            if (g.inv != null)
            {
                double[] m = g.inv;
                double rx = m[0] * x + m[1] * y + m[2] * z;
                double ry = m[3] * x + m[4] * y + m[5] * z;
                double rz = m[6] * x + m[7] * y + m[8] * z;
                x = rx; y = ry; z = rz;
            }
            // The shape's stretch is undone before the file's turns. Changing the order of these
            // steps changes where every density peak lands.
            x /= g.sx; y /= g.sy; z /= g.sz;
            if (g.turnY != 0)
            {
                double a = g.turnY * Math.PI / 180, cc = Math.Cos(a), ss = Math.Sin(a);
                double rx = cc * x - ss * z, rz = ss * x + cc * z;
                x = rx; z = rz;
            }
            if (g.tiltX != 0)
            {
                double a = g.tiltX * Math.PI / 180, cc = Math.Cos(a), ss = Math.Sin(a);
                double ry = cc * y - ss * z, rz = ss * y + cc * z;
                y = ry; z = rz;
            }
            if (g.tiltZ != 0)
            {
                double a = g.tiltZ * Math.PI / 180, cc = Math.Cos(a), ss = Math.Sin(a);
                double rx = cc * x - ss * y, ry = ss * x + cc * y;
                x = rx; y = ry;
            }
            return new Vector3d(x, y, z);
        }

        /// <summary>
        /// Dividing by sx*sy*sz keeps the star count fixed when the shape is stretched: the same
        /// stars spread over a volume that many times larger.
        /// </summary>
        static double Density(Galaxy g, double x, double y, double z, double gasRot)
        {
            Vector3d p = ToGalaxy(g, x, y, z, gasRot);
            return GalaxyDensity(g, p.x, p.y, p.z) / (g.sx * g.sy * g.sz);
        }

        /// <summary>
        /// Polynomial approximation evaluated on |x| and given x's sign back, since erf is odd.
        /// GalaxyDensity uses it only for the ring's normaliser.
        /// </summary>
        static double Erf(double x)
        {
            double sgn = x < 0 ? -1 : 1; x = Math.Abs(x);
            double t = 1 / (1 + 0.3275911 * x);
            double y = 1 - (((((1.061405429 * t - 1.453152027) * t) + 1.421413741) * t - 0.284496736) * t + 0.254829592) * t * Math.Exp(-x * x);
            return sgn * y;
        }

        static long Key(int ix, int iy, int iz)
        {
            // Each index plus 2^20 fills 21 bits, so indices from -1048576 to 1048575 give
            // distinct keys. For example, (-1, 0, 2) packs as 1048575, 1048576 and 1048578. Unkey
            // reverses this by masking 21 bits.
            return ((long)(ix + 1048576) << 42) | ((long)(iy + 1048576) << 21) | (long)(iz + 1048576);
        }

        static void Unkey(long k, out int ix, out int iy, out int iz)
        {
            ix = (int)((k >> 42) & 0x1FFFFF) - 1048576;
            iy = (int)((k >> 21) & 0x1FFFFF) - 1048576;
            iz = (int)(k & 0x1FFFFF) - 1048576;
        }

        static Vector3d Centre(Galaxy g, long k)
        {
            int ix, iy, iz; Unkey(k, out ix, out iy, out iz);
            // Cell ix covers ix*cell up to (ix+1)*cell, so with a 200 ly cell, index -1 is centred
            // on -100.
            return new Vector3d((ix + 0.5) * g.cell, (iy + 0.5) * g.cell, (iz + 0.5) * g.cell);
        }

        static int CellSeed(int seed, int ix, int iy, int iz)
        {
            // Integer arithmetic wraps unchecked, so every seed and index gives a value. The same
            // seed and cell always give the same Random, and so the same stars, each time a cell
            // is rebuilt.
            return (((seed * 73856093 ^ ix * 19349663) * 16777619 ^ iy * 83492791) * 16777619 ^ iz * 50331653) * 16777619;
        }

        // ----- the worker -----------------------------------------------------

        static Thread worker;

        /// <summary>
        /// Every scene makes a new instance, but StartWorker runs the thread only once per process.
        /// </summary>
        void Start() { StartWorker(); }

        static void StartWorker()
        {
            // The thread is static and never stopped, so one worker serves every instance and
            // every scene.
            if (worker != null) return;
            worker = new Thread(WorkerLoop);
            // A background thread does not keep the process alive when the game exits.
            worker.IsBackground = true;
            worker.Name = "NSAFK star streamer";
            worker.Start();
        }

        /// <summary>
        /// Takes one job at a time under jobLock. When the queue is empty, it waits on wake for up
        /// to 200 ms, so a missed signal costs at most that delay. A failed job returns its buffer
        /// and goes back with count 0, so the main thread still lowers inFlight.
        /// </summary>
        static void WorkerLoop()
        {
            while (true)
            {
                Job j = null;
                lock (jobLock) { if (jobs.Count > 0) j = jobs.Dequeue(); }
                if (j == null) { wake.WaitOne(200); continue; }
                try { Generate(j); }
                catch (Exception e) { UnityEngine.Debug.LogError("[NSAFK] star streamer worker: " + e.Message); PutBuf(j.buf); j.buf = null; j.count = 0; }
                results.Enqueue(j);
            }
        }

        static void Generate(Job j)
        {
            Galaxy g = j.L.g;
            int ix, iy, iz; Unkey(j.key, out ix, out iy, out iz);
            Vector3d c = Centre(g, j.key);
            System.Random r = new System.Random(CellSeed(g.seed, ix, iy, iz));

            // Expected stars come from the density at the cell's centre times its volume, so stars
            // inside one cell are uniform. Example: 3.4 expected gives 3 stars, or 4 when the next
            // draw is below 0.4.
            double want = Density(g, c.x, c.y, c.z, j.rot) * g.cell * g.cell * g.cell;
            int n = (int)Math.Floor(want);
            if (r.NextDouble() < want - n) n++;
            j.count = Math.Max(0, n);
            if (j.count == 0) return;

            // One cell edge in scaled units. Positions fall within half an edge of the particle
            // system's origin, which PlaceCells puts at the cell's centre.
            double unit = g.cell * j.unitPerLy;
            ParticleSystem.Particle[] buf = GetBuf(j.count);
            // The order of draws from r is fixed per star; reordering them would change every
            // cell's stars for the same seed.
            for (int i = 0; i < j.count; i++)
            {
                double v = r.NextDouble() * g.typeTotal;
                // Shares are subtracted until v reaches 0 or below, and the last type takes any
                // rounding remainder. Example: shares 3 and 1 with v = 3.5 leave 0.5 after the
                // first, so the second type is picked.
                int ti = 0;
                while (ti < g.types.Count - 1 && (v -= g.types[ti].share) > 0) ti++;
                SType t = g.types[ti];

                Color col = t.color;
                col.a = t.minB + (t.maxB - t.minB) * (float)r.NextDouble();
                ParticleSystem.Particle p = new ParticleSystem.Particle();
                p.position = new Vector3((float)((r.NextDouble() - 0.5) * unit),
                                         (float)((r.NextDouble() - 0.5) * unit),
                                         (float)((r.NextDouble() - 0.5) * unit));
                // Sizes are divided by the job's scale factor, like every other length placed in
                // scaled space.
                p.startSize = (float)((t.minD + (t.maxD - t.minD) * r.NextDouble()) / j.scale);
                p.startColor = col;
                // A huge lifetime, together with the Pause in MakeCell, keeps the stars from
                // expiring.
                p.startLifetime = p.remainingLifetime = 1e9f;
                buf[i] = p;
            }
            j.buf = buf;
        }

        // Sizes are rounded up to a power of two from 64, so a returned buffer
        // fits the next cell; each size keeps at most 24 spare.
        static ParticleSystem.Particle[] GetBuf(int count)
        {
            // Rounds up to a power of two from 64, so 100 stars take a 128-slot buffer. Generate
            // never asks for 0.
            int size = 64;
            while (size < count) size <<= 1;
            lock (bufPool)
            {
                Stack<ParticleSystem.Particle[]> stack;
                if (bufPool.TryGetValue(size, out stack) && stack.Count > 0) return stack.Pop();
            }
            return new ParticleSystem.Particle[size];
        }

        static void PutBuf(ParticleSystem.Particle[] buf)
        {
            if (buf == null) return;
            lock (bufPool)
            {
                Stack<ParticleSystem.Particle[]> stack;
                if (!bufPool.TryGetValue(buf.Length, out stack))
                    bufPool[buf.Length] = stack = new Stack<ParticleSystem.Particle[]>();
                // Beyond 24 spares for a size, a returned buffer is left for the garbage
                // collector.
                if (stack.Count < 24) stack.Push(buf);
            }
        }

        // ----- the main thread ------------------------------------------------

        void LateUpdate()
        {
            // galaxies is static, so settings are read once per process, on the first frame after
            // the loading scene.
            if (galaxies == null)
            {
                if (HighLogic.LoadedScene == GameScenes.LOADING) return;
                LoadSettings();
                StarGlow.Load();
            }
            if (galaxies.Count == 0) return;
            // Clearing inside here lets the system's own dots show again in scenes that stream no
            // stars.
            if (HighLogic.LoadedScene == GameScenes.MAINMENU || HighLogic.LoadedScene == GameScenes.EDITOR)
            {
                inside.Clear();
                return;
            }
            // Only the scaled-space camera is used; frames without one do nothing.
            Camera cam = ScaledCamera.Instance != null ? ScaledCamera.Instance.cam : null;
            if (cam == null) return;

            sky = DiskStarColors.SkyVisibility();
            // Built once per component instance, one Live per configured galaxy.
            if (live.Count == 0)
                foreach (Galaxy g in galaxies) live.Add(new Live { g = g });

            // Results are collected before stepping, so a job finished since the last frame can
            // upload in this one.
            CollectResults();
            foreach (Live L in live) Step(L, cam);
        }

        void CollectResults()
        {
            Job j;
            while (results.TryDequeue(out j))
            {
                // A job from a destroyed instance still holds a pooled buffer, so it is returned
                // here.
                if (!live.Contains(j.L)) { PutBuf(j.buf); continue; }
                j.L.inFlight--;
                j.L.waiting.Add(j);
            }
        }

        void Step(Live L, Camera cam)
        {
            Galaxy g = L.g;
            CelestialBody body = FlightGlobals.GetBodyByName(g.body);
            if (body == null || body.scaledBody == null) return;

            // The root and material are made lazily on the first step with a body; every cell of
            // this galaxy shares the material.
            if (L.root == null)
            {
                L.root = new GameObject("OBSANIXStarStream_" + g.body) { layer = 10 };
                L.mat = MakeMaterial(g.texture);
            }
            L.bodyRef = body;
            L.bodyScaled = ScaledSpace.LocalToScaledSpace(body.position);
            GasTurn(L, body);

            // The camera's offset from the body in scaled space, turned back out of
            // GalaxyFrame.Turn and converted to light years. Cells are keyed in this frame;
            // ToGalaxy is used only for the inside test.
            Vector3d camLy = QuaternionD.Inverse(GalaxyFrame.Turn) * ((Vector3d)cam.transform.position - L.bodyScaled) * (ScaledSpace.ScaleFactor / Ly);
            Vector3d local = ToGalaxy(g, camLy.x, camLy.y, camLy.z, L.gasRot);
            // Inside means a cylinder of radius rMax and half-height insideHeight in the galaxy's
            // own frame.
            bool isInside = Math.Sqrt(local.x * local.x + local.z * local.z) <= g.rMax && Math.Abs(local.y) <= g.insideHeight;

            float dt = Time.unscaledDeltaTime;
            if (L.hasLast && dt > 0.0001f)
            {
                // Speed in light years per second. A speed above rMax is treated as a jump and
                // zeroed.
                Vector3d v = (camLy - L.lastCamLy) / (double)dt;
                if (v.magnitude > g.rMax) v = Vector3d.zero;   // a jump, not a flight
                // The blend factor is dt times 6, so at 60 frames a second each frame moves
                // velocity about a tenth of the way.
                L.vel = Vector3d.Lerp(L.vel, v, Math.Min(1d, dt * 6d));
            }
            L.lastCamLy = camLy;
            L.hasLast = true;

            // Leaving marks cells unwanted but keeps them, so coming straight back reuses them.
            if (!isInside)
            {
                inside.Remove(g.body);
                L.handedOver = false;
                foreach (Cell c in L.cells.Values) c.want = false;
                if (L.glow != null) L.glow.Hide();
                return;
            }

            // Floor, not truncation, so -50 ly falls in cell -1 rather than 0.
            int cx = (int)Math.Floor(camLy.x / g.cell);
            int cy = (int)Math.Floor(camLy.y / g.cell);
            int cz = (int)Math.Floor(camLy.z / g.cell);
            long camKey = Key(cx, cy, cz);
            // Plans again on entering a new cell, and every 2 seconds so the look-ahead follows a
            // changing velocity.
            if (camKey != L.camCell || Time.unscaledTime >= L.nextPlan)
            {
                L.camCell = camKey;
                L.nextPlan = Time.unscaledTime + 2f;
                Plan(L, camLy, cx, cy, cz);
            }

            // Queue first, then upload what came back, then place every cell, including new ones.
            Feed(L);
            Upload(L);
            PlaceCells(L);

            // Handed over once every cell still missing is well out to the edge.
            double nearestMissing = double.MaxValue;
            foreach (long k in L.toBuild) nearestMissing = Math.Min(nearestMissing, (Centre(g, k) - camLy).magnitude);
            foreach (long k in L.pending) nearestMissing = Math.Min(nearestMissing, (Centre(g, k) - camLy).magnitude);
            // With load 600, handover needs every unbuilt cell beyond 360 ly. With nothing
            // missing, the MaxValue start means it hands over at once.
            L.handedOver = g.takeOver && nearestMissing > g.load * 0.6;
            if (L.handedOver) inside.Add(g.body);
            else inside.Remove(g.body);

            foreach (Cell c in L.cells.Values)
            {
                if (c.r == null) continue;
                double dist = (c.centreLy - camLy).magnitude;
                // edge is 1 out to 0.65 of load and falls to 0 at load. near runs from 1 at the
                // camera to 0.55 at load. Example: load 600 at 450 ly gives 0.714 times 0.6625,
                // about 0.47 times sky.
                float edge = (float)Math.Max(0d, Math.Min(1d, (g.load - dist) / (g.load * 0.35)));
                float near = Mathf.Lerp(0.55f, 1f, (float)Math.Max(0d, 1d - dist / g.load));
                float alpha = edge * near * sky;
                c.want = alpha > 0.003f;
                // The property block is rewritten only when alpha moves by more than 0.01, or on
                // the first pass, since alphaSet starts at -1.
                if (Mathf.Abs(alpha - c.alphaSet) > 0.01f)
                {
                    c.alphaSet = alpha;
                    if (mpb == null) mpb = new MaterialPropertyBlock();
                    mpb.Clear();
                    mpb.SetColor("_Color", new Color(1f, 1f, 1f, alpha));
                    c.r.SetPropertyBlock(mpb);
                }
            }

            Glow(L, cam, camLy);
        }

        void Glow(Live L, Camera cam, Vector3d camLy)
        {
            if (!StarGlow.enabled) return;
            // The glow's radius is capped at 0.6 of load, the same distance handover waits for.
            if (L.glow == null) L.glow = new StarGlow(Math.Min(StarGlow.distance, L.g.load * 0.6));

            double unitPerLy = Ly / ScaledSpace.ScaleFactor;
            L.glowAt = camLy * unitPerLy;
            L.glow.Begin(cam, sky);
            // 0.87 of a cell is about half a cube's diagonal, so a cell whose far corner reaches
            // the glow is still included.
            double reach = L.glow.radius + L.g.cell * 0.87;
            foreach (Cell c in L.cells.Values)
            {
                if (c.count <= 0 || c.go == null || c.gPos == null || !c.want) continue;
                if ((c.centreLy - camLy).magnitude > reach) continue;
                // Moves cell-local positions so they are relative to the camera's point, where the
                // glow is placed.
                Vector3 offset = (Vector3)(c.centreUnits - L.glowAt);
                for (int i = 0; i < c.count; i++)
                    L.glow.Add(c.gPos[i] + offset, c.gCol[i], unitPerLy);
            }
            L.glow.End();
        }

        void Plan(Live L, Vector3d camLy, int cx, int cy, int cz)
        {
            Galaxy g = L.g;
            Vector3d ahead = L.vel * g.lookAhead;
            // The look-ahead is capped at half the load radius, so a fast flight cannot pull
            // building away from the camera.
            if (ahead.magnitude > g.load * 0.5) ahead = ahead.normalized * (g.load * 0.5);
            Vector3d aim = camLy + ahead;

            // Example: load 600 and cell 200 give a span of 5, build at 774 ly and hold at 974.
            // The extra cell of hold keeps an edge cell from being dropped and rebuilt as the
            // camera wobbles.
            int span = (int)Math.Ceiling(g.load / g.cell) + 2;
            double build = g.load + g.cell * 0.87;
            double hold = build + g.cell;

            L.keep.Clear();
            L.order.Clear();
            for (int ix = cx - span; ix <= cx + span; ix++)
                for (int iy = cy - span; iy <= cy + span; iy++)
                    for (int iz = cz - span; iz <= cz + span; iz++)
                    {
                        Vector3d centre = new Vector3d((ix + 0.5) * g.cell, (iy + 0.5) * g.cell, (iz + 0.5) * g.cell);
                        double dist = (centre - camLy).magnitude;
                        if (dist > hold) continue;
                        long k = Key(ix, iy, iz);
                        L.keep.Add(k);
                        // Only cells not yet built or queued are ranked, by distance from the aim
                        // point rather than the camera.
                        if (dist <= build && !L.cells.ContainsKey(k) && !L.pending.Contains(k))
                            L.order.Add(new KeyValuePair<double, long>((centre - aim).magnitude, k));
                    }

            L.drop.Clear();
            foreach (KeyValuePair<long, Cell> kv in L.cells)
                if (!L.keep.Contains(kv.Key)) L.drop.Add(kv.Key);
            foreach (long k in L.drop)
            {
                // Release pools the GameObject; a cell with no stars is simply forgotten.
                Release(L, L.cells[k]);
                L.cells.Remove(k);
            }

            // Nearest to the aim point is queued first.
            L.order.Sort((a, b) => a.Key.CompareTo(b.Key));
            L.toBuild.Clear();
            foreach (KeyValuePair<double, long> kv in L.order) L.toBuild.Add(kv.Value);
        }

        void Feed(Live L)
        {
            if (L.toBuild.Count == 0 || L.inFlight >= MaxInFlight) return;
            double unitPerLy = Ly / ScaledSpace.ScaleFactor;
            lock (jobLock)
            {
                int used = 0;
                while (used < L.toBuild.Count && L.inFlight < MaxInFlight)
                {
                    long k = L.toBuild[used++];
                    // A key may have been built or queued since the plan, so it is skipped but
                    // still counted as consumed.
                    if (L.cells.ContainsKey(k) || L.pending.Contains(k)) continue;
                    L.pending.Add(k);
                    L.inFlight++;
                    // Each job carries this generation and gas angle, so a result finished after a
                    // gas turn can be recognised.
                    jobs.Enqueue(new Job { L = L, key = k, unitPerLy = unitPerLy, scale = ScaledSpace.ScaleFactor, gen = L.gen, rot = L.gasRot });
                }
                L.toBuild.RemoveRange(0, used);
            }
            wake.Set();
        }

        void Upload(Live L)
        {
            if (L.waiting.Count == 0) return;
            Stopwatch sw = Stopwatch.StartNew();
            int done = 0;
            for (; done < L.waiting.Count; done++)
            {
                // Checked only after the first job, so a long upload still makes progress every
                // frame.
                if (done > 0 && sw.Elapsed.TotalMilliseconds > L.g.uploadBudget) break;
                Job j = L.waiting[done];
                // A job of an older gas angle leaves pending alone: its key there is the new angle's.
                if (j.gen == L.gen) L.pending.Remove(j.key);
                if (j.gen != L.gen) PutBuf(j.buf);                                         // made before the gas turned
                else if (!L.keep.Contains(j.key) || L.cells.ContainsKey(j.key)) PutBuf(j.buf);
                else
                {
                    L.cells[j.key] = MakeCell(L, j);
                    PutBuf(j.buf);
                }
            }
            // Only handled jobs are removed; the rest wait for the next frame's budget.
            L.waiting.RemoveRange(0, done);
        }

        Cell MakeCell(Live L, Job j)
        {
            Galaxy g = L.g;
            // Pooled cells are reused only for cells with stars; an empty cell is a bare record
            // with no GameObject.
            Cell c = j.count > 0 && L.pool.Count > 0 ? L.pool.Pop() : new Cell();
            c.centreLy = Centre(g, j.key);
            c.centreUnits = c.centreLy * j.unitPerLy;
            c.count = j.count;
            c.want = false;
            c.alphaSet = -1f;
            // An empty cell still occupies its key in cells, so Plan never queues it again.
            if (j.count <= 0) return c;

            if (c.go == null)
            {
                GameObject go = new GameObject("OBSANIXStarCell") { layer = 10 };
                go.transform.rotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                // Emission and shape are off and particles are set directly. Local simulation
                // space means moving the transform moves all its stars.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = ps.main;
                main.playOnAwake = false;
                main.loop = false;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.scalingMode = ParticleSystemScalingMode.Local;
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.enabled = false;
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = false;
                ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
                r.sharedMaterial = L.mat;
                r.sortMode = ParticleSystemSortMode.None;
                r.minParticleSize = g.minScreen;
                r.maxParticleSize = g.maxScreen;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                c.go = go;
                c.ps = ps;
                c.r = r;
                c.capacity = 0;
            }
            if (!c.go.activeSelf) c.go.SetActive(true);
            // The renderer stays off until OnCamPreCull compares it with want.
            c.r.enabled = false;   // the pre-cull pass shows it

            if (j.count > c.capacity)
            {
                // maxParticles is raised to the buffer's power-of-two length, so later cells up to
                // that size need no change.
                c.capacity = j.buf.Length;
                ParticleSystem.MainModule main = c.ps.main;
                main.maxParticles = c.capacity;
            }
            if (c.gPos == null || c.gPos.Length < j.count)
            {
                c.gPos = new Vector3[j.buf.Length];
                c.gCol = new Color32[j.buf.Length];
            }
            for (int i = 0; i < j.count; i++)
            {
                c.gPos[i] = j.buf[i].position;
                c.gCol[i] = j.buf[i].startColor;
            }
            c.ps.SetParticles(j.buf, j.count);
            // Paused, so the stars stay fixed where SetParticles put them.
            c.ps.Pause();
            return c;
        }

        // When the gas turns, the stars it made turn with it: every cell is
        // rebuilt at the new angle.
        void GasTurn(Live L, CelestialBody body)
        {
            // Searches for the nebula at most every 2 seconds until one whose parentBody is this
            // body is found.
            if (L.neb == null && Time.unscaledTime >= L.nextNebLook)
            {
                L.nextNebLook = Time.unscaledTime + 2f;
                foreach (NiftyNebulae.Nebula neb in FindObjectsOfType<NiftyNebulae.Nebula>())
                {
                    if (neb != null && neb.material != null && neb.parentBody == body)
                    {
                        L.neb = neb;
                        break;
                    }
                }
            }
            if (L.neb == null || L.neb.material == null) return;

            double rot = L.neb.material.GetFloat("_Rotation");
            // Changes under 0.002 are ignored, so small drift does not rebuild every cell.
            if (Math.Abs(rot - L.gasRot) < 0.002) return;
            L.gasRot = rot;
            // The generation bump makes Upload discard jobs still in flight. Releasing every cell,
            // dropping waiting results and clearing pending lets Plan rebuild everything at the
            // new angle. inFlight is left alone because those jobs still come back through
            // CollectResults.
            L.gen++;
            foreach (KeyValuePair<long, Cell> kv in L.cells) Release(L, kv.Value);
            L.cells.Clear();
            foreach (Job j in L.waiting) PutBuf(j.buf);
            L.waiting.Clear();
            L.pending.Clear();
            L.camCell = long.MinValue;
        }

        static void Release(Live L, Cell c)
        {
            // Cells without a GameObject hold nothing to hide or pool.
            if (c.go == null) return;
            c.r.enabled = false;
            c.go.SetActive(false);
            L.pool.Push(c);
        }

        static Material MakeMaterial(string texturePath)
        {
            // Every cell of one galaxy shares this material, with alpha set per renderer through a
            // property block.
            Material mat = new Material(Shader.Find("Sprites/Default"));
            if (!string.IsNullOrEmpty(texturePath))
            {
                // The path is relative to GameData. On failure the error is logged and the
                // material is kept without a texture.
                string path = Path.Combine(KSPUtil.ApplicationRootPath, "GameData", texturePath);
                try
                {
                    Texture2D tex = new Texture2D(2, 2);
                    ImageConversion.LoadImage(tex, File.ReadAllBytes(path));
                    mat.mainTexture = tex;
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError("[NSAFK] star streamer: could not load " + path + ": " + e.Message);
                }
            }
            return mat;
        }

        // Placed again just before the scaled camera draws, so the cells stay
        // on the galaxy whatever moved it after LateUpdate.
        void OnCamPreCull(Camera cam)
        {
            // Only the scaled-space camera's draw re-places cells and toggles renderers.
            if (ScaledCamera.Instance == null || cam != ScaledCamera.Instance.cam) return;
            foreach (Live L in live)
            {
                if (L.bodyRef != null)
                {
                    // Re-read here so the cells and the glow follow any move of the body after
                    // LateUpdate.
                    L.bodyScaled = ScaledSpace.LocalToScaledSpace(L.bodyRef.position);
                    PlaceCells(L);
                    if (L.glow != null)
                        L.glow.Place((Vector3)(L.bodyScaled + GalaxyFrame.Turn * L.glowAt), (Quaternion)GalaxyFrame.Turn);
                }
                foreach (Cell c in L.cells.Values)
                {
                    if (c.r == null || c.count <= 0) continue;
                    // The layer is asked for on each draw and set only when it differs.
                    int layer = DiskStarColors.LayerFor(10);
                    if (c.go != null && c.go.layer != layer) c.go.layer = layer;
                    if (c.r.enabled != c.want) c.r.enabled = c.want;
                }
            }
        }

        static void PlaceCells(Live L)
        {
            QuaternionD turn = GalaxyFrame.Turn;
            Quaternion turnF = (Quaternion)turn;
            foreach (Cell c in L.cells.Values)
            {
                if (c.go == null || c.count <= 0) continue;
                // Each cell sits at the body plus its centre turned by the galaxy frame. It also
                // takes the frame's rotation, so its local star positions turn with it.
                c.go.transform.position = (Vector3)(L.bodyScaled + turn * c.centreUnits);
                c.go.transform.rotation = turnF;
            }
        }

        /// <summary>
        /// Subscribed while enabled, so a disabled instance neither places nor shows its cells.
        /// </summary>
        void OnEnable() { Camera.onPreCull += OnCamPreCull; }

        void OnDisable() { Camera.onPreCull -= OnCamPreCull; }

        void OnDestroy()
        {
            // Removes only this instance's queued jobs and keeps those of any other instance. Jobs
            // already running return later, and another instance's CollectResults hands back their
            // buffers.
            lock (jobLock)
            {
                List<Job> others = new List<Job>();
                foreach (Job j in jobs)
                    if (!live.Contains(j.L)) others.Add(j);
                jobs.Clear();
                foreach (Job j in others) jobs.Enqueue(j);
            }
            foreach (Live L in live)
            {
                foreach (Cell c in L.cells.Values)
                    if (c.go != null) Destroy(c.go);
                foreach (Cell c in L.pool)
                    if (c.go != null) Destroy(c.go);
                // Waiting results hold pooled buffers, which go back before the Live is dropped.
                foreach (Job j in L.waiting) PutBuf(j.buf);
                if (L.root != null) Destroy(L.root);
                if (L.glow != null) L.glow.Destroy();
            }
            // Cleared so no body stays marked as taken over once this instance is gone.
            inside.Clear();
        }
    }
}
