/*
 * Holds a settings version number and a dictionary from map names to scene strings, with a
 * membership check and a lookup over that dictionary.
 */
using System;
using System.Collections.Generic;

namespace Cyvelio
{
    internal class ProjectSettingsData_1
    {
        private int _version = 1;
        private Dictionary<string, string> _scenes = new Dictionary<string, string>();

        public int Version
        {
            get
            {
                return _version;
            }
            set
            {
                _version = value;
            }
        }

        public Dictionary<string, string> Scenes
        {
            get
            {
                return _scenes;
            }
            set
            {
                _scenes = value;
            }
        }

        public bool HasMap(string mapName)
        {
            return Scenes.ContainsKey(mapName);
        }

        /// <summary>
        /// Uses the dictionary indexer, so a map name missing from Scenes throws
        /// KeyNotFoundException; check HasMap first.
        /// </summary>
        public string GetScene(string mapName)
        {
            return Scenes[mapName];
        }

    }
}
