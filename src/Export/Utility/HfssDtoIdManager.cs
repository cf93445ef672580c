/*
 * Hands out stable positive integer IDs for Guids and for integer reference IDs, both drawn from
 * one counter.
 */
using System;
using System.Collections.Generic;

namespace Melmedex.Artemis.Proxy.Dalbero.Export.Utility
{
    public class HfssDtoIdManager
    {
        private int _nextAvailableId;
        private readonly Dictionary<Guid, int> _idMap;
        private readonly Dictionary<int, Guid> _artemisRefIdToGuidMap;

        public HfssDtoIdManager()
        {
            _nextAvailableId = 0;
            _idMap = new Dictionary<Guid, int>();
            _artemisRefIdToGuidMap = new Dictionary<int, Guid>();
        }

        public int GetHfssId(Guid artemisId)
        {
            // A known Guid keeps its ID; e.g. the first new Guid gets 1, the next gets 2, and
            // asking again for the first returns 1.
            if (_idMap.TryGetValue(artemisId, out int id))
                return id;

            int candidateId;
            do
            {
                // Pre-incrementing from 0 makes the first ID 1, and the loop steps past any value
                // already in the map.
                candidateId = ++_nextAvailableId;
            }
            while (_idMap.ContainsValue(candidateId));

            id = candidateId;

            _idMap[artemisId] = id;
            return id;
        }

        public int GetHfssId(int referenceId)
        {
            if (_artemisRefIdToGuidMap.TryGetValue(referenceId, out Guid guidID))
                return GetHfssId(guidID);

            // No need to generate a valid Guid, just build one...
            var guid = System.Guid.NewGuid();
            _artemisRefIdToGuidMap[referenceId] = guid;
            return GetHfssId(guid);
        }
    }
}
