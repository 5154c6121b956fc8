// Stand-in for the Singularity mod: its black holes, one per Singularity_object of the install, and the
// renderer that lists them each frame by distance from the scaled camera, to stack their lensing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Singularity
{
    /// <summary>Runs once while the game loads: a black hole on the scaled-space copy of each node's body.</summary>
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class Loader : MonoBehaviour
    {
        void Awake()
        {
            var renderer = new GameObject("StackedLensingRenderer").AddComponent<StackedLensingRenderer>();
            DontDestroyOnLoad(renderer);
            foreach (ConfigNode node in GameDatabase.Instance.GetConfigNodes("Singularity"))
            foreach (ConfigNode hole in node.GetNodes("Singularity_object"))
            {
                CelestialBody body = FlightGlobals.GetBodyByName(hole.GetValue("name"));
                if (body == null) continue;
                var mr = body.scaledBody.AddComponent<MeshRenderer>();
                renderer.holes.Add(new Tuple<MeshRenderer, Material>(mr, new Material(Shader.Find("Singularity/BlackHole"))));
            }
        }
    }

    public class StackedLensingRenderer : MonoBehaviour
    {
        public static StackedLensingRenderer lensingRenderer;
        /// <summary>This frame's black holes, keyed by distance from the scaled camera.</summary>
        public SortedList<float, Tuple<Renderer, Material>> renderersAdded = new SortedList<float, Tuple<Renderer, Material>>();
        public bool renderingEnabled;
        internal readonly List<Tuple<MeshRenderer, Material>> holes = new List<Tuple<MeshRenderer, Material>>();

        void Awake() { lensingRenderer = this; }

        /// <summary>Each frame with a scaled camera, the list is made afresh from the black holes.</summary>
        void LateUpdate()
        {
            if (ScaledCamera.Instance == null) return;
            renderersAdded.Clear();
            renderingEnabled = false;
            foreach (var h in holes) RenderForThisFrame(h.Item1, h.Item2);
        }

        /// <summary>Stock: keyed by its float distance from the scaled camera, so an equal distance throws.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RenderForThisFrame(MeshRenderer mr, Material mat)
        {
            float distance = (mr.gameObject.transform.position - ScaledCamera.Instance.cam.transform.position).magnitude;
            lensingRenderer.renderersAdded.Add(distance, new Tuple<Renderer, Material>(mr, mat));
            lensingRenderer.renderingEnabled = true;
        }
    }
}
