using System;
using System.IO;
using BepInEx;
using RoR2;
using UnityEngine;
using Xunit;

// Harmony hooks are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GokuVegetaZhCN.Tests
{
    /// <summary>
    /// Starts the plugin as the loader and engine do, in a fresh config folder, and destroys it on Dispose.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "gvzhcn-" + Guid.NewGuid().ToString("N"));
        public readonly GameObject Manager = new GameObject("BepInEx_Manager");
        public readonly Plugin Plugin;

        public Host(string cfg = null, string userTable = null)
        {
            Paths.ConfigPath = Dir;
            Directory.CreateDirectory(Path.Combine(Dir, "GokuVegetaZhCN"));
            if (cfg != null) File.WriteAllText(Path.Combine(Dir, Plugin.Guid + ".cfg"), cfg);
            if (userTable != null) File.WriteAllText(UserTable, userTable);
            Plugin = Manager.AddComponent<Plugin>();
        }

        public string UserTable => Path.Combine(Dir, "GokuVegetaZhCN", "translations.tsv");

        /// <summary>Registers the English under a new token, as an add-on does, and reads it back as the game does.</summary>
        public static string Game(string english)
        {
            string token = Guid.NewGuid().ToString("N");
            Language.currentLanguage.SetStringByToken(token, english);
            return Language.GetString(token);
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Time.realtimeSinceStartup += 1f;
                Manager.SendMessage("Update");
            }
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(Plugin);
            Directory.Delete(Dir, true);
        }
    }
}
