// Stand-in for the game's own API that the parts call: scenes and addons, the loaded assemblies, bodies,
// orbits, vessels and parts, scaled space, the cameras, the map and its orbit lines, the sky.
// The host (stubs/KSP) builds these from the install and runs them.
using System;
using System.Collections.Generic;
using System.Reflection;
using KSP.UI.Screens.Mapview;
using UnityEngine;

public enum GameScenes { LOADING, LOADINGBUFFER, MAINMENU, SETTINGS, CREDITS, SPACECENTER, EDITOR, FLIGHT, TRACKSTATION, PSYSTEM }

public static class HighLogic
{
    public static GameScenes LoadedScene { get; internal set; } = GameScenes.LOADING;
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2, EveryScene = -1, MainMenu = 2, SpaceCentre = 5, Flight = 7, TrackingStation = 8 }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;
        public string name;
        public string path;
    }

    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public static class KSPUtil
{
    /// <summary>The folder that holds GameData, with a trailing separator.</summary>
    public static string ApplicationRootPath { get; internal set; } = "";
}

public class Orbit
{
    public CelestialBody referenceBody;
    public double semiMajorAxis, eccentricity, inclination, LAN, argumentOfPeriapsis, meanAnomalyAtEpoch;

    public double semiMinorAxis => semiMajorAxis * Math.Sqrt(Math.Abs(1 - eccentricity * eccentricity));

    /// <summary>
    /// The offset from the parent at eccentric anomaly E (radians), in the orbit's frame (z up):
    /// periapsis along x before the argument of periapsis, the inclination and the node turn it.
    /// </summary>
    public Vector3d getRelativePositionFromEccAnomalyWithSemiMinorAxis(double E, double smA)
    {
        double a = Math.Abs(semiMajorAxis), px, py;
        if (eccentricity < 1) { px = a * (Math.Cos(E) - eccentricity); py = smA * Math.Sin(E); }
        else { px = a * (eccentricity - Math.Cosh(E)); py = smA * Math.Sinh(E); }
        double d2r = Math.PI / 180, w = argumentOfPeriapsis * d2r, i = inclination * d2r, n = LAN * d2r;
        double x1 = px * Math.Cos(w) - py * Math.Sin(w), y1 = px * Math.Sin(w) + py * Math.Cos(w);
        double y2 = y1 * Math.Cos(i), z2 = y1 * Math.Sin(i);
        return new Vector3d(x1 * Math.Cos(n) - y2 * Math.Sin(n), x1 * Math.Sin(n) + y2 * Math.Cos(n), z2);
    }

    /// <summary>The eccentric anomaly at the epoch, from the mean anomaly by Newton's method.</summary>
    public double EccentricAnomalyAtEpoch()
    {
        double M = meanAnomalyAtEpoch, E = eccentricity < 1 ? M : Math.Sign(M) * Math.Log(1 + Math.Abs(M));
        for (int k = 0; k < 50; k++)
            E -= eccentricity < 1
                ? (E - eccentricity * Math.Sin(E) - M) / (1 - eccentricity * Math.Cos(E))
                : (eccentricity * Math.Sinh(E) - E - M) / (eccentricity * Math.Cosh(E) - 1);
        return E;
    }

    /// <summary>The offset from the parent at the epoch, in the world's frame.</summary>
    public Vector3d PositionAtEpoch()
    {
        return getRelativePositionFromEccAnomalyWithSemiMinorAxis(EccentricAnomalyAtEpoch(), semiMinorAxis).xzy;
    }
}

public class OrbitDriver
{
    public Orbit orbit;
    /// <summary>The body's or vessel's offset from its parent body.</summary>
    public Vector3d pos;
    public CelestialBody celestialBody;
}

public class CelestialBody : MonoBehaviour
{
    private Vector3d pos;
    public string bodyName;
    public double Radius;
    public bool isStar;
    /// <summary>Whether it has an atmosphere, and how high it reaches above the surface, in metres.</summary>
    public bool atmosphere;
    public double atmosphereDepth;
    public CelestialBody referenceBody;
    public OrbitDriver orbitDriver;
    public GameObject scaledBody;
    public MapObject MapObject;
    public readonly List<CelestialBody> orbitingBodies = new List<CelestialBody>();

    public Orbit orbit => orbitDriver != null ? orbitDriver.orbit : null;

    /// <summary>The body's place in double precision; its transform carries the same place in float.</summary>
    public Vector3d position
    {
        get { return pos; }
        set { pos = value; transform.position = value; }
    }

    public Transform GetTransform() { return transform; }
}

public class AvailablePart
{
    public string name;
    public string title;
}

public class Part : MonoBehaviour
{
    public double temperature;
    public AvailablePart partInfo;
    public Vessel vessel;
}

public class Vessel : MonoBehaviour
{
    public string vesselName;
    public readonly List<Part> parts = new List<Part>();
    public OrbitDriver orbitDriver;
    public MapObject mapObject;

    public Orbit orbit => orbitDriver != null ? orbitDriver.orbit : null;
    public CelestialBody mainBody => orbit != null ? orbit.referenceBody : null;

    public Transform GetTransform() { return transform; }
    public Vector3d GetWorldPos3D() { return mainBody != null ? mainBody.position + orbitDriver.pos : (Vector3d)transform.position; }
}

public static class FlightGlobals
{
    public static List<CelestialBody> Bodies { get; } = new List<CelestialBody>();
    public static Vessel ActiveVessel { get; internal set; }

    public static CelestialBody GetBodyByName(string name)
    {
        foreach (CelestialBody b in Bodies)
            if (b != null && b.bodyName == name) return b;
        return null;
    }
}

/// <summary>Scaled space: the map's world, the local one divided by ScaleFactor.</summary>
public static class ScaledSpace
{
    public static double ScaleFactor => 6000.0;
    public static double InverseScaleFactor => 1.0 / 6000.0;

    public static Vector3d LocalToScaledSpace(Vector3d local) { return local * InverseScaleFactor; }
    public static Vector3d ScaledToLocalSpace(Vector3d scaled) { return scaled * ScaleFactor; }
}

public class ScaledCamera : MonoBehaviour
{
    public static ScaledCamera Instance { get; internal set; }
    public Camera cam;
}

public class PlanetariumCamera : MonoBehaviour
{
    public static PlanetariumCamera fetch { get; internal set; }
    public MapObject target;
    internal Camera camera;

    public Transform GetCameraTransform() { return camera.transform; }
}

public static class MapView
{
    public static bool MapIsEnabled { get; internal set; }
}

public class MapObject : MonoBehaviour
{
    public enum ObjectType { Null, Generic, CelestialBody, Vessel, ManeuverNode, Periapsis, Apoapsis }

    public ObjectType type;
    public CelestialBody celestialBody;
    public Vessel vessel;
    /// <summary>Its node on the map, there only while a map is shown.</summary>
    public MapNode uiNode;
}

namespace KSP.UI.Screens.Mapview
{
    public class MapNode
    {
        public Sprite Icon { get; private set; }
        public MapNode(Sprite icon) { Icon = icon; }
        public void SetIcon(Sprite sprite) { Icon = sprite; }
    }
}

/// <summary>Places a map object on the scaled-space copy of its target, each frame.</summary>
public class ScaledMovement : MonoBehaviour
{
    public MapObject.ObjectType type;
    public CelestialBody celestialBody;
    public Transform tgtRef;
    public bool firstUpdate;

    void LateUpdate() { OnLateUpdate(); }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnLateUpdate()
    {
        if (tgtRef == null) return;
        // Stock: the target's float position, scaled down.
        transform.position = ScaledSpace.LocalToScaledSpace(tgtRef.position);
        transform.localRotation = tgtRef.rotation;
        firstUpdate = false;
    }
}

/// <summary>Draws an orbit as a line of points in scaled space.</summary>
public class OrbitRendererBase : MonoBehaviour
{
    public Orbit orbit { get; set; }
    private Vectrosity.VectorLine orbitLine;
    /// <summary>Degrees of eccentric anomaly between two points of a closed orbit.</summary>
    public double sampleResolution = 2;
    /// <summary>The first eccentric anomaly of an open orbit's line, and the step between its points.</summary>
    private double st, itv;

    void Awake() { orbitLine = new Vectrosity.VectorLine("Orbit", new List<Vector3>(new Vector3[(int)(360 / sampleResolution) + 1])); }

    void LateUpdate()
    {
        if (orbit == null || orbit.referenceBody == null) return;
        UpdateSpline();
        if (MapView.MapIsEnabled || HighLogic.LoadedScene == GameScenes.TRACKSTATION) DrawSpline();
    }

    /// <summary>Stock: every point is the parent's float position plus the offset, in scaled space.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateSpline()
    {
        List<Vector3> pts = orbitLine.points3;
        Vector3 parent = orbit.referenceBody.transform.position;
        double smA = orbit.semiMinorAxis;
        if (orbit.eccentricity < 1)
        {
            int n = Math.Min((int)Math.Floor(360.0 / sampleResolution), pts.Count);
            for (int i = 0; i < n; i++)
                pts[i] = ScaledSpace.LocalToScaledSpace(parent + (Vector3)orbit.getRelativePositionFromEccAnomalyWithSemiMinorAxis(i * sampleResolution * Math.PI / 180, smA).xzy);
            pts[pts.Count - 1] = pts[0];
        }
        else
        {
            // The open branch, out to where it is ten times the periapsis distance.
            double eMax = Acosh((10 * (orbit.eccentricity - 1) + 1) / orbit.eccentricity);
            st = -eMax;
            itv = 2 * eMax / (pts.Count - 1);
            for (int i = 0; i < pts.Count; i++)
                pts[i] = ScaledSpace.LocalToScaledSpace(parent + (Vector3)orbit.getRelativePositionFromEccAnomalyWithSemiMinorAxis(st + itv * i, smA).xzy);
        }
    }

    private static double Acosh(double x) { return Math.Log(x + Math.Sqrt(x * x - 1)); }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DrawSpline() { orbitLine.Draw3D(); }
}

namespace Vectrosity
{
    public class VectorLine
    {
        public string name;
        public List<Vector3> points3;
        /// <summary>When set, the points are local to it.</summary>
        public Transform drawTransform;
        /// <summary>Where the last Draw3D put the points, in the world.</summary>
        public readonly List<Vector3> drawn = new List<Vector3>();

        public VectorLine(string name, List<Vector3> points) { this.name = name; points3 = points; }

        public void Draw3D()
        {
            drawn.Clear();
            foreach (Vector3 p in points3) drawn.Add(drawTransform != null ? drawTransform.TransformPoint(p) : p);
        }
    }
}

public class SpaceCenter : MonoBehaviour
{
    public static SpaceCenter Instance { get; internal set; }
    public Transform SpaceCenterTransform;
}

public static class Planetarium
{
    public static QuaternionD Rotation { get; set; } = QuaternionD.identity;
}

public class Sun : MonoBehaviour
{
    public static Sun Instance { get; internal set; }
    public CelestialBody sun;
}

/// <summary>The sky's galaxy cube, whose colour range the game writes each frame.</summary>
public class GalaxyCubeControl : MonoBehaviour
{
    public static GalaxyCubeControl Instance { get; internal set; }
    public Color minGalaxyColor, maxGalaxyColor;
    internal Color gameMin = new Color(0.1f, 0.1f, 0.1f, 1f), gameMax = new Color(0.4f, 0.4f, 0.4f, 1f);

    void LateUpdate()
    {
        minGalaxyColor = gameMin;
        maxGalaxyColor = gameMax;
    }
}
