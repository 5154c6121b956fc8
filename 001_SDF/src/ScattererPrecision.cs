/*
 * Applies Harmony hooks to Scatterer methods, found by type and method name at load time, and only
 * when Scatterer's ProlandManager type exists. Two prefixes replace direction getters with results
 * computed from double body positions, and a postfix re-aims PlanetShine lights. Transpilers
 * rewrite IL so that body-position subtractions and conversions use the double
 * CelestialBody.position, Mathf.Min becomes SafeMin and Vector3.sqrMagnitude becomes
 * SafeSqrMagnitude. Patch resets currentLabel and currentSites before each harmony.Patch call, and
 * the transpilers add to currentSites during that call. A transpiler that rewrites nothing is
 * counted as skipped.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SDF {
    // Keeps Scatterer's sky and ocean math away from float precision loss at big coordinates.
    // Directions between bodies are computed from double positions, float subtractions of body
    // positions are rewritten to double, Mathf.Min ignores a non-finite operand, and square
    // magnitudes are computed in double.
    internal static class ScattererPrecision {
        /// <summary>
        /// Keyed by the runtime type's full name plus the field name; a null FieldInfo is cached
        /// too, so a missing field is searched for once and then always yields null.
        /// </summary>
        private static readonly Dictionary<string, FieldInfo> fieldCache = new Dictionary<string, FieldInfo>();

        // Methods looked for and substituted in the transpiled IL.
        private static readonly MethodInfo Vector3Subtract = AccessTools.Method(typeof(Vector3), "op_Subtraction", new[] { typeof(Vector3), typeof(Vector3) });
        /// <summary>
        /// Emitted when a float Vector3 is subtracted from a Vector3d; once the right operand is
        /// made double, the call is swapped for the Vector3d-minus-Vector3d overload below.
        /// </summary>
        private static readonly MethodInfo Vector3dMinusVector3 = AccessTools.Method(typeof(Vector3d), "op_Subtraction", new[] { typeof(Vector3d), typeof(Vector3) });
        private static readonly MethodInfo Vector3dMinusVector3d = AccessTools.Method(typeof(Vector3d), "op_Subtraction", new[] { typeof(Vector3d), typeof(Vector3d) });
        /// <summary>
        /// Matched right after a body-position read by BodyToScaledTranspiler, and removed there.
        /// </summary>
        private static readonly MethodInfo Vector3ToVector3d = AccessTools.Method(typeof(Vector3d), "op_Implicit", new[] { typeof(Vector3) });
        private static readonly MethodInfo TransformPosition = AccessTools.PropertyGetter(typeof(Transform), "position");
        private static readonly MethodInfo ComponentTransform = AccessTools.PropertyGetter(typeof(Component), "transform");
        /// <summary>
        /// GetTransform followed by the position getter is one of the two read shapes
        /// BodyPositionRead accepts.
        /// </summary>
        private static readonly MethodInfo BodyGetTransform = AccessTools.Method(typeof(CelestialBody), "GetTransform");
        private static readonly MethodInfo MathfMin = AccessTools.Method(typeof(Mathf), "Min", new[] { typeof(float), typeof(float) });
        private static readonly MethodInfo Vector3SqrMagnitude = AccessTools.PropertyGetter(typeof(Vector3), "sqrMagnitude");

        /// <summary>
        /// Totals across all Patch calls, reported once at the end of Apply.
        /// </summary>
        private static int patchedCount;
        private static int skippedCount;
        private static string currentLabel;
        /// <summary>
        /// Number of sites rewritten in the method being patched right now; transpilers increment
        /// it while harmony.Patch runs them.
        /// </summary>
        private static int currentSites;

        public static void Apply(Harmony harmony) {
            // Every target below belongs to Scatterer, so its absence skips all of them with a
            // single log line.
            if (AccessTools.TypeByName("Scatterer.ProlandManager") == null) {
                Debug.Log("[SDF] Scatterer not installed, Scatterer fixes not applied");
                return;
            }
            Patch(harmony, "Scatterer.ProlandManager", "getDirectionToMainSun", prefix: "DirectionToMainSunPrefix");
            Patch(harmony, "Scatterer.ProlandManager", "getDirectionToCelestialBody", prefix: "DirectionToBodyPrefix");
            Patch(harmony, "Scatterer.ProlandManager", "UpdateSecondarySuns", transpiler: "BodySubtractionTranspiler");
            Patch(harmony, "Scatterer.SkyNode", "UpdateLightExtinctions", transpiler: "BodySubtractionTranspiler");
            Patch(harmony, "Scatterer.SkyNode", "UpdateEclipseCasters", transpiler: "BodyToScaledTranspiler");
            Patch(harmony, "Scatterer.ScattererCelestialBodiesManager", "UpdateProlandManagers", transpiler: "SafeMinTranspiler");
            Patch(harmony, "Scatterer.OceanCameraUpdateHook", "updateCameraSpecificUniforms", transpiler: "SafeSqrMagnitudeTranspiler");
            Patch(harmony, "Scatterer.PlanetShineLight", "updateLight", postfix: "PlanetShineAimPostfix");
            Debug.Log("[SDF] Scatterer fixes: " + patchedCount + " applied, " + skippedCount + " skipped");
        }

        private static void Patch(Harmony harmony, string typeName, string methodName,
            string prefix = null, string postfix = null, string transpiler = null) {
            // The short type name plus the method name: "Scatterer.SkyNode" with
            // "UpdateLightExtinctions" gives "SkyNode.UpdateLightExtinctions".
            string label = typeName.Substring(typeName.LastIndexOf('.') + 1) + "." + methodName;
            try {
                var type = AccessTools.TypeByName(typeName);
                var m = type == null ? null : AccessTools.Method(type, methodName);
                if (m == null) {
                    skippedCount++;
                    Debug.Log("[SDF] skipped " + label + ": not found in this Scatterer build");
                    return;
                }
                currentLabel = label;
                // Reset before patching because the transpiler runs inside harmony.Patch and the
                // count is read right after it returns.
                currentSites = 0;
                harmony.Patch(m,
                    prefix: prefix == null ? null : new HarmonyMethod(typeof(ScattererPrecision), prefix),
                    postfix: postfix == null ? null : new HarmonyMethod(typeof(ScattererPrecision), postfix),
                    transpiler: transpiler == null ? null : new HarmonyMethod(typeof(ScattererPrecision), transpiler));
                // The method is still patched here, with its IL unchanged, but it is counted and
                // logged as skipped.
                if (transpiler != null && currentSites == 0) {
                    skippedCount++;
                    Debug.Log("[SDF] skipped " + label + ": code pattern not recognised, left unchanged");
                    return;
                }
                patchedCount++;
                Debug.Log(transpiler != null
                    ? string.Format("[SDF] patched {0} ({1} sites)", label, currentSites)
                    : "[SDF] patched " + label);
            } catch (System.Exception e) {
                skippedCount++;
                Debug.LogWarning("[SDF] skipped " + label + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Returns null when the field is absent, holds null, or holds a value that is not a T,
        /// because of the as cast.
        /// </summary>
        private static T Field<T>(object instance, string name) where T : class {
            var type = instance.GetType();
            var key = type.FullName + "." + name;
            FieldInfo f;
            if (!fieldCache.TryGetValue(key, out f)) { f = AccessTools.Field(type, name); fieldCache[key] = f; }
            return f == null ? null : f.GetValue(instance) as T;
        }

        // === Replacements called from transpiled IL =======================================

        // a.position - b.position between two bodies, in double before converting.
        public static Vector3 BodyDelta(CelestialBody a, CelestialBody b) {
            // CelestialBody.position is a Vector3d, so the subtraction runs in double. In float,
            // positions of 1e10 and 1e10+1 are equal because the float spacing there is 1024,
            // which would make the difference 0.
            return (Vector3)(a.position - b.position);
        }

        /// <summary>
        /// Put in place of a float position read, so the double value stays on the IL stack.
        /// </summary>
        public static Vector3d BodyPosition(CelestialBody body) { return body.position; }

        // Mathf.Min, but a non-finite operand gives way to a finite one.
        public static float SafeMin(float a, float b) {
            // SafeMin(NaN, 5) and SafeMin(Infinity, 5) both return 5; when both operands are
            // finite, or both are not, Mathf.Min decides.
            bool aFinite = !float.IsNaN(a) && !float.IsInfinity(a);
            bool bFinite = !float.IsNaN(b) && !float.IsInfinity(b);
            if (aFinite && !bFinite) return a;
            if (bFinite && !aFinite) return b;
            return Mathf.Min(a, b);
        }

        public static float SafeSqrMagnitude(ref Vector3 v) {
            // The ref parameter takes the same Vector3 address the instance getter received in IL.
            // Each component is widened before squaring, so rounding happens once, at the final
            // cast.
            return (float)((double)v.x * v.x + (double)v.y * v.y + (double)v.z * v.z);
        }

        // === Replaced-method bodies (Harmony runs them instead of the original) =============

        // ProlandManager.getDirectionToMainSun, computed from double body positions.
        public static bool DirectionToMainSunPrefix(object __instance, ref Vector3 __result) {
            // On the main menu Scatterer's own code is kept.
            if (HighLogic.LoadedScene == GameScenes.MAINMENU) return true;
            // Fields are read by name; if either body is missing or null, returning true lets
            // Scatterer's own method run.
            var sun = Field<CelestialBody>(__instance, "sunCelestialBody");
            var parent = Field<CelestialBody>(__instance, "parentCelestialBody");
            if (sun == null || parent == null) return true;
            // Normalized in double before narrowing, so only the unit vector passes through float.
            __result = (Vector3)((sun.position - parent.position).normalized);
            return false;
        }

        public static bool DirectionToBodyPrefix(object __instance, CelestialBody target, ref Vector3 __result) {
            var parent = Field<CelestialBody>(__instance, "parentCelestialBody");
            if (target == null || parent == null) return true;
            // Not normalized: the vector runs from the parent body to the target, in double until
            // the final cast.
            __result = (Vector3)(target.position - parent.position);
            return false;
        }

        // Re-aims PlanetShine's local and scaled lights from the source body towards the sun,
        // rotation only, using double body positions.
        public static void PlanetShineAimPostfix(object __instance) {
            // Read with AccessTools directly because Field<T> requires a reference type and isSun
            // is read as a bool.
            var isSunVal = AccessTools.Field(__instance.GetType(), "isSun")?.GetValue(__instance);
            if (isSunVal is bool && (bool)isSunVal) return; // the sun's own light is left as it is
            var body = Field<CelestialBody>(__instance, "source");
            var sun = Field<CelestialBody>(__instance, "sunCelestialBody");
            var localLight = Field<GameObject>(__instance, "localLight");
            var scaledLight = Field<GameObject>(__instance, "scaledLight");
            if (body == null || sun == null) return;
            Vector3d toSun = sun.position - body.position;
            // A zero vector has no direction, so a source body at the sun's position leaves both
            // lights as they are.
            if (toSun.sqrMagnitude <= 0.0) return;
            // LookRotation turns the light's forward axis towards the sun; only rotations are set,
            // positions are untouched.
            var q = Quaternion.LookRotation((Vector3)toSun.normalized);
            if (localLight != null) localLight.transform.rotation = q;
            if (scaledLight != null) scaledLight.transform.rotation = q;
        }

        // === Transpiler helpers =============================================================

        private static bool Is(CodeInstruction ci, MethodInfo m) {
            return (ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt) && object.Equals(ci.operand, m);
        }

        // Type of the value left on the stack by one instruction, for call results and loaded fields.
        private static System.Type ProducedType(CodeInstruction ci) {
            var fi = ci.operand as FieldInfo;
            // Only field loads and calls have a known result type here; any other instruction
            // returns null, which BodyPositionRead treats as no match.
            if (fi != null && (ci.opcode == OpCodes.Ldfld || ci.opcode == OpCodes.Ldsfld)) return fi.FieldType;
            var mi = ci.operand as MethodInfo;
            if (mi != null && (ci.opcode == OpCodes.Call || ci.opcode == OpCodes.Callvirt)) return mi.ReturnType;
            return null;
        }

        // Start of an instruction sequence that reads a body's position as a Vector3:
        //     X.transform.position      where X is a CelestialBody, or
        //     bodyVar.GetTransform().position
        private static int BodyPositionRead(List<CodeInstruction> code, int i) {
            // Needs i >= 2 because the transform-getter shape looks two instructions back. The
            // returned index starts a two-instruction read: the transform step and the position
            // getter, which the transpilers overwrite together.
            if (i < 2 || !Is(code[i], TransformPosition)) return -1;
            var prev = code[i - 1];
            // The body reference stays on the stack below these two instructions, which is what
            // lets them be replaced by one BodyPosition call.
            if (Is(prev, BodyGetTransform)) return i - 1;
            if (Is(prev, ComponentTransform)) {
                var producedOfPrev = ProducedType(code[i - 2]);
                // The instruction before the transform getter must be a field load or call typed
                // as a CelestialBody. A body held in a local or an argument has no known type here
                // and is not matched.
                if (producedOfPrev != null && typeof(CelestialBody).IsAssignableFrom(producedOfPrev)) return i - 1;
            }
            return -1;
        }

        // Stack effect (pops, pushes) of the handful of instructions a subtraction's operand is built
        // from, so a full operand range can be found without knowing the compiler's exact output.
        private static int[] StackEffect(CodeInstruction ci) {
            var op = ci.opcode;
            if (op == OpCodes.Call || op == OpCodes.Callvirt) {
                var m = ci.operand as MethodInfo;
                if (m == null) return null;
                // Pops the arguments plus the instance for non-static calls, and pushes one value
                // unless the return is void; the Transform.position getter gives {1, 1}.
                return new[] { m.GetParameters().Length + (m.IsStatic ? 0 : 1), m.ReturnType == typeof(void) ? 0 : 1 };
            }
            if (op == OpCodes.Ldfld || op == OpCodes.Ldflda) return new[] { 1, 1 };
            if (op == OpCodes.Ldsfld || op == OpCodes.Ldsflda || op == OpCodes.Ldnull) return new[] { 0, 1 };
            if (op == OpCodes.Dup) return new[] { 1, 2 };
            var n = op.Name;
            // Matches IL opcode names such as "ldarg.0", "ldloc.s" and "ldc.r4".
            if (n.StartsWith("ldarg") || n.StartsWith("ldloc") || n.StartsWith("ldc.")) return new[] { 0, 1 };
            if (n.StartsWith("ldelem")) return new[] { 2, 1 };
            if (n.StartsWith("conv.")) return new[] { 1, 1 };
            // Any other opcode, such as stores, branches or arithmetic, is unknown and stops the
            // backward scan in ValueStart.
            return null;
        }

        // Index where the expression ending at end started, assuming it leaves one value behind.
        private static int ValueStart(List<CodeInstruction> code, int end) {
            // Walks backwards counting values still owed: pushes pay the debt, pops add to it. For
            // ldarg.0, ldfld body, get_transform, get_position ending at get_position, the count
            // stays 1 until ldarg.0 brings it to 0, so the start is ldarg.0.
            int needed = 1;
            for (int i = end; i >= 0; i--) {
                var fx = StackEffect(code[i]);
                if (fx == null) return -1;
                needed = needed - fx[1] + fx[0];
                if (needed == 0) return i;
                // Going negative means an instruction pushed more than the expression needs, as a
                // dup can, so the expression has no single start.
                if (needed < 0) return -1;
            }
            return -1;
        }

        // === Transpilers ====================================================================

        public static IEnumerable<CodeInstruction> BodySubtractionTranspiler(IEnumerable<CodeInstruction> instructions) {
            var code = new List<CodeInstruction>(instructions);
            var bodyDelta = AccessTools.Method(typeof(ScattererPrecision), "BodyDelta");
            var bodyPosition = AccessTools.Method(typeof(ScattererPrecision), "BodyPosition");
            for (int i = 0; i < code.Count; i++) {
                // A Vector3d minus a body's float position: subtract its double position instead.
                if (Is(code[i], Vector3dMinusVector3)) {
                    // The instruction just before the operator must end a body-position read of
                    // the right operand.
                    int read = BodyPositionRead(code, i - 1);
                    if (read >= 0) {
                        // Opcodes and operands are changed in place, so instruction count and any
                        // attached labels stay put. GetTransform or transform becomes
                        // BodyPosition, the getter becomes Nop, and a Vector3d replaces the
                        // Vector3, so the operator moves to the Vector3d overload.
                        code[read].opcode = OpCodes.Call; code[read].operand = bodyPosition; code[read + 1].opcode = OpCodes.Nop; code[read + 1].operand = null;
                        code[i].opcode = OpCodes.Call; code[i].operand = Vector3dMinusVector3d;
                        currentSites++;
                    }
                }
                // a.position - b.position, computed in float.
                else if (Is(code[i], Vector3Subtract)) {
                    // b starts the right operand's read. ValueStart finds where that operand's
                    // body expression begins, and the left operand's read must end just before it.
                    int b = BodyPositionRead(code, i - 1);
                    if (b >= 0) {
                        int a = ValueStart(code, b - 1);
                        if (a >= 0) {
                            int read = BodyPositionRead(code, a - 1);
                            if (read >= 0) {
                                // Both reads shrink to their bare body references, leaving two
                                // CelestialBody values for BodyDelta(a, b). BodyDelta returns a
                                // Vector3, just as the float subtraction did, so later IL is
                                // unaffected.
                                code[read].opcode = OpCodes.Nop; code[read].operand = null; code[read + 1].opcode = OpCodes.Nop; code[read + 1].operand = null;
                                code[b].opcode = OpCodes.Nop; code[b].operand = null; code[b + 1].opcode = OpCodes.Nop; code[b + 1].operand = null;
                                code[i].opcode = OpCodes.Call; code[i].operand = bodyDelta;
                                currentSites++;
                            }
                        }
                    }
                }
            }
            return code;
        }

        // (Vector3d)body.position  ->  body.position
        public static IEnumerable<CodeInstruction> BodyToScaledTranspiler(IEnumerable<CodeInstruction> instructions) {
            var code = new List<CodeInstruction>(instructions);
            var bodyPosition = AccessTools.Method(typeof(ScattererPrecision), "BodyPosition");
            // Stops one early because the following instruction is checked for the conversion.
            for (int i = 0; i + 1 < code.Count; i++) {
                int read = BodyPositionRead(code, i);
                if (read >= 0 && Is(code[i + 1], Vector3ToVector3d)) {
                    code[read].opcode = OpCodes.Call; code[read].operand = bodyPosition; code[read + 1].opcode = OpCodes.Nop; code[read + 1].operand = null;
                    // The conversion is dropped because BodyPosition already leaves a Vector3d on
                    // the stack.
                    code[i + 1].opcode = OpCodes.Nop; code[i + 1].operand = null;
                    currentSites++;
                }
            }
            return code;
        }

        public static IEnumerable<CodeInstruction> SafeMinTranspiler(IEnumerable<CodeInstruction> instructions) {
            var safe = AccessTools.Method(typeof(ScattererPrecision), "SafeMin");
            foreach (var ci in instructions) {
                // SafeMin has the same stack shape as Mathf.Min, two floats in and one out, so
                // only the call target changes; Call is forced because SafeMin is static.
                if (Is(ci, MathfMin)) { ci.opcode = OpCodes.Call; ci.operand = safe; currentSites++; }
                yield return ci;
            }
        }

        public static IEnumerable<CodeInstruction> SafeSqrMagnitudeTranspiler(IEnumerable<CodeInstruction> instructions) {
            var safe = AccessTools.Method(typeof(ScattererPrecision), "SafeSqrMagnitude");
            foreach (var ci in instructions) {
                // The getter is called on a Vector3 address; SafeSqrMagnitude's ref parameter
                // takes that same address and returns the float the getter would have.
                if (Is(ci, Vector3SqrMagnitude)) { ci.opcode = OpCodes.Call; ci.operand = safe; currentSites++; }
                yield return ci;
            }
        }
    }
}
