using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using NiftyNebulae;

namespace OBSANIX
{
	// Gives the stars of each configured system their own size, color and count, by
	// writing the Galactic Disk of that system's particle array once.
	//
	// The Galactic Disk rebuilds its particles every time the map mesh is rebuilt. A star
	// colored here would be lost at those moments, so the colors are put back whenever
	// the array no longer matches what was last used on it.

	[KSPAddon(KSPAddon.Startup.EveryScene, false)]
	public class DiskStarColors : MonoBehaviour
	{
		const double KerbalLy = 9.4757e13;

		// A star type, as written in a OBSANIX_DISK_STAR_TYPES config.  The count is the node's
		// 'count' value, in stars, for the whole system.  minSize and maxSize are the
		// particle size before the render scale is taken out.  coreCount is the count at
		// the centre, blended into count at coreRadius -- negative keeps count everywhere.
		class StarType
		{
			public string name;
			public double count;
			public double coreCount = -1;
			public Color color = Color.white;
			public float minSize;
			public float maxSize;
			public float minBrightness = 1f;
			public float maxBrightness = 1f;
			public bool faint;
		}

		// The system's own numbers, read once, from its OBSANIX_DISK_STAR_TYPES node.
		class Settings
		{
			public string planet;
			public List<StarType> types = new List<StarType>();
			public List<double[]> rings = new List<double[]>();		// metres, inner then outer
			public Dictionary<int, HashSet<string>> ringFaint = new Dictionary<int, HashSet<string>>();
			public int ringNeighbours = -1;				// rings drawn either side of the camera's
			public double ringMargin;					// closer of this (m) than the next ring over and it counts as in it
			public double total;						// sum of every type's count
			public double coreRadius;					// metres from the centre; 0 = no core at all
			public string hideBeyondBody;
			public int seed = 1;
			public double hideBeyondDistance;	// metres, 0 = off
			public float jitter = 0.03f;
			public float hideBeyondFactor = 1.2f;
			public Shape shape;			// set = the nebula decides where the stars are
			public float galaxyRadius;
			public float maxScreenSize;
			public float minScreenSize;
		}

		static Dictionary<string, Settings> settings;

		const int SLICE = 25000;		// stars checked per frame
		const int CHUNK = 250000;		// particles per renderer

		Dictionary<UnityEngine.Component, Array> done = new Dictionary<UnityEngine.Component, Array>();

		// the Galactic Disks of configured planets, found by the last scan
		List<UnityEngine.Component> disks = new List<UnityEngine.Component>();
		bool starsOn = true;			// off while the sky has faded the stars out

		// the fade last written into each material's color, so it is only written again
		// when it changes
		Dictionary<Material, float> fadeSet = new Dictionary<Material, float>();

		// the real glows: the stars tight to the camera, kept as positions so they can be
		// redrawn every frame at the scale the view is at that moment
		class GlowState
		{
			public StarGlow glow;
			public List<int> near = new List<int>();
			public List<int> next = new List<int>();
			public Vector3[] pos;
			public Color32[] col;
			public int at;
			public double bound;
			public Vector3d camLocal;	// camera, in the disk's own frame
		}
		Dictionary<UnityEngine.Component, GlowState> glows
			= new Dictionary<UnityEngine.Component, GlowState>();

		Dictionary<UnityEngine.Component, string> planetOf = new Dictionary<UnityEngine.Component, string>();

		// the nebula each disk sits inside
		Dictionary<UnityEngine.Component, Nebula> gasOf = new Dictionary<UnityEngine.Component, Nebula>();
		Dictionary<UnityEngine.Component, float> gasTurn0 = new Dictionary<UnityEngine.Component, float>();
		Dictionary<UnityEngine.Component, Quaternion> starTurn = new Dictionary<UnityEngine.Component, Quaternion>();

		// a disk with no star types of its own, whose own renderer is shown and hidden
		// as a single chunk
		Dictionary<UnityEngine.Component, Chunk> ownChunks = new Dictionary<UnityEngine.Component, Chunk>();

		Dictionary<UnityEngine.Component, List<Chunk>> chunks
			= new Dictionary<UnityEngine.Component, List<Chunk>>();

		// one renderer per ring -- every ring keeps its own stars, and a ring that is
		// switched off costs nothing because its renderer is off
		class Chunk
		{
			public ParticleSystemRenderer r;
			public int ring;		// -1 = not split by rings
			public bool faint;	// the fainter half of the ring, when a ring keeps two kinds
			public bool want;		// whether it should be drawn this frame, by the rings and the distance
		}

		// which ring the camera was last in, so the log says so when it changes
		Dictionary<UnityEngine.Component, int> lastRing = new Dictionary<UnityEngine.Component, int>();

		float nextScan;
		float nextDiag;

		void Awake()
		{
			if (settings == null && HighLogic.LoadedScene != GameScenes.LOADING)
				LoadSettings();
		}

		static void LoadSettings()
		{
			// Static, so the config is read once for every scene and instance.
			if (settings != null)
				return;
			settings = new Dictionary<string, Settings>();
			holes.Clear();

			// the bodies that are singularities, whose glare as the sun is left out of the fade
			foreach (ConfigNode singularity in GameDatabase.Instance.GetConfigNodes("Singularity"))
				foreach (ConfigNode hole in singularity.GetNodes("Singularity_object"))
				{
					string holeName = hole.GetValue("name");
					if (!string.IsNullOrEmpty(holeName)) holes.Add(holeName);
				}

			foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("OBSANIX_DISK_STAR_TYPES"))
			{
				var s = new Settings { planet = node.GetValue("planet"), hideBeyondBody = node.GetValue("hideBeyondBody") };
				if (string.IsNullOrEmpty(s.planet))
					continue;
				node.TryGetValue("seed", ref s.seed);
				node.TryGetValue("jitter", ref s.jitter);
				node.TryGetValue("hideBeyondFactor", ref s.hideBeyondFactor);
				node.TryGetValue("galaxyRadius", ref s.galaxyRadius);
				node.TryGetValue("hideBeyondDistance", ref s.hideBeyondDistance);
				node.TryGetValue("maxScreenSize", ref s.maxScreenSize);
				node.TryGetValue("minScreenSize", ref s.minScreenSize);
				double coreKly = 0;
				node.TryGetValue("coreRadius", ref coreKly);
				s.coreRadius = coreKly * KerbalLy;

				foreach (ConfigNode t in node.GetNodes("TYPE"))
				{
					var entry = new StarType { name = t.GetValue("name") };
					t.TryGetValue("count", ref entry.count);
					t.TryGetValue("coreCount", ref entry.coreCount);
					t.TryGetValue("color", ref entry.color);
					t.TryGetValue("minSize", ref entry.minSize);
					t.TryGetValue("maxSize", ref entry.maxSize);
					t.TryGetValue("minBrightness", ref entry.minBrightness);
					t.TryGetValue("maxBrightness", ref entry.maxBrightness);
					t.TryGetValue("faint", ref entry.faint);
					// Types without a count or a size are dropped and add nothing to the total.
					if (entry.count <= 0 || entry.maxSize <= 0)
						continue;
					s.types.Add(entry);
					s.total += entry.count;
				}

				// RINGS: the disk cut into rings a number of light years from the centre, each
				// with its own stars, and then only whichever rings are near the camera
				// drawn at once.  Off without the node: one picture for the whole disk.
				ConfigNode ringsNode = node.GetNode("RINGS");
				if (ringsNode != null)
				{
					double margin = 5000;
					ringsNode.TryGetValue("margin", ref margin);
					ringsNode.TryGetValue("neighbours", ref s.ringNeighbours);
					foreach (ConfigNode ringFaintNode in ringsNode.GetNodes("RING_FAINT"))
					{
						int rNo = 0;
						ringFaintNode.TryGetValue("ring", ref rNo);
						string list = ringFaintNode.GetValue("types");
						if (rNo < 1 || string.IsNullOrEmpty(list))
							continue;
						var names = new HashSet<string>();
						foreach (string tok in list.Split(','))
							if (tok.Trim().Length > 0)
								names.Add(tok.Trim());
						// Ring numbers in the config start at 1; they are stored from 0.
						s.ringFaint[rNo - 1] = names;
					}
					// The margin is in the same units as the ring values, 5000 unless set.
					s.ringMargin = margin * KerbalLy;
					foreach (string value in ringsNode.GetValues("ring"))
					{
						string[] parts = value.Split(',');
						// A ring entry needs an inner and an outer value; anything after the
						// second is ignored.
						if (parts.Length < 2)
							continue;
						double inner = double.Parse(parts[0].Trim(), CultureInfo.InvariantCulture);
						double outer = double.Parse(parts[1].Trim(), CultureInfo.InvariantCulture);
						s.rings.Add(new double[] { inner * KerbalLy, outer * KerbalLy });
					}
					// Sorted by inner edge, so RingOf can take the first ring whose outer edge is
					// above the distance.
					s.rings.Sort((x, y) => x[0].CompareTo(y[0]));
				}

				// SHAPE: the nebula that decides where the stars are.  No SHAPE node = the
				// Galactic Disk's own stars, as it always was.
				ConfigNode shapeNode = node.GetNode("SHAPE");
				if (shapeNode != null && !string.IsNullOrEmpty(shapeNode.GetValue("nebula")))
				{
					var sh = new Shape { nebula = shapeNode.GetValue("nebula") };
					shapeNode.TryGetValue("scale", ref sh.scale);
					shapeNode.TryGetValue("tiltX", ref sh.tiltX);
					shapeNode.TryGetValue("turnY", ref sh.turnY);
					shapeNode.TryGetValue("thick", ref sh.thick);
					shapeNode.TryGetValue("thickEdge", ref sh.thickEdge);
					shapeNode.TryGetValue("thickSoft", ref sh.thickSoft);
					shapeNode.TryGetValue("edge", ref sh.edge);
					shapeNode.TryGetValue("full", ref sh.full);
					foreach (string value in shapeNode.GetValues("blob"))
					{
						string[] parts = value.Split(',');
						if (parts.Length < 3)
							continue;
						sh.blobs.Add(new Vector3(
							float.Parse(parts[0].Trim(), CultureInfo.InvariantCulture),
							float.Parse(parts[1].Trim(), CultureInfo.InvariantCulture),
							float.Parse(parts[2].Trim(), CultureInfo.InvariantCulture)));
					}
					// A SHAPE without blobs is ignored, and the disk keeps its own stars.
					if (sh.blobs.Count > 0)
						s.shape = sh;
				}

				// A planet with no types and no hiding has nothing to do and is left out.
				if (s.types.Count == 0 && s.hideBeyondDistance <= 0 && string.IsNullOrEmpty(s.hideBeyondBody))
					continue;
				settings[s.planet] = s;
				Debug.Log("[SYTANIA] star types for " + s.planet + ": " + s.types.Count + " types");
			}
		}

		// The Galactic Disk's own class and the fields this needs, found once.  Found by
		// assembly and type name, not by a reference to it, so this builds on its own.
		static Type diskType;
		static FieldInfo particlesField, configField, planetField, renderScaleField, radiusField;
		static bool lookedUp;

		static bool LookUp()
		{
			if (lookedUp)
				return diskType != null;
			lookedUp = true;
			foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
			{
				Type t = a.assembly.GetType("GalacticDisk.GalacticDiskObject");
				if (t == null)
					continue;
				particlesField = t.GetField("particles");
				configField = t.GetField("config");
				planetField = configField?.FieldType.GetField("planet");
				renderScaleField = configField?.FieldType.GetField("renderScale");
				radiusField = configField?.FieldType.GetField("galaxyRadius");
				// The disk type is only kept when both the particles and the planet can be read;
				// the first assembly holding the type decides.
				if (particlesField != null && planetField != null)
					diskType = t;
				break;
			}
			if (diskType == null)
				Debug.Log("[SYTANIA] Galactic Disk not found -- star types off");
			return diskType != null;
		}

		void LateUpdate()
		{
			if (settings == null)
			{
				// Nothing is read during the LOADING scene; the first frame afterwards reads it.
				if (HighLogic.LoadedScene == GameScenes.LOADING)
					return;
				LoadSettings();
			}
			if (settings.Count == 0)
				return;

			// Rescanned once a second of unscaled time, so this still runs while the game is
			// paused.
			if (UnityEngine.Time.unscaledTime >= nextScan)
			{
				nextScan = UnityEngine.Time.unscaledTime + 1f;
				if (!LookUp())
					return;
				Scan();
			}

			// how much of the stars' light is still reaching the camera through the sky's fade
			float sky = SkyVisibility();

			// Below this the stars count as gone, and every chunk is switched off in OnCamPreCull.
			starsOn = sky > 0.005f;

			foreach (UnityEngine.Component disk in disks)
			{
				if (disk == null)
					continue;
				FollowGas(disk);
				HideIfFar(disk);
				FadeStars(disk, sky);
				GlowStars(disk, sky);
			}

			if (Time.unscaledTime >= nextDiag)
			{
				nextDiag = Time.unscaledTime + 5f;
				Diagnose(sky);
			}
		}

		// What the camera and the star layer looked like right then -- so when a disk
		// turns up dark, there is a line saying which of the changeable things it was,
		// rather than a guessing session and three new questions.
		void Diagnose(float sky)
		{
			if (HighLogic.LoadedScene != GameScenes.FLIGHT && HighLogic.LoadedScene != GameScenes.TRACKSTATION
				&& HighLogic.LoadedScene != GameScenes.SPACECENTER)
				return;
			Camera cam = ScaledCamera.Instance != null ? ScaledCamera.Instance.cam : null;
			if (cam == null)
				return;
			var sb = new System.Text.StringBuilder();
			CelestialBody act = Sun.Instance != null ? Sun.Instance.sun : null;
			PlanetariumCamera pc = PlanetariumCamera.fetch;
			sb.AppendFormat(CultureInfo.InvariantCulture,
				"[SYTANIA] diag: scene {0}, map {1}, target {2}, scaled cam at {3:E3} units, mask has star layer {4}, clip {5:E2}..{6:E2}, sun {7}, totalFade {8:F3}, sky {9:F3}, starsOn {10}, star layer {11}",
				HighLogic.LoadedScene,
				MapView.MapIsEnabled,
				pc != null && pc.target != null ? pc.target.name : "-",
				cam.transform.position.magnitude,
				StarLayer >= 0 && (cam.cullingMask & (1 << StarLayer)) != 0,
				cam.nearClipPlane,
				cam.farClipPlane,
				act != null ? act.bodyName : "-",
				NiftyNebulae.SkyFade.Instance != null ? NiftyNebulae.SkyFade.Instance.totalFade : -1f,
				sky,
				starsOn,
				StarLayer);
			foreach (UnityEngine.Component disk in disks)
			{
				if (disk == null)
					continue;
				object cfg = configField.GetValue(disk);
				string planetName = cfg == null ? null : planetField.GetValue(cfg) as string;
				CelestialBody body = FlightGlobals.GetBodyByName(planetName);
				Settings s;
				if (body == null || !settings.TryGetValue(planetName, out s))
					continue;
				// Scaled-space distance turned into metres.
				double camDist = ((Vector3d)cam.transform.position - ScaledSpace.LocalToScaledSpace(body.position)).magnitude
					* ScaledSpace.ScaleFactor;
				double limit = s.hideBeyondDistance > 0 ? s.hideBeyondDistance : double.MaxValue;
				// Disks beyond three times their limit are left out of the log, except the one at
				// Primordia.
				if (camDist > limit * 3 && planetName != "Primordia")
					continue;
				int n = 0, want = 0, enabled = 0;
				float alpha = -1f;
				List<Chunk> cs;
				if (chunks.TryGetValue(disk, out cs))
					foreach (Chunk c in cs)
					{
						if (c.r == null)
							continue;
						n++;
						if (c.want)
							want++;
						if (c.r.enabled)
							enabled++;
						if (alpha < 0 && c.r.sharedMaterial != null && c.r.sharedMaterial.HasProperty("_Color"))
							alpha = c.r.sharedMaterial.GetColor("_Color").a;
					}
				sb.AppendFormat(CultureInfo.InvariantCulture,
					"\n    {0}: active {1}, chunks {2}, want {3}, enabled-now {4}, cam {5:E3} m (limit {6:E2}), streamerTakesOver {7}, alpha {8:F2}, disk at {9:E3} units, scale {10:E3}, layer {11}",
					planetName, disk.gameObject.activeInHierarchy, n, want, enabled, camDist, limit,
					StarStreamer.TakesOver(planetName), alpha, disk.transform.position.magnitude, disk.transform.localScale.x,
					disk.gameObject.layer);
			}
			Debug.Log(sb.ToString());
		}

		static float FieldValue(FieldInfo f, object o)
		{
			return f != null ? (float)f.GetValue(o) : 0f;
		}

		// NiftyNebulae's SkyFade parts, found once; without them its total fade is used.
		static FieldInfo atmosFadeField, dayFadeField, glareFadeField;
		static bool fadeFieldsLooked;
		static bool fadeSettingsRead;

		// How much of the stars still shows: the sky's day fade, the sun's glare unless the
		// sun is a singularity or a noGlareBody, and a share of the atmosphere's fade.
		internal static float SkyVisibility()
		{
			NiftyNebulae.SkyFade fade = NiftyNebulae.SkyFade.Instance;
			if (HighLogic.LoadedScene == GameScenes.TRACKSTATION || fade == null)
				return 1f;

			if (!fadeSettingsRead && GameDatabase.Instance != null)
			{
				fadeSettingsRead = true;
				foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("OBSANIX_STAR_FADE"))
				{
					node.TryGetValue("atmosphere", ref atmosShare);
					foreach (string name in node.GetValues("noGlareBody"))
						noGlare.Add(name.Trim());
				}
				// Whatever the config says, the share stays within 0 to 1.
				atmosShare = Mathf.Clamp01(atmosShare);
			}

			if (!fadeFieldsLooked)
			{
				fadeFieldsLooked = true;
				const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
				atmosFadeField = typeof(NiftyNebulae.SkyFade).GetField("atmosFade", any);
				dayFadeField = typeof(NiftyNebulae.SkyFade).GetField("dayTimeFade", any);
				glareFadeField = typeof(NiftyNebulae.SkyFade).GetField("glareFade", any);
				if (atmosFadeField == null || dayFadeField == null || glareFadeField == null)
					Debug.Log("[SYTANIA] SkyFade fields not found -- star fade uses NiftyNebulae's total");
			}
			if (atmosFadeField == null || dayFadeField == null || glareFadeField == null)
				return 1f - Mathf.Sqrt(Mathf.Clamp01(fade.totalFade));

			CelestialBody sun = Sun.Instance != null ? Sun.Instance.sun : null;
			// 'holes' is filled by LoadSettings, so a singularity sun only counts once the
			// settings are read.
			bool noSunGlare = sun != null && (holes.Contains(sun.bodyName) || noGlare.Contains(sun.bodyName));
			float dark = FieldValue(dayFadeField, fade)
				+ (noSunGlare ? 0f : FieldValue(glareFadeField, fade))
				+ atmosShare * FieldValue(atmosFadeField, fade);
			// The square root dims the stars fastest at first. Example: dark 0.25 leaves 0.5
			// showing; dark at 1 or above leaves none.
			return 1f - Mathf.Sqrt(Mathf.Clamp01(dark));
		}

		// The share of the atmosphere's fade that dims the stars.
		static float atmosShare = 0.25f;

		// The singularity bodies: as the sun, their glare does not dim the stars.
		static readonly HashSet<string> holes = new HashSet<string>();

		// Bodies named in OBSANIX_STAR_FADE whose glare, as the sun, does not dim the stars.
		static readonly HashSet<string> noGlare = new HashSet<string>();

		string PlanetOf(UnityEngine.Component disk)
		{
			string name;
			if (planetOf.TryGetValue(disk, out name))
				return name;
			object cfg = configField.GetValue(disk);
			// A missing planet name is cached as null too.
			return planetOf[disk] = cfg == null ? null : planetField.GetValue(cfg) as string;
		}

		// The disk's rotation: the galaxy's own frame where one is known, else as it stands.
		Quaternion DiskTurn(UnityEngine.Component disk)
		{
			Quaternion frame;
			if (!GalaxyFrame.TryGet(PlanetOf(disk), out frame))
				return disk.transform.rotation;
			// The galaxy's frame is turned by GalaxyFrame.Turn.
			return (Quaternion)GalaxyFrame.Turn * frame;
		}

		// Draws the stars close to the camera as glows.  The stars near the camera are
		// found SLICE at a time over several frames, and the last full list is drawn.
		void GlowStars(UnityEngine.Component disk, float sky)
		{
			StarGlow.Load();
			List<Chunk> cs;
			if (!StarGlow.enabled || !chunks.TryGetValue(disk, out cs) || cs.Count == 0)
				return;
			Camera cam = ScaledCamera.Instance != null ? ScaledCamera.Instance.cam : null;
			CelestialBody body = FlightGlobals.GetBodyByName(PlanetOf(disk));
			if (cam == null || body == null)
				return;
			double scale = disk.transform.localScale.x;
			if (scale <= 0)
				return;
			double unit = KerbalLy / ScaledSpace.ScaleFactor;
			Vector3d camAt = ((Vector3d)cam.transform.position - ScaledSpace.LocalToScaledSpace(body.position)) / unit;

			bool wanted = false;
			foreach (Chunk c in cs)
				if (c.want)
				{
					wanted = true;
					break;
				}

			GlowState g;
			if (!glows.TryGetValue(disk, out g))
			{
				Array last;
				ParticleSystem.Particle[] stars = wanted && done.TryGetValue(disk, out last)
					? last as ParticleSystem.Particle[] : null;
				if (stars == null)
					return;
				g = new GlowState { pos = new Vector3[stars.Length], col = new Color32[stars.Length] };
				double sum = 0, max = 0;
				int kept = 0;
				for (int i = 0; i < stars.Length; i++)
				{
					Vector3 p = stars[i].position;
					if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z)
						|| float.IsInfinity(p.x) || float.IsInfinity(p.y) || float.IsInfinity(p.z))
						continue;
					// Puts the positions in the same units as camAt, so the distances to the
					// camera compare directly.
					p *= (float)(scale / unit);
					double r = Math.Sqrt((double)p.x * p.x + (double)p.y * p.y + (double)p.z * p.z);
					sum += r;
					max = Math.Max(max, r);
					g.pos[kept] = p;
					g.col[kept++] = stars[i].startColor;
				}
				Array.Resize(ref g.pos, kept);
				Array.Resize(ref g.col, kept);
				g.bound = max;
				// The glow radius is 0.3 of the mean star distance, capped at StarGlow.distance.
				// Example: mean 10 gives 3. With no usable star it is 1.
				g.glow = new StarGlow(Math.Min(StarGlow.distance, kept > 0 ? sum / kept * 0.3 : 1));
				glows[disk] = g;
			}

			// The camera is farther from the centre than the farthest star plus the glow radius.
			// The lists are dropped, so the scan starts again from the first star when the camera
			// comes back.
			if (!wanted || camAt.magnitude > g.bound + g.glow.radius)
			{
				g.near.Clear();
				g.next.Clear();
				g.at = 0;
				g.glow.Hide();
				return;
			}

			// The camera is turned into the disk's own frame because the stored positions are in
			// that frame, with the gas's turn as the drawn stars have it.
			g.camLocal = QuaternionD.Inverse((QuaternionD)((starTurn.TryGetValue(disk, out Quaternion gas) ? gas : Quaternion.identity) * DiskTurn(disk))) * camAt;
			Vector3 camLocal = (Vector3)g.camLocal;
			float reach = (float)(g.glow.radius * 1.5);
			reach *= reach;

			// Only SLICE stars are tested per frame, and the list being built goes into 'next'.
			// Example: 1,000,000 stars take 40 frames for one full pass.
			int end = Math.Min(g.pos.Length, g.at + SLICE);
			while (g.at < end)
			{
				if ((g.pos[g.at] - camLocal).sqrMagnitude < reach)
					g.next.Add(g.at);
				g.at++;
			}
			// At the end of a pass the new list replaces the drawn one, and the old list is
			// emptied for the next pass. Until then the last full list keeps being drawn.
			if (g.at >= g.pos.Length)
			{
				List<int> old = g.near;
				g.near = g.next;
				g.next = old;
				old.Clear();
				g.at = 0;
			}

			g.glow.Begin(cam, sky);
			foreach (int i in g.near)
				g.glow.Add((g.pos[i] - camLocal) * (float)unit, g.col[i], unit);
			g.glow.End();
		}

		// Turns each disk into its frame and puts its glows where the camera now is.
		void PlaceDisks()
		{
			foreach (UnityEngine.Component disk in disks)
			{
				if (disk == null)
					continue;
				Quaternion turn = DiskTurn(disk);
				// It is only written on a change.
				if (disk.transform.rotation != turn)
					disk.transform.rotation = turn;
				GlowState g;
				if (!glows.TryGetValue(disk, out g))
					continue;
				CelestialBody body = FlightGlobals.GetBodyByName(PlanetOf(disk));
				if (body == null)
					continue;
				double unit = KerbalLy / ScaledSpace.ScaleFactor;
				if (starTurn.TryGetValue(disk, out Quaternion gas))
					turn = gas * turn;
				// The glow sits at the camera's point in the disk frame, turned with the disk and
				// its gas, so the offsets given in GlowStars land on their stars.
				g.glow.Place((Vector3)(ScaledSpace.LocalToScaledSpace(body.position)
					+ (QuaternionD)turn * (g.camLocal * unit)), turn);
			}
		}

		void OnDestroy()
		{
			foreach (GlowState g in glows.Values)
				g.glow.Destroy();
		}

		// Writes the sky's fade into the alpha of the chunks' shared material, on a change.
		void FadeStars(UnityEngine.Component disk, float sky)
		{
			List<Chunk> cs;
			if (!chunks.TryGetValue(disk, out cs) || cs.Count == 0 || cs[0].r == null)
				return;
			// Every chunk of a disk is given the disk's own shared material, so this one write
			// fades all of them at once.
			Material mat = cs[0].r.sharedMaterial;
			float was;
			// Changes under 0.002 are not written, so a steady sky costs no material writes.
			if (mat == null || (fadeSet.TryGetValue(mat, out was) && Mathf.Abs(was - sky) < 0.002f))
				return;
			fadeSet[mat] = sky;
			if (mat.HasProperty("_Color"))
				mat.SetColor("_Color", new Color(1f, 1f, 1f, sky));
		}

		// -1 when there is no free layer for these; -2 until looked up.  The first layer
		// without a name, from 31 down.
		static int starLayer = -2;
		internal static int StarLayer
		{
			get
			{
				if (starLayer != -2)
					return starLayer;
				starLayer = -1;
				// Layers missing from this list are never taken.
				foreach (int l in new[] { 31, 30, 29, 28, 27, 26, 25, 24, 23, 22, 21, 20, 19, 18, 17, 16, 15,
					14, 13, 12, 11, 10, 9, 8, 7, 6, 3 })
				{
					if (string.IsNullOrEmpty(UnityEngine.LayerMask.LayerToName(l)))
					{
						starLayer = l;
						break;
					}
				}
				Debug.Log(starLayer >= 0
					? "[SYTANIA] fake stars use their own layer " + starLayer + " (drawn by the scaled camera only)"
					: "[SYTANIA] no free layer -- fake stars stay on layer 10");
				return starLayer;
			}
		}

		// The layer a disk goes on: its own when there is one, the stock one otherwise.
		internal static int LayerFor(int fallback)
		{
			return StarLayer >= 0 ? StarLayer : fallback;
		}

		// Just before the scaled camera draws: the star layer is put back in its mask, the
		// disks are placed for this frame's camera, and the chunks are shown or hidden.
		void OnCamPreCull(UnityEngine.Camera cam)
		{
			if (ScaledCamera.Instance == null || cam != ScaledCamera.Instance.cam)
				return;
			// The layer is put back on every cull, so a mask changed in between still draws the
			// stars.
			if (StarLayer >= 0 && (cam.cullingMask & (1 << StarLayer)) == 0)
				cam.cullingMask |= 1 << StarLayer;
			PlaceDisks();
			foreach (List<Chunk> cs in chunks.Values)
				foreach (Chunk c in cs)
					Show(c, starsOn);
			foreach (Chunk c in ownChunks.Values)
				Show(c, starsOn);
		}

		/// <summary>
		/// A null chunk or a destroyed renderer is skipped.
		/// </summary>
		static void Show(Chunk c, bool ok)
		{
			if (c == null || c.r == null)
				return;
			// kept on the star layer, whatever moved it off
			if (StarLayer >= 0 && c.r.gameObject.layer != StarLayer)
				c.r.gameObject.layer = StarLayer;
			// written only on a change
			bool v = ok && c.want;
			if (c.r.enabled != v)
				c.r.enabled = v;
		}

		/// <summary>
		/// Added and removed in pairs, so a disabled or destroyed instance is never called.
		/// </summary>
		void OnEnable() { UnityEngine.Camera.onPreCull += OnCamPreCull; }
		void OnDisable() { UnityEngine.Camera.onPreCull -= OnCamPreCull; }

		// -------------------------------------------------------------- split

		static int RingOf(Settings s, double rMetres)
		{
			for (int i = 0; i < s.rings.Count; i++)
				if (rMetres < s.rings[i][1])
					return i;
			// Beyond the last outer edge, a star or camera counts as in the last ring.
			return s.rings.Count - 1;
		}

		// Whether a star type is drawn with a ring's faint stars.  A ring listed in a
		// RING_FAINT node has just the named types faint; any other ring goes by the
		// type's own faint flag.
		static bool IsFaint(Settings s, int ring, int t)
		{
			if (t < 0 || t >= s.types.Count)
				return false;
			HashSet<string> hs;
			if (s.ringFaint.TryGetValue(ring, out hs))
				return hs.Contains(s.types[t].name);
			return s.types[t].faint;
		}

		// Sorts the stars into rings and puts them back as one particle system per ring.
		// 'typeOf' is the type of each star, once they have been coloured; with it a ring's
		// faint stars get renderers of their own.
		void Split(UnityEngine.Component disk, ParticleSystem ps, ParticleSystem.Particle[] stars, Settings s, int[] typeOf)
		{
			// the chunks of an earlier split go
			List<Chunk> kept;
			// The chunks from an earlier split go first, so a rebuilt disk never draws two sets.
			if (chunks.TryGetValue(disk, out kept))
				foreach (Chunk c in kept)
					if (c.r != null)
						UnityEngine.Object.Destroy(c.r.gameObject);
			var newChunks = new List<Chunk>();
			chunks[disk] = newChunks;
			// the glow was built from the old stars; it is built again from the new ones
			GlowState oldGlow;
			if (glows.TryGetValue(disk, out oldGlow))
			{
				oldGlow.glow.Destroy();
				glows.Remove(disk);
			}

			// The split stars start unturned, so FollowGas takes a fresh first reading.
			gasTurn0.Remove(disk);

			ParticleSystemRenderer r = disk.GetComponent<ParticleSystemRenderer>();
			Material mat = r != null ? r.sharedMaterial : null;
			if (r != null)
				r.enabled = false;

			// two halves per ring, bright and faint, when any ring has faint stars
			bool split = typeOf != null && s.rings.Count > 0
				&& (s.ringFaint.Count > 0 || s.types.Exists(x => x.faint));
			int stride = split ? 2 : 1;
			int slots = Math.Max(1, s.rings.Count) * stride;
			var per = new List<ParticleSystem.Particle>[slots];
			for (int i = 0; i < slots; i++)
				per[i] = new List<ParticleSystem.Particle>();

			// Turns a local position into metres.
			double unit = disk.transform.localScale.x * ScaledSpace.ScaleFactor;
			int dropped = 0;
			for (int i = 0; i < stars.Length; i++)
			{
				ParticleSystem.Particle q = stars[i];
				Vector3 p = q.position;	// LOCAL to the disk's own transform

				// A mesh with armCount = 0 hands over NaN positions; they never drew, so
				// they go.
				if (float.IsNaN(p.x) || float.IsNaN(p.y) || float.IsNaN(p.z)
					|| float.IsInfinity(p.x) || float.IsInfinity(p.z))
				{
					dropped++;
					continue;
				}

				int slot = 0;
				if (s.rings.Count > 0)
				{
					// The ring goes by the distance in the disk plane only (x and z), turned into
					// metres; height above the plane is ignored.
					int ring = RingOf(s, Math.Sqrt((double)p.x * p.x + (double)p.z * p.z) * unit);
					// Slots run bright then faint per ring when split. Example: stride 2, ring
					// index 3, faint type: slot 7.
					slot = ring * stride + (split && IsFaint(s, ring, typeOf[i]) ? 1 : 0);
				}
				per[slot].Add(q);
			}
			if (dropped > 0)
				Debug.Log("[SYTANIA] dropped " + dropped + " stars with broken (NaN) positions"
					+ " -- Galactic Disk with armCount = 0 makes these; they never drew");

			for (int slot = 0; slot < slots; slot++)
			{
				ParticleSystem.Particle[] arr = per[slot].ToArray();
				// Each slot is cut into renderers of at most CHUNK stars. Example: 600,000 stars
				// give 250,000, 250,000 and 100,000.
				for (int start = 0; start < arr.Length; start += CHUNK)
				{
					int n = Math.Min(CHUNK, arr.Length - start);
					var go = new GameObject("OBSANIXStarChunk_r" + slot + "_" + newChunks.Count)
					{
						layer = StarLayer >= 0 ? StarLayer : disk.gameObject.layer
					};
					go.transform.SetParent(disk.transform, false);

					var psc = go.AddComponent<ParticleSystem>();
					// Nothing is emitted; maxParticles matches the stars set below, so all of them
					// fit.
					psc.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
					var main = psc.main;
					main.playOnAwake = false;
					main.loop = false;
					main.maxParticles = n;
					main.simulationSpace = ParticleSystemSimulationSpace.Local;
					main.scalingMode = ParticleSystemScalingMode.Local;
					go.transform.localScale = disk.transform.localScale;
					main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;

					var emission = psc.emission;
					emission.enabled = false;
					var shape = psc.shape;
					shape.enabled = false;

					var r2 = go.GetComponent<ParticleSystemRenderer>();
					r2.sharedMaterial = mat;
					r2.sortMode = ParticleSystemSortMode.None;
					// screen-size limits from the config, where set
					if (s.maxScreenSize > 0) r2.maxParticleSize = s.maxScreenSize;
					if (s.minScreenSize > 0) r2.minParticleSize = s.minScreenSize;
					r2.shadowCastingMode = ShadowCastingMode.Off;
					r2.receiveShadows = false;

					var sub = new ParticleSystem.Particle[n];
					Array.Copy(arr, start, sub, 0, n);
					psc.SetParticles(sub, n);
					psc.Pause();	// draws every frame without simulating: position is fixed
					// The slot number is turned back into the ring (slot / stride) and the half
					// (odd slot = faint).
					newChunks.Add(new Chunk { r = r2, ring = s.rings.Count > 0 ? slot / stride : -1, faint = stride == 2 && slot % 2 == 1 });
				}
				if (s.rings.Count > 0)
					Debug.Log(string.Format(CultureInfo.InvariantCulture,
						"[SYTANIA] ring {0} ({1:N0}-{2:N0} ly){3}: {4} stars",
						slot / stride + 1, s.rings[slot / stride][0] / KerbalLy, s.rings[slot / stride][1] / KerbalLy,
						stride == 2 ? slot % 2 == 1 ? " faint" : " bright" : "", arr.Length));
			}
			Debug.Log("[SYTANIA] split " + stars.Length + " stars into " + newChunks.Count + " particle systems");
		}

		// Decides which chunks of a disk are wanted this frame: none when the camera is
		// beyond the disk's hiding distance or a streamer takes over, and otherwise the
		// rings near the camera -- a ring's faint stars only in the camera's own ring.
		void HideIfFar(UnityEngine.Component disk)
		{
			object cfg = configField.GetValue(disk);
			string planetName = cfg == null ? null : planetField.GetValue(cfg) as string;
			Settings s;
			if (planetName == null || !settings.TryGetValue(planetName, out s))
				return;

			ParticleSystemRenderer own = disk.GetComponent<ParticleSystemRenderer>();
			List<Chunk> cs;
			if (chunks.TryGetValue(disk, out cs))
			{
				// Once chunks exist they carry the stars, so the disk's own renderer is kept off.
				if (own != null && own.enabled)
					own.enabled = false;
			}
			else
			{
				// A disk with star types but no chunks yet is left as it is until it is split.
				if (s.types.Count > 0 || own == null)
					return;
				Chunk c;
				if (!ownChunks.TryGetValue(disk, out c))
					ownChunks[disk] = c = new Chunk { r = own, ring = -1 };
				cs = new List<Chunk> { c };
			}

			CelestialBody body = FlightGlobals.GetBodyByName(planetName);
			Camera cam = ScaledCamera.Instance != null ? ScaledCamera.Instance.cam : null;
			if (body == null || cam == null)
				return;
			Vector3d centre = ScaledSpace.LocalToScaledSpace(body.position);
			double camDist = ((Vector3d)cam.transform.position - centre).magnitude;
			double limit = double.MaxValue;
			if (!string.IsNullOrEmpty(s.hideBeyondBody))
			{
				CelestialBody other = FlightGlobals.GetBodyByName(s.hideBeyondBody);
				if (other != null)
					limit = (ScaledSpace.LocalToScaledSpace(other.position) - centre).magnitude * s.hideBeyondFactor;
			}
			if (s.hideBeyondDistance > 0)
				limit = Math.Min(limit, s.hideBeyondDistance / ScaledSpace.ScaleFactor);
			bool near = camDist <= limit;
			if (StarStreamer.TakesOver(planetName))
				near = false;

			bool[] ringOn = null;
			int camRing = -2;
			if (s.rings.Count > 0)
			{
				Transform t = disk.transform;
				Quaternion turn;
				// The camera is put in the disk's frame, including the turn last recorded by
				// FollowGas, identity if there is none.
				Vector3 local = Quaternion.Inverse((starTurn.TryGetValue(disk, out turn) ? turn : Quaternion.identity) * t.rotation)
					* (cam.transform.position - t.position);
				double scale = ScaledSpace.ScaleFactor;
				double across = Math.Sqrt((double)local.x * local.x + (double)local.z * local.z) * scale;
				double off = Math.Abs((double)local.y) * scale;
				ringOn = new bool[s.rings.Count];
				if (s.ringNeighbours >= 0)
				{
					// The camera counts as in the disk within the margin of the plane and no
					// farther out than the last ring's outer edge plus the margin.
					bool inDisk = off <= s.ringMargin && across <= s.rings[s.rings.Count - 1][1] + s.ringMargin;
					int ring = RingOf(s, across);
					for (int i = 0; i < s.rings.Count; i++)
						ringOn[i] = inDisk && Math.Abs(i - ring) <= s.ringNeighbours;
					camRing = inDisk ? ring : -1;
					int last;
					if (!lastRing.TryGetValue(disk, out last) || last != camRing)
					{
						lastRing[disk] = camRing;
						Debug.Log(string.Format(CultureInfo.InvariantCulture,
							"[SYTANIA] {0}: camera {1:N0} ly from the centre, {2:N0} ly off the plane -> {3} (faint stars: only this ring)",
							planetName, across / KerbalLy, off / KerbalLy,
							inDisk
								? "in ring " + (ring + 1) + ", drawing rings " + Math.Max(1, ring + 1 - s.ringNeighbours)
									+ "-" + Math.Min(s.rings.Count, ring + 1 + s.ringNeighbours)
								: "outside the disk, no rings"));
					}
				}
				else
				{
					for (int i = 0; i < s.rings.Count; i++)
					{
						// The first ring reaches the centre and the last reaches outward for ever.
						// A ring is on when the camera's distance to its band (the gap in the
						// plane combined with the height) is within the margin. Example: gap 3 and
						// height 4 give 5.
						double inner = i == 0 ? 0 : s.rings[i][0];
						double outer = i == s.rings.Count - 1 ? double.MaxValue : s.rings[i][1];
						double gap = Math.Max(0, Math.Max(inner - across, across - outer));
						ringOn[i] = Math.Sqrt(gap * gap + off * off) <= s.ringMargin;
					}
				}
			}

			foreach (Chunk c in cs)
			{
				bool want = near && (c.ring < 0 || ringOn == null || ringOn[c.ring]);
				// camRing is -2 without rings or in margin mode, where faint chunks follow their
				// ring. It is -1 outside the disk, where no faint chunk is drawn.
				if (c.faint && camRing != -2)
					want = want && c.ring == camRing;
				c.want = want;
			}
		}

		// Turns the stars of a disk with the nebula it sits inside, about the disk's own
		// axis, from the nebula's rotation when it was first read.
		void FollowGas(UnityEngine.Component disk)
		{
			List<Chunk> cs;
			if (!chunks.TryGetValue(disk, out cs))
				return;

			// The nebula of the body the disk sits inside, found by name.
			Nebula neb;
			if (!gasOf.TryGetValue(disk, out neb) || neb == null)
			{
				object cfg = configField.GetValue(disk);
				string planetName = cfg == null ? null : planetField.GetValue(cfg) as string;
				neb = null;
				foreach (Nebula n in UnityEngine.Object.FindObjectsOfType<Nebula>())
				{
					if (n != null && n.material != null && n.parentBody != null
						&& n.parentBody.name == planetName)
					{
						neb = n;
						break;
					}
				}
				gasOf[disk] = neb;
				// a newly found nebula gets a fresh first reading
				gasTurn0.Remove(disk);
				if (neb == null)
					return;
			}
			if (neb.material == null)
				return;

			// The nebula's rotation in radians; only the change since the first reading turns the
			// stars.
			float t = neb.material.GetFloat("_Rotation");
			float zero;
			if (!gasTurn0.TryGetValue(disk, out zero))
				gasTurn0[disk] = zero = t;
			Quaternion global = UnityEngine.Quaternion.Euler(0, (t - zero) * Mathf.Rad2Deg, 0);
			// about the disk's own axis, not the world's
			Quaternion q = UnityEngine.Quaternion.Inverse(disk.transform.rotation) * global * disk.transform.rotation;
			foreach (Chunk c in cs)
			{
				if (c.r != null && c.r.transform != disk.transform)
					c.r.transform.localRotation = q;
			}
			starTurn[disk] = global;
		}

		void Scan()
		{
			disks.Clear();
			foreach (UnityEngine.Component d in UnityEngine.Object.FindObjectsOfType(diskType))
			{
				object cfg = configField.GetValue(d);
				string planetName = cfg == null ? null : planetField.GetValue(cfg) as string;
				Settings s;
				if (planetName == null || !settings.TryGetValue(planetName, out s))
					continue;
				if (!Matches(s, cfg))
					continue;		// a different galaxy for the same planet

				disks.Add(d);

				var particles = particlesField.GetValue(d) as ParticleSystem.Particle[];
				if (particles == null || particles.Length == 0)
					continue;
				Array last;
				// The Galactic Disk hands over a new array each time it rebuilds, so a reference
				// that differs from the one last handled means the stars lost their types and must
				// be done again; the same reference means this disk is already done.
				if (done.TryGetValue(d, out last) && last == particles)
					continue;

				// a disk with no star types has nothing of its own to change
				if (s.types.Count == 0)
				{
					// Marked done so the next scans skip it; HideIfFar treats its own renderer as
					// a single chunk.
					done[d] = particles;
					continue;
				}
				Nebula neb = null;
				if (s.shape != null)
				{
					// the shape's nebula, by name; until it exists the disk is left as it is
					foreach (Nebula n in UnityEngine.Object.FindObjectsOfType<Nebula>())
						if (n != null && n.settings != null && n.material != null
							&& n.settings.name == s.shape.nebula)
						{
							neb = n;
							break;
						}
					// The disk is not marked done, so the next scan tries again.
					if (neb == null)
						continue;
				}

				// the mesh is built at the disk's renderScale, so star sizes are scaled by
				// its inverse
				float renderScale = renderScaleField != null
					? (float)renderScaleField.GetValue(cfg) : 1f;
				if (renderScale <= 0)
					renderScale = 1f;
				// Types are picked before Reshape moves the stars, so the core blend goes by where
				// the Galactic Disk put each star, not where the shape puts it.
				int[] typeOf = Apply(particles, s, 1 / renderScale,
					d.transform.localScale.x * ScaledSpace.ScaleFactor);
				if (neb != null)
					Reshape(particles, s, s.shape, neb, d.transform);
				var ps = d.GetComponent<ParticleSystem>();
				if (ps != null)
				{
					// The coloured stars are written back to the disk's own system before Split
					// copies them into chunks and turns its renderer off.
					ps.SetParticles(particles, particles.Length);
					ps.Pause();
					Split(d, ps, particles, s, typeOf);
				}
				done[d] = particles;
				Debug.Log("[SYTANIA] gave " + particles.Length + " Galactic Disk stars their types at " + planetName);
			}
		}

		static bool Matches(Settings s, object cfg)
		{
			// Without a galaxyRadius, every disk of the planet matches.
			if (s.galaxyRadius <= 0 || radiusField == null)
				return true;
			// A relative tolerance of 1e-4. Example: radius 50000 matches within 5.
			return Mathf.Abs((float)radiusField.GetValue(cfg) - s.galaxyRadius) <= 1e-4f * Mathf.Abs(s.galaxyRadius);
		}

		// Colors and sizes each star from one of its configured types.  'sizeScale' scales
		// every size; 'unit' turns a local position into metres for the core.
		static int[] Apply(ParticleSystem.Particle[] stars, Settings s, float sizeScale,
			double unit)
		{
			// A fixed seed gives each star the same type, colour and size on every rebuild, so a
			// recoloured disk looks the same as before the rebuild.
			var rnd = new System.Random(s.seed);
			int n = s.types.Count;
			var typeOf = new int[stars.Length];
			bool cored = s.coreRadius > 0 && s.types.Exists(x => x.coreCount >= 0);
			var weights = new double[n];
			for (int i = 0; i < stars.Length; i++)
			{
				double total = s.total;
				if (cored)
				{
					var p = stars[i].position;
					// distance from the centre, as a share of the core radius
					double dist = Math.Min(1, Math.Sqrt((double)p.x * p.x + (double)p.y * p.y + (double)p.z * p.z)
						* unit / s.coreRadius);
					total = 0;
					for (int k = 0; k < n; k++)
					{
						StarType t = s.types[k];
						// a type with no coreCount is the same at every radius
						weights[k] = t.coreCount >= 0 ? t.coreCount + (t.count - t.coreCount) * dist : t.count;
						total += weights[k];
					}
				}
				double pick = rnd.NextDouble() * total;
				int ti = 0;
				// Walks the types, taking each one's weight off the pick until it reaches zero or
				// below; the last type takes whatever is left. Example: counts 3 and 1, total 4: a
				// pick of 3.5 leaves 0.5 after type 0 and lands on type 1, and a pick of 2 stops
				// at type 0.
				while (ti < n - 1 && (pick -= cored ? weights[ti] : s.types[ti].count) > 0)
					ti++;
				StarType type = s.types[ti];

				float b = Mathf.Lerp(type.minBrightness, type.maxBrightness, (float)rnd.NextDouble());

				float jit = s.jitter;
				Color c = type.color;
				c.r = Mathf.Clamp01(c.r + ((float)rnd.NextDouble() * 2 - 1) * jit);
				c.g = Mathf.Clamp01(c.g + ((float)rnd.NextDouble() * 2 - 1) * jit);
				c.b = Mathf.Clamp01(c.b + ((float)rnd.NextDouble() * 2 - 1) * jit);
				c.a = Mathf.Clamp01(b);

				stars[i].startColor = c;
				stars[i].startSize = Mathf.Lerp(type.minSize, type.maxSize, (float)rnd.NextDouble()) * sizeScale;
				typeOf[i] = ti;
			}
			return typeOf;
		}

		// The shape: blobs (x, z, radius) across the nebula's box, from -1 to 1.  A point is
		// kept more often the more the blobs add up there, between 'edge' and 'full'.
		class Shape
		{
			public string nebula;
			public float scale = 1f;			// shape units to the nebula's half box
			public float tiltX;				// rotates the shape out of the disk plane, degrees
			public float turnY;				// turns the shape about its axis, degrees
			public float thick = 0.22f;
			public float thickEdge = 0.3f;
			public float thickSoft = 1.4f;
			public float edge = 0.025f;
			public float full = 0.6f;
			public List<Vector3> blobs = new List<Vector3>();
		}

		// Moves every star to a point of the shape, laid in the nebula's box and turned
		// with it, in the disk's own local frame.
		static void Reshape(ParticleSystem.Particle[] stars, Settings s, Shape sh, Nebula neb, Transform diskT)
		{
			// A seed apart from Apply's, so the positions are not tied to the colour picks. The
			// same seed gives the same shape.
			var rnd = new System.Random(s.seed * 7919 + 17);
			Vector3 box = neb.transform.lossyScale;
			Vector4 domain = neb.material.GetVector("_DomainScale");
			// The material's domain scale, where set, replaces the transform's size.
			if (domain.x > 0)
				box = new Vector3(domain.x, domain.y, domain.z);
			float turn = neb.material.GetFloat("_Rotation");
			Vector3 offset = neb.transform.position - diskT.position;
			Quaternion toDisk = Quaternion.Inverse(diskT.rotation);
			// Kept above zero so the division cannot blow up.
			float scale = Mathf.Max(diskT.localScale.x, 1e-30f);
			int shaped = 0;
			for (int i = 0; i < stars.Length; i++)
			{
				float x = 0, z = 0, area = 0;
				// Up to 60 tries, each kept with the chance of the shape's area there. If none is
				// kept, the last point stays, so some stars land where the shape is thin.
				for (int tries = 0; tries < 60; tries++)
				{
					x = (float)(rnd.NextDouble() * 2 - 1);
					z = (float)(rnd.NextDouble() * 2 - 1);
					area = ShapeArea(sh, x, z);
					if (rnd.NextDouble() < area)
						break;
				}
				// A star is thickEdge of the full thickness where the area is 0, and the full
				// thickness where it is 1. Example: 0.22 * 0.3 = 0.066 at the edge.
				float thick = sh.thick * Mathf.Lerp(sh.thickEdge, 1f, area);
				// Example: thickSoft 1.4 divides the spread by about 1.67.
				float y = Gauss(rnd) * thick / Mathf.Sqrt(2f * sh.thickSoft);
				Vector3 p = RotY(RotX(new Vector3(x, y, z) * sh.scale, -sh.tiltX), -sh.turnY);
				// Shape units from -1 to 1 reach half the box on each side.
				Vector3 inBox = new Vector3(p.x * box.x * 0.5f, p.y * box.y * 0.5f, p.z * box.z * 0.5f);
				// Turned by the nebula's rotation, negated, then moved by the nebula's place
				// relative to the disk.
				float cos = Mathf.Cos(-turn);
				float sin = Mathf.Sin(-turn);
				Vector3 world = new Vector3(cos * inBox.x - sin * inBox.z, inBox.y, sin * inBox.x + cos * inBox.z) + offset;
				// Into the disk's local frame: the disk's rotation and scale are taken out.
				stars[i].position = toDisk * world / scale;
				shaped++;
			}
			Debug.Log(string.Format(CultureInfo.InvariantCulture,
				"[SYTANIA] shaped {0} stars to the {1} nebula (box {2:E3}, turn {3:F1} deg)",
				shaped, sh.nebula, box.x, turn * Mathf.Rad2Deg));
		}

		// How much of the shape is at (x, z): the blobs summed, smoothstepped from edge to full.
		static float ShapeArea(Shape sh, float x, float z)
		{
			float sum = 0f;
			foreach (Vector3 blob in sh.blobs)
			{
				float dx = x - blob.x;
				// A blob is x, z centre, then radius, so its y holds z.
				float dz = z - blob.y;
				float d = Mathf.Sqrt(dx * dx + dz * dz) / blob.z;
				// A blob falls off as a Gaussian. Example: at one radius, exp(-2) is about 0.135.
				sum += Mathf.Exp(-d * d * 2f);
			}
			float k = Mathf.Clamp01((sum - sh.edge) / (sh.full - sh.edge));
			return k * k * (3f - 2f * k);
		}

		static Vector3 RotY(Vector3 v, float deg)
		{
			float rad = deg * Mathf.Deg2Rad;
			float cos = Mathf.Cos(rad);
			float sin = Mathf.Sin(rad);
			return new Vector3(cos * v.x - sin * v.z, v.y, sin * v.x + cos * v.z);
		}

		static Vector3 RotX(Vector3 v, float deg)
		{
			float rad = deg * Mathf.Deg2Rad;
			float cos = Mathf.Cos(rad);
			float sin = Mathf.Sin(rad);
			return new Vector3(v.x, cos * v.y - sin * v.z, sin * v.y + cos * v.z);
		}

		// A normally distributed number, by Box-Muller.
		static float Gauss(System.Random r)
		{
			// Kept above zero because Log(0) is infinite.
			double u = Math.Max(r.NextDouble(), 1e-6);
			double v = r.NextDouble();
			return (float)(Math.Sqrt(-2 * Math.Log(u)) * Math.Cos(2 * Math.PI * v));
		}
	}
}
