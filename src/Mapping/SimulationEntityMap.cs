/*
 * Keeps an in-memory map from entity ids to remote resource names and saves it to an INI file. The
 * project part of each name is rewritten on load or when the project changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Melmedex.Artemis.Common.Util;

namespace Melmedex.Artemis.Proxy.Dalbero.Mapping
{
    public class SimulationEntityMap
    {
        /// <summary>
        /// Load and UpdateProjectUri replace this dictionary with a new instance instead of editing
        /// it in place.
        /// </summary>
        private IDictionary<Guid, string> _cache = new Dictionary<Guid, string>();
        private static Regex _projectUriPattern = new Regex("projects/[a-zA-Z0-9]+", RegexOptions.Compiled);

        public void Clear()
        {
            _cache.Clear();
        }

        public void Set(Guid id, string name)
        {
            _cache[id] = name;
        }

        /// <summary>
        /// Throws KeyNotFoundException for an id that was never set or loaded.
        /// </summary>
        public string Get(Guid id)
        {
            return _cache[id];
        }

        public void Save(string filename)
        {
            // Keys are written in the N format, 32 hex digits without hyphens, which Guid.Parse in
            // Load reads back.
            IniUtil.WriteFile(_cache.ToDictionary(pair => pair.Key.ToString("N"), pair => pair.Value), filename);
        }

        public void Load(string filename, string newProjectUri)
        {
            // Only the first match in each name is replaced, e.g. "projects/abc/materials/1" with
            // "projects/xyz" becomes "projects/xyz/materials/1".
            _cache = IniUtil.ReadFile(filename)
                            .ToDictionary(pair => Guid.Parse(pair.Key),
                                          pair => _projectUriPattern.Replace(pair.Value, newProjectUri, count: 1));
        }

        public void UpdateProjectUri(string projectUri)
        {
            _cache = _cache.ToDictionary(kvp => kvp.Key, kvp => _projectUriPattern.Replace(kvp.Value, projectUri, count: 1));
        }
    }
}
