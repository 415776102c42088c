/*
 * Stores project settings as a version number and a map-name-to-scene dictionary.
 */
using System;
using System.Collections.Generic;

namespace Cyvelio
{
    class ProjectSettingsData
    {
        private int _version = 1;
        public int Version
        {
            get { return _version; }
            set { _version = value; }
        }

        private Dictionary<string, string> _scenes = new Dictionary<string, string>();
        public Dictionary<string, string> Scenes
        {
            get { return _scenes; }
            // If this is set to null, HasMap and GetScene throw.
            set { _scenes = value; }
        }

        public bool HasMap(string mapName)
        {
            // Call this before GetScene, which throws KeyNotFoundException for an unknown map
            // name.
            return Scenes.ContainsKey(mapName);
        }

        public string GetScene(string mapName)
        {
            return Scenes[mapName];
        }
    }
}
