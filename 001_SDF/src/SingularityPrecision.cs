/*
 * Finds Singularity's lensing renderer by name through reflection at startup. It caches the static
 * instance field, the sorted renderer list and the enabled flag, and installs a Harmony prefix
 * only when all of them resolve. On each call the prefix reads those cached fields and measures
 * the camera distance itself. It then raises the key until it is unique in the list, adds the
 * renderer and sets the enabled flag. Returning false skips the original method, and returning
 * true hands control back to it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace SDF
{
    // Fixes a far-distance sort crash in Singularity's StackedLensingRenderer.RenderForThisFrame.
    // Its SortedList is keyed by camera->object distance, and at extreme space distances two bodies can
    // produce identical float keys, making SortedList.Add throw.
    // This prefix replicates the method with the duplicate-proof key only, so on-screen black hole lensing
    // still renders.
    // If the guards below fail the original method runs unchanged.
    internal static class SingularityPrecision
    {
        /// <summary>
        /// Read with GetValue(null), so this is a static field that holds the renderer instance.
        /// Apply sets it before the patch exists, so the prefix never runs with it unset.
        /// </summary>
        private static FieldInfo instanceField;
        private static FieldInfo listField;
        private static FieldInfo enabledField;
        private static FieldInfo camInstanceField;
        private static Type scaledCameraType;

        public static void Apply(Harmony harmony)
        {
            try
            {
                Type rendererType = AccessTools.TypeByName("Singularity.StackedLensingRenderer");
                if (rendererType == null)
                {
                    Debug.Log("[SDF] Singularity not installed, Singularity fix not applied");
                    return;
                }

                MethodInfo original = AccessTools.Method(rendererType, "RenderForThisFrame");
                instanceField = AccessTools.Field(rendererType, "lensingRenderer");
                listField = AccessTools.Field(rendererType, "renderersAdded");
                enabledField = AccessTools.Field(rendererType, "renderingEnabled");

                if (original == null || instanceField == null || listField == null || enabledField == null)
                {
                    Debug.Log("[SDF] skipped Singularity fix: StackedLensingRenderer layout not recognised in this Singularity version");
                    return;
                }

                harmony.Patch(original, prefix: new HarmonyMethod(typeof(SingularityPrecision), nameof(RenderForThisFramePrefix)));
                Debug.Log("[SDF] patched Singularity StackedLensingRenderer.RenderForThisFrame (unique distance keys)");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SDF] skipped Singularity fix: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Adds one to the float's bit pattern read as an int. For a positive finite value such as
        /// 1.0f this gives the next larger representable float, so each step is the smallest
        /// possible change to the key.
        /// </summary>
        private static float NextUp(float f)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes(BitConverter.ToInt32(BitConverter.GetBytes(f), 0) + 1), 0);
        }

        public static bool RenderForThisFramePrefix(MeshRenderer mr, Material mat)
        {
            try
            {
                object instance = instanceField.GetValue(null);
                if (instance == null || mr == null)
                    return true;

                var list = listField.GetValue(instance) as System.Collections.Generic.SortedList<float, System.Tuple<Renderer, Material>>;
                if (list == null)
                    return true;

                UnityEngine.Camera cam = ScaledCamera.Instance != null ? ScaledCamera.Instance.cam : null;
                if (cam == null)
                    return true;

                float distance = (mr.gameObject.transform.position - cam.transform.position).magnitude;
                // Non-finite distances become one fixed large finite key, so the nudging below
                // starts from a finite number.
                if (float.IsNaN(distance) || float.IsInfinity(distance))
                    distance = 1.7014117e+38f;

                int nudges = 0;
                // Each collision moves the key up one float step, and the 4096-step cap makes sure
                // the loop ends.
                while (list.ContainsKey(distance) && nudges++ < 4096)
                    distance = NextUp(distance);

                // If every step collided, the renderer is left out for this frame instead of
                // letting Add throw.
                if (list.ContainsKey(distance))
                    return false;

                list.Add(distance, new Tuple<Renderer, Material>(mr, mat));
                enabledField.SetValue(instance, true);
                return false;
            }
            catch (Exception)
            {
                // Any reflection or cast failure falls back to the original method.
                return true;
            }
        }
    }
}
