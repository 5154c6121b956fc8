using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using KSP;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Mods keep static state for the process, so each game runs in a child process of its own: this
    /// assembly, started again with the name of a test's child method and the install to load.
    /// </summary>
    public static class Child
    {
        public static int Main(string[] args)
        {
            try
            {
                MethodInfo m = Type.GetType(args[0], true).GetMethod(args[1], BindingFlags.Public | BindingFlags.Static);
                m.Invoke(null, new object[] { new Game(args[2]) });
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("CHILD FAILED: " + (e is TargetInvocationException t ? t.InnerException : e));
                return 1;
            }
        }

        /// <summary>Runs <c>type.method(Game)</c> on the install in a child process; fails with its output if it fails.</summary>
        public static string Run(Type type, string method, string install)
        {
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add(typeof(Child).Assembly.Location);
            psi.ArgumentList.Add(type.AssemblyQualifiedName);
            psi.ArgumentList.Add(method);
            psi.ArgumentList.Add(install);
            using (Process p = Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, "child " + method + " failed:\n" + output + err.Result);
                return output;
            }
        }
    }

    /// <summary>A test's own install: a GameData folder with its .cfg text and the mods it names.</summary>
    public static class Install
    {
        public static readonly string Repo = FindRepo();

        private static string FindRepo()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Mods.sln"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        public static string Make(string cfg, params string[] mods)
        {
            string gameData = Path.Combine(Path.GetTempPath(), "ksp-test-" + Guid.NewGuid().ToString("N"), "GameData");
            Directory.CreateDirectory(gameData);
            File.WriteAllText(Path.Combine(gameData, "test.cfg"), cfg);
            foreach (string mod in mods)
            {
                string plugins = Path.Combine(gameData, mod, "Plugins");
                Directory.CreateDirectory(plugins);
                File.Copy(Path.Combine(Repo, "stubs", "GameData", mod, "Plugins", mod + ".dll"), Path.Combine(plugins, mod + ".dll"));
            }
            return gameData;
        }
    }
}
