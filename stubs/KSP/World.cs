// Stand-in for the game's world building: the bodies, once, and each scene's vessel, space centre, sky and
// scaled camera, all from the install's own BODY, VESSEL, SPACECENTER and CAMERA nodes (see the README).
using System;
using System.Globalization;
using KSP.UI.Screens.Mapview;
using UnityEngine;

namespace KSP
{
    /// <summary>
    /// Builds a still world. Each body is placed once, at its offset for its orbit's epoch, and
    /// nothing here moves it again. In the game, bodies move along their orbits as time passes.
    /// </summary>
    public static class World
    {
        /// <summary>The icon a map node shows until a mod gives it its own.</summary>
        public static readonly Sprite DefaultIcon =
            Sprite.Create(new Texture2D(16, 16), new Rect(0, 0, 16, 16), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.Tight, Vector4.zero);

        private static Vector3d Vector(ConfigNode node, string key)
        {
            string v = node.GetValue(key);
            if (v == null) return Vector3d.zero;
            string[] p = v.Split(',');
            return new Vector3d(D(p[0]), D(p[1]), D(p[2]));
        }

        private static double D(string s) { return double.Parse(s.Trim(), CultureInfo.InvariantCulture); }

        private static GameObject Kept(string name)
        {
            var go = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return go;
        }

        /// <summary>
        /// Every BODY node becomes a body with its scaled-space copy and map object; a body with a
        /// referenceBody gets its ORBIT, an orbit line, and its place at its parent's plus the orbit's offset.
        /// </summary>
        public static void BuildBodies()
        {
            var nodes = GameDatabase.Instance.GetConfigNodes("BODY");
            foreach (ConfigNode n in nodes)
            {
                var body = Kept(n.GetValue("name")).AddComponent<CelestialBody>();
                body.bodyName = n.GetValue("name");
                n.TryGetValue("radius", ref body.Radius);
                n.TryGetValue("star", ref body.isStar);
                n.TryGetValue("atmosphereDepth", ref body.atmosphereDepth);
                body.atmosphere = body.atmosphereDepth > 0;
                FlightGlobals.Bodies.Add(body);

                body.scaledBody = Kept(body.bodyName + " scaled");
                body.MapObject = body.scaledBody.AddComponent<MapObject>();
                body.MapObject.type = MapObject.ObjectType.CelestialBody;
                body.MapObject.celestialBody = body;
                var mover = body.scaledBody.AddComponent<ScaledMovement>();
                mover.type = MapObject.ObjectType.CelestialBody;
                mover.celestialBody = body;
                mover.tgtRef = body.transform;
            }
            foreach (ConfigNode n in nodes)
            {
                CelestialBody body = FlightGlobals.GetBodyByName(n.GetValue("name"));
                body.referenceBody = FlightGlobals.GetBodyByName(n.GetValue("referenceBody"));
                ConfigNode o = n.GetNode("ORBIT");
                if (body.referenceBody == null || o == null) continue;
                body.referenceBody.orbitingBodies.Add(body);
                var orbit = new Orbit { referenceBody = body.referenceBody };
                o.TryGetValue("semiMajorAxis", ref orbit.semiMajorAxis);
                o.TryGetValue("eccentricity", ref orbit.eccentricity);
                o.TryGetValue("inclination", ref orbit.inclination);
                o.TryGetValue("LAN", ref orbit.LAN);
                o.TryGetValue("argumentOfPeriapsis", ref orbit.argumentOfPeriapsis);
                o.TryGetValue("meanAnomalyAtEpoch", ref orbit.meanAnomalyAtEpoch);
                body.orbitDriver = new OrbitDriver { orbit = orbit, pos = orbit.PositionAtEpoch(), celestialBody = body };
                Kept(body.bodyName + " orbit").AddComponent<OrbitRendererBase>().orbit = orbit;
            }
            foreach (ConfigNode n in nodes)
            {
                CelestialBody body = FlightGlobals.GetBodyByName(n.GetValue("name"));
                if (body.referenceBody == null) body.position = Vector(n, "position");
            }
            foreach (CelestialBody b in FlightGlobals.Bodies) Place(b);

            var sun = Kept("Sun").AddComponent<Sun>();
            sun.sun = FlightGlobals.Bodies.Find(b => b.isStar);
            Sun.Instance = sun;
        }

        private static Vector3d Place(CelestialBody b)
        {
            if (b.referenceBody == null || b.orbitDriver == null) return b.position;
            return b.position = Place(b.referenceBody) + b.orbitDriver.pos;
        }

        /// <summary>A scene's own objects: its sky, the scaled camera, the map, and the vessel or space centre.</summary>
        public static void BuildScene(GameScenes scene)
        {
            ConfigNode camNode = Array.Find(GameDatabase.Instance.GetConfigNodes("CAMERA"), c => c.GetValue("scene") == scene.ToString());
            bool map = false;
            if (camNode != null && scene == GameScenes.FLIGHT) camNode.TryGetValue("mapView", ref map);
            MapView.MapIsEnabled = scene == GameScenes.FLIGHT && map;

            GalaxyCubeControl.Instance = new GameObject("GalaxyCubeControl").AddComponent<GalaxyCubeControl>();

            Vessel vessel = scene == GameScenes.FLIGHT || scene == GameScenes.TRACKSTATION ? BuildVessel() : null;
            FlightGlobals.ActiveVessel = scene == GameScenes.FLIGHT ? vessel : null;

            Vector3d subject = Vector3d.zero;
            MapObject target = null;
            ConfigNode sc = GameDatabase.Instance.GetConfigNodes("SPACECENTER") is ConfigNode[] scs && scs.Length > 0 ? scs[0] : null;
            CelestialBody home = sc != null ? FlightGlobals.GetBodyByName(sc.GetValue("body")) : null;
            if (scene == GameScenes.SPACECENTER && home != null)
            {
                var ksc = new GameObject("SpaceCenter").AddComponent<SpaceCenter>();
                ksc.SpaceCenterTransform = ksc.transform;
                ksc.transform.position = subject = home.position + Vector(sc, "position");
                SpaceCenter.Instance = ksc;
            }
            else if (scene == GameScenes.FLIGHT && vessel != null)
            {
                subject = vessel.GetWorldPos3D();
                target = vessel.mapObject;
            }
            else if (scene == GameScenes.TRACKSTATION && camNode != null)
            {
                string name = camNode.GetValue("target");
                CelestialBody b = FlightGlobals.GetBodyByName(name);
                if (b != null) { subject = b.position; target = b.MapObject; }
                else if (vessel != null && vessel.vesselName == name) { subject = vessel.GetWorldPos3D(); target = vessel.mapObject; }
            }
            else if (home != null) subject = home.position;

            var camGo = new GameObject("ScaledCamera");
            var cam = camGo.AddComponent<Camera>();
            cam.cullingMask = 1 << 9 | 1 << 10;
            cam.nearClipPlane = 1f;
            cam.farClipPlane = 3e7f;
            camGo.transform.position = ScaledSpace.LocalToScaledSpace(subject + (camNode != null ? Vector(camNode, "offset") : Vector3d.zero));
            var scaled = camGo.AddComponent<ScaledCamera>();
            scaled.cam = cam;
            ScaledCamera.Instance = scaled;
            var planetarium = camGo.AddComponent<PlanetariumCamera>();
            planetarium.camera = cam;
            planetarium.target = target;
            planetarium.enabled = scene == GameScenes.TRACKSTATION || MapView.MapIsEnabled;
            PlanetariumCamera.fetch = planetarium;

            // The map's nodes exist while a map is shown.
            bool mapShown = scene == GameScenes.TRACKSTATION || MapView.MapIsEnabled;
            // Only bodies get a map node here, each made anew per scene with the same blank icon.
            // The vessel's map object is left without one, unlike the game's map, where vessels
            // show their own icons.
            foreach (CelestialBody b in FlightGlobals.Bodies)
                b.MapObject.uiNode = mapShown ? new MapNode(DefaultIcon) : null;
        }

        private static Vessel BuildVessel()
        {
            ConfigNode[] vs = GameDatabase.Instance.GetConfigNodes("VESSEL");
            if (vs.Length == 0) return null;
            ConfigNode n = vs[0];
            CelestialBody body = FlightGlobals.GetBodyByName(n.GetValue("body"));
            if (body == null) return null;
            var vessel = new GameObject(n.GetValue("name") ?? "Vessel").AddComponent<Vessel>();
            vessel.vesselName = vessel.name;
            // The vessel's orbit leaves every element at zero and only names its body. The
            // vessel's place is the config's fixed offset from that body, while the game works out
            // a vessel's place from its orbit.
            vessel.orbitDriver = new OrbitDriver { orbit = new Orbit { referenceBody = body }, pos = Vector(n, "position") };
            vessel.transform.position = vessel.GetWorldPos3D();
            vessel.mapObject = vessel.gameObject.AddComponent<MapObject>();
            vessel.mapObject.type = MapObject.ObjectType.Vessel;
            vessel.mapObject.vessel = vessel;
            foreach (ConfigNode p in n.GetNodes("PART"))
            {
                var part = new GameObject(p.GetValue("title") ?? "part").AddComponent<Part>();
                part.transform.SetParent(vessel.transform, false);
                part.partInfo = new AvailablePart { name = p.GetValue("name"), title = p.GetValue("title") };
                p.TryGetValue("temperature", ref part.temperature);
                part.vessel = vessel;
                vessel.parts.Add(part);
            }
            return vessel;
        }
    }
}
