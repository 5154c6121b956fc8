// Stand-in for the game's executable (the host): loads an install folder, builds its world and runs the
// scenes, starting addons and sending Unity's messages as the game does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace KSP
{
    public class Game
    {
        public const float FrameTime = 1f / 60f;
        public static readonly GameScenes[] Scenes =
            { GameScenes.LOADING, GameScenes.MAINMENU, GameScenes.SPACECENTER, GameScenes.FLIGHT, GameScenes.TRACKSTATION };

        private readonly string install;
        private readonly HashSet<Type> created = new HashSet<Type>();
        private readonly List<Type> addons = new List<Type>();

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: KSP <install (GameData) folder> [frames per scene]");
                return 2;
            }
            var game = new Game(args[0]);
            int frames = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 120;
            foreach (GameScenes scene in Scenes) game.RunScene(scene, frames);
            return 0;
        }

        public Game(string installFolder)
        {
            install = Path.GetFullPath(installFolder);
            KSPUtil.ApplicationRootPath = Path.GetDirectoryName(install.TrimEnd(Path.DirectorySeparatorChar)) + Path.DirectorySeparatorChar;
            // A mod's reference to another mod is found in the install, in the one copy loaded.
            var paths = Files("*.dll").ToList();
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == name.Name);
                string p = paths.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name.Name);
                return loaded ?? (p != null ? context.LoadFromAssemblyPath(p) : null);
            };
        }

        /// <summary>Enters a scene, then runs it for a number of frames.</summary>
        public void RunScene(GameScenes scene, int frames)
        {
            EnterScene(scene);
            for (int i = 0; i < frames; i++) Frame();
        }

        public void EnterScene(GameScenes scene)
        {
            Console.WriteLine("[KSP] scene " + scene);
            if (scene != GameScenes.LOADING)
                foreach (GameObject go in Engine.objects.ToArray())
                    if (!go.destroyed && !go.keep && go.transform.parent == null) Object.Destroy(go);
            HighLogic.LoadedScene = scene;
            if (scene == GameScenes.LOADING)
            {
                ReadConfigs();
                LoadAssemblies();
                World.BuildBodies();
            }
            else World.BuildScene(scene);
            foreach (Type t in addons)
            {
                var a = t.GetCustomAttribute<KSPAddon>();
                if (!Starts(a.startup, scene) || (a.once && created.Contains(t))) continue;
                created.Add(t);
                var go = new GameObject(t.Name);
                try { ((MonoBehaviour)go.AddComponent(t)).addon = true; }
                catch (TargetInvocationException e)
                {
                    // As the game does, an addon that can't be made is logged and the rest go on.
                    Debug.LogError("addon " + t.FullName + " not started: " + e.InnerException.Message);
                    Object.Destroy(go);
                }
            }
        }

        private static bool Starts(KSPAddon.Startup startup, GameScenes scene)
        {
            switch (startup)
            {
                case KSPAddon.Startup.Instantly: return scene == GameScenes.LOADING;
                case KSPAddon.Startup.EveryScene: return scene != GameScenes.LOADING;
                case KSPAddon.Startup.MainMenu: return scene == GameScenes.MAINMENU;
                case KSPAddon.Startup.SpaceCentre: return scene == GameScenes.SPACECENTER;
                case KSPAddon.Startup.Flight: return scene == GameScenes.FLIGHT;
                case KSPAddon.Startup.TrackingStation: return scene == GameScenes.TRACKSTATION;
                default: return false;
            }
        }

        /// <summary>
        /// One frame of 1/60 s: Start for what has not started, FixedUpdate in FLIGHT, Update, LateUpdate
        /// (the game's and the mods' own objects first, then the addons), then the scaled camera's pre-cull.
        /// </summary>
        public void Frame()
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = FrameTime;
            Time.time = Time.unscaledTime = Time.frameCount * FrameTime;
            foreach (MonoBehaviour b in Behaviours())
                if (!b.started && Runs(b)) { b.started = true; Engine.Send(b, "Start"); }
            // This stub sends FixedUpdate only in FLIGHT, and once per frame, before Update. Unity
            // calls FixedUpdate in every scene, once for each fixed time step that falls within a
            // frame, so a frame can have none or several.
            if (HighLogic.LoadedScene == GameScenes.FLIGHT) Send("FixedUpdate");
            Send("Update");
            Send("LateUpdate");
            ScaledCamera sc = ScaledCamera.Instance;
            if (sc != null && sc.cam != null && sc.cam.isActiveAndEnabled) sc.cam.PreCull();
        }

        private static bool Runs(MonoBehaviour b) { return !b.destroyed && b.awake && b.isActiveAndEnabled; }

        private static IEnumerable<MonoBehaviour> Behaviours()
        {
            return Engine.Live().OfType<MonoBehaviour>().OrderBy(b => b.addon).ToList();
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour b in Behaviours())
                if (Runs(b) && b.started) Engine.Send(b, message);
        }

        private void ReadConfigs()
        {
            foreach (string file in Files("*.cfg"))
            {
                try { GameDatabase.Instance.root.AddRange(ConfigNode.Parse(File.ReadAllText(file)).nodes); }
                catch (FormatException e) { Debug.LogError("config " + file + " not read: " + e.Message); }
            }
        }

        private void LoadAssemblies()
        {
            foreach (string p in Files("*.dll"))
            {
                string name = Path.GetFileNameWithoutExtension(p);
                Assembly a = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == name)
                    ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(p);
                AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly { assembly = a, name = name, path = p });
                Debug.Log("[KSP] loaded " + name);
            }
            foreach (AssemblyLoader.LoadedAssembly la in AssemblyLoader.loadedAssemblies)
            {
                Type[] types;
                try { types = la.assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                addons.AddRange(types.Where(t => typeof(MonoBehaviour).IsAssignableFrom(t) && t.IsDefined(typeof(KSPAddon), false)));
            }
        }

        private IEnumerable<string> Files(string pattern)
        {
            return Directory.GetFiles(install, pattern, SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal);
        }
    }
}
