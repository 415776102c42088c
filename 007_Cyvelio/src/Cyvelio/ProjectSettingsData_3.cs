/*
 * Defines version-3 project settings: a table of key names, a type pairing a map name with a
 * scene, and a settings class holding the version, a save-scene flag and a map-to-scene
 * dictionary. The settings class takes its version from the key table when constructed and offers
 * the same HasMap and GetScene lookups as version 1.
 */
using System;
using System.Collections.Generic;

namespace Cyvelio
{
    internal class ProjectSettingsDataKeys
    {
        public static int Version = 3;
        public static string KeyVersion = "Version";
        public static string KeySettings = "Settings";
        public static string KeyGroundModelVersion = "GroundModelVersion ";
        public static string KeyBrowserScene = "BrowserScene";
    }

    internal class BrowserScene
    {
        public BrowserScene() { }
        public string mapName { get; set; }
        public string scene { get; set; }
    }

    public class ProjectSettingsData_3
    {
        /// <summary>
        /// Copied from the mutable static field at construction, so later changes to that field
        /// leave existing instances unchanged; Version has no setter.
        /// </summary>
        private int _version = ProjectSettingsDataKeys.Version;
        private bool saveScene_ = true;
        private Dictionary<string, string> _scenes = new Dictionary<string, string>();

        static private bool IsDebug()
        {
            return false;
        }

        public int Version { get { return _version; }  }

        public bool SaveScene
        {
            get { return saveScene_; }
            set { saveScene_ = value; }
        }

        public Dictionary<string, string> Scenes
        {
            get { return _scenes; }
            set { _scenes = value; }
        }

        public bool HasMap(string mapName)
        {
            return Scenes.ContainsKey(mapName);
        }

        public string GetScene(string mapName)
        {
            return Scenes[mapName];
        }
    }
}
