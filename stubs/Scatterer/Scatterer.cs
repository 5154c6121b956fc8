// Stand-in for the Scatterer mod: a sky and an ocean for each planet, lit by the main sun and the other
// stars and shadowed by the other planets, and a planet-shine light for each body, all updated each frame.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Scatterer
{
    /// <summary>Scatterer's addon: in each scene, a manager for each planet and a planet-shine light for each body.</summary>
    [KSPAddon(KSPAddon.Startup.EveryScene, false)]
    public class Core : MonoBehaviour
    {
        public static Core Instance;
        public readonly ScattererCelestialBodiesManager scattererCelestialBodiesManager = new ScattererCelestialBodiesManager();
        public readonly List<PlanetShineLight> planetShineLights = new List<PlanetShineLight>();

        void Awake()
        {
            Instance = this;
            CelestialBody sun = Sun.Instance != null ? Sun.Instance.sun : null;
            if (sun == null) return;
            foreach (CelestialBody body in FlightGlobals.Bodies)
            {
                planetShineLights.Add(new PlanetShineLight
                {
                    source = body, sunCelestialBody = sun, isSun = body.isStar,
                    localLight = new GameObject(body.bodyName + " planetshine"),
                    scaledLight = new GameObject(body.bodyName + " scaled planetshine"),
                });
                if (!body.isStar) scattererCelestialBodiesManager.prolandManagers.Add(new ProlandManager(body, sun));
            }
        }

        void Update()
        {
            scattererCelestialBodiesManager.UpdateProlandManagers();
            foreach (PlanetShineLight light in planetShineLights) light.updateLight();
        }
    }

    public class ScattererCelestialBodiesManager
    {
        public readonly List<ProlandManager> prolandManagers = new List<ProlandManager>();
        /// <summary>The camera's altitude over the nearest planet.</summary>
        public float nearestAltitude;

        /// <summary>Finds the camera (the active vessel in flight, else the scaled camera), then updates each planet.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateProlandManagers()
        {
            Vector3d camera = FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.GetWorldPos3D()
                : ScaledSpace.ScaledToLocalSpace(ScaledCamera.Instance.cam.transform.position);
            nearestAltitude = float.PositiveInfinity;
            foreach (ProlandManager m in prolandManagers)
            {
                m.cameraPosition = camera;
                m.cameraAltitude = ((Vector3)camera - m.parentCelestialBody.transform.position).magnitude - (float)m.parentCelestialBody.Radius;
                nearestAltitude = Mathf.Min(nearestAltitude, m.cameraAltitude);
                m.Update();
            }
        }
    }

    /// <summary>One planet's sky and ocean, with its main sun, the other stars and the planets that can shadow it.</summary>
    public class ProlandManager
    {
        public CelestialBody parentCelestialBody, sunCelestialBody;
        public readonly List<CelestialBody> secondarySuns = new List<CelestialBody>();
        public readonly List<Vector3> secondarySunDirections = new List<Vector3>();
        public SkyNode m_skyNode;
        public OceanCameraUpdateHook oceanHook;
        public Vector3d cameraPosition;
        public float cameraAltitude;
        /// <summary>The main sun's direction, and its offset, from the planet.</summary>
        public Vector3 sunDirection, sunOffset;

        public ProlandManager(CelestialBody planet, CelestialBody sun)
        {
            parentCelestialBody = planet;
            sunCelestialBody = sun;
            m_skyNode = new SkyNode { prolandManager = this };
            oceanHook = new OceanCameraUpdateHook { manager = this };
            foreach (CelestialBody b in FlightGlobals.Bodies)
            {
                if (b.isStar && b != sun) { secondarySuns.Add(b); secondarySunDirections.Add(Vector3.zero); }
                else if (!b.isStar && b != planet) { m_skyNode.eclipseCasters.Add(b); m_skyNode.casterPositions.Add(Vector3.zero); }
            }
        }

        public void Update()
        {
            sunDirection = getDirectionToMainSun();
            sunOffset = getDirectionToCelestialBody(sunCelestialBody);
            UpdateSecondarySuns();
            m_skyNode.UpdateLightExtinctions();
            m_skyNode.UpdateEclipseCasters();
            oceanHook.updateCameraSpecificUniforms();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 getDirectionToMainSun()
        {
            return (sunCelestialBody.GetTransform().position - parentCelestialBody.GetTransform().position).normalized;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Vector3 getDirectionToCelestialBody(CelestialBody target)
        {
            return target.GetTransform().position - parentCelestialBody.GetTransform().position;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSecondarySuns()
        {
            for (int i = 0; i < secondarySuns.Count; i++)
                secondarySunDirections[i] = (secondarySuns[i].GetTransform().position - parentCelestialBody.GetTransform().position).normalized;
        }
    }

    /// <summary>A planet's sky: how much its air dims the sunlight at the camera, and where its eclipse casters are.</summary>
    public class SkyNode
    {
        /// <summary>The height over which the air thins by a factor e.</summary>
        public const float ScaleHeight = 5600f;
        public ProlandManager prolandManager;
        public readonly List<CelestialBody> eclipseCasters = new List<CelestialBody>();
        /// <summary>Each caster's offset from the planet, in scaled space.</summary>
        public readonly List<Vector3> casterPositions = new List<Vector3>();
        /// <summary>The camera's offset from the planet.</summary>
        public Vector3d cameraOffset;
        public float lightExtinction;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateLightExtinctions()
        {
            cameraOffset = prolandManager.cameraPosition - prolandManager.parentCelestialBody.GetTransform().position;
            lightExtinction = Mathf.Exp((float)(prolandManager.parentCelestialBody.Radius - cameraOffset.magnitude) / ScaleHeight);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateEclipseCasters()
        {
            Vector3d planet = prolandManager.parentCelestialBody.transform.position;
            for (int i = 0; i < eclipseCasters.Count; i++)
                casterPositions[i] = ScaledSpace.LocalToScaledSpace((Vector3d)eclipseCasters[i].transform.position - planet);
        }
    }

    /// <summary>The ocean's values for the camera: its offset from the planet and the square of its distance.</summary>
    public class OceanCameraUpdateHook
    {
        public ProlandManager manager;
        public Vector3 cameraOffset;
        public float cameraDistanceSquared;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void updateCameraSpecificUniforms()
        {
            cameraOffset = (Vector3)manager.cameraPosition - manager.parentCelestialBody.transform.position;
            cameraDistanceSquared = cameraOffset.sqrMagnitude;
        }
    }

    /// <summary>A body's light on what is near it: placed at the body; a planet's faces its sun, a star's is left as it is.</summary>
    public class PlanetShineLight
    {
        public bool isSun;
        public CelestialBody source, sunCelestialBody;
        public GameObject localLight, scaledLight;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void updateLight()
        {
            localLight.transform.position = source.transform.position;
            scaledLight.transform.position = ScaledSpace.LocalToScaledSpace(source.transform.position);
            if (isSun) return;
            Quaternion q = Quaternion.LookRotation(sunCelestialBody.transform.position - source.transform.position);
            localLight.transform.rotation = q;
            scaledLight.transform.rotation = q;
        }
    }
}
