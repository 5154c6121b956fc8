/*
 * Hooks Kopernicus' RuntimeUtility.ApplyOrbitIconCustomization with a Harmony prefix. Once the
 * orbit icons are flagged ready and some body has a map UI node, the prefix gives each body that
 * has an "iconTexture" entry in Storage a sprite built from that texture. Sprites go into
 * Kopernicus' private sprite cache, reached through Traverse, so each body's sprite is built once
 * and reused. The prefix then clears the ready flag and skips Kopernicus' method. If anything
 * outside the per-body loop throws, Kopernicus' method runs instead, and per-body problems are
 * logged once per body name.
 */
using System.Collections.Generic;
using Kopernicus;
using Kopernicus.RuntimeUtility;
using HarmonyLib;
using UnityEngine;

namespace SDF {
    // Replaces the map icon step so a body with its own icon texture shows that texture.
    internal static class IconCustomization {
        /// <summary>
        /// Body names already warned about; Add returns false for a repeat, so each body's warning
        /// appears at most once however often the prefix runs.
        /// </summary>
        private static readonly HashSet<string> reported = new HashSet<string>();

        public static void Apply(Harmony harmony) {
            try {
                var original = AccessTools.Method(typeof(RuntimeUtility), "ApplyOrbitIconCustomization");
                var prefix = new HarmonyMethod(typeof(IconCustomization), "Prefix");
                // If the method is not found or patching throws, the catch below logs the error
                // and icons stay as Kopernicus sets them.
                harmony.Patch(original, prefix: prefix);
                Debug.Log("[SDF] patched Kopernicus ApplyOrbitIconCustomization (per-body icons)");
            } catch (System.Exception e) {
                Debug.LogWarning("[SDF] skipped per-body icons: " + e.GetType().Name + ": " + e.Message);
            }
        }

        public static bool Prefix(RuntimeUtility __instance) {
            try {
                var traverse = Traverse.Create(__instance);
                // While the flag is unset, Kopernicus' method is skipped as well, so nothing is
                // applied on this call.
                if (!traverse.Field("_orbitIconsReady").GetValue<bool>()) {
                    return false;
                }
                var cache = traverse.Field("_spriteCache").GetValue<Dictionary<CelestialBody, Sprite>>();

                // The pass waits until at least one body has a UI node; until then the ready flag
                // stays set, so a later call tries again.
                bool available = false;
                foreach (CelestialBody body in FlightGlobals.Bodies) {
                    if (body.MapObject != null && body.MapObject.uiNode != null) {
                        available = true;
                        break;
                    }
                }
                if (!available) {
                    return false;
                }

                foreach (CelestialBody body in FlightGlobals.Bodies) {
                    if (body.MapObject == null || body.MapObject.uiNode == null) {
                        continue;
                    }
                    if (!Storage.Has(body, "iconTexture")) {
                        continue; // no icon texture of its own, leave it as it is
                    }
                    try {
                        Sprite sprite;
                        cache.TryGetValue(body, out sprite);
                        if (sprite == null) {
                            Texture2D texture = Storage.Get<Texture2D>(body, "iconTexture");
                            if (texture == null) {
                                Report(body, "texture did not load (missing file?)");
                                continue;
                            }
                            // Uses the whole texture with a centred pivot, 100 pixels per unit, a
                            // tight mesh and no border.
                            sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f, 1, SpriteMeshType.Tight, Vector4.zero);
                            cache[body] = sprite;
                        }
                        body.MapObject.uiNode.SetIcon(sprite);
                    } catch (System.Exception e) {
                        Report(body, e.GetType().Name + ": " + e.Message);
                    }
                }

                // Clearing the flag makes later calls stop at the first check until something sets
                // it again.
                traverse.Field("_orbitIconsReady").SetValue(false);
                return false; // replace Kopernicus' own copy pass
            } catch (System.Exception e) {
                Debug.LogWarning("[SDF] per-body icons failed, using Kopernicus' own: " + e.Message);
                // Returning true lets Kopernicus' own icon pass run after this one failed.
                return true;
            }
        }

        private static void Report(CelestialBody b, string why) {
            if (reported.Add(b.bodyName)) {
                Debug.LogWarning("[SDF] map icon skipped for " + b.bodyName + ": " + why);
            }
        }
    }
}
