using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace GearHeim
{
    // The boundary GearHeim works within. Two modes, chosen in the plugin config:
    //   Workbench - the contiguous group of Workbenches the player is at: stations whose build ranges overlap form
    //               one area, and a point counts when it is within build range of any member.
    //   Distance  - that many meters of you.
    internal class BaseArea
    {
        /// <summary>
        /// Only stations with this exact name join or link a group; other crafting stations are
        /// ignored.
        /// </summary>
        private const string WorkbenchName = "$piece_workbench";

        private readonly Vector3 _origin;
        private readonly float _distance;                  // Distance mode only
        private readonly List<CraftingStation> _workbenches; // Workbench mode only

        /// <summary>
        /// A null station list marks Distance mode; IsValid, Contains and Describe all branch on
        /// it.
        /// </summary>
        private BaseArea(Vector3 origin, float distance, List<CraftingStation> workbenches)
        {
            _origin = origin;
            _distance = distance;
            _workbenches = workbenches;
        }

        // False in Workbench mode away from any workbench: there is no base then, so there is no area. Distance mode is
        // always valid.
        public bool IsValid => _workbenches == null || _workbenches.Count > 0;

        public static BaseArea For(Vector3 position)
        {
            if (GearHeimPlugin.Mode.Value == RangeMode.Distance)
            {
                return new BaseArea(position, GearHeimPlugin.Range.Value, null);
            }
            // The distance is unused in Workbench mode, where each station's own build range
            // decides. An empty group makes the area invalid.
            return new BaseArea(position, 0f, ConnectedWorkbenches(position));
        }

        public bool Contains(Vector3 point)
        {
            if (_workbenches == null)
            {
                return Vector3.Distance(_origin, point) <= _distance;
            }
            // Inside the build range of any workbench in the group.
            return _workbenches.Any(w => w != null && Vector3.Distance(w.transform.position, point) <= w.GetStationBuildRange());
        }

        // Ordering uses the player position, not the station list.
        public float DistanceFrom(Vector3 point) => Vector3.Distance(_origin, point);

        public string Describe()
        {
            return _workbenches != null ? "in this base" : $"within {GearHeimPlugin.Range.Value:0} m";
        }

        // All workbenches linked to the ones the player is in range of: breadth-first over "my build range plus theirs".
        private static List<CraftingStation> ConnectedWorkbenches(Vector3 position)
        {
            // Rebuilt on every call, so stations built or removed since the last call are picked
            // up.
            var all = CraftingStation.m_allStations
                .Where(s => s != null && s.m_name == WorkbenchName)
                .ToList();
            var group = all
                .Where(s => Vector3.Distance(s.transform.position, position) <= s.GetStationBuildRange())
                .ToList();
            var queue = new Queue<CraftingStation>(group);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                foreach (var other in all)
                {
                    // A station enters the group at most once, so each is queued at most once and
                    // the walk ends.
                    if (group.Contains(other))
                    {
                        continue;
                    }
                    // Two stations link when their build ranges overlap. With ranges of 20 m each,
                    // stations 35 m apart link and stations 45 m apart do not.
                    var reach = current.GetStationBuildRange() + other.GetStationBuildRange();
                    if (Vector3.Distance(current.transform.position, other.transform.position) <= reach)
                    {
                        group.Add(other);
                        queue.Enqueue(other);
                    }
                }
            }
            return group;
        }
    }
}
