/*
 * Memory tracking record for one object type, with per-name live instance counts plus current,
 * lifetime and peak totals. Setting CurrentCount also updates LifetimeCount and MaxAliveCount, so
 * only CurrentCount needs writing. The last-check fields are held for the UI but are not computed
 * here.
 */
using System.Collections.Generic;

namespace CyroRex.Models.Logging
{
    public class MemoryEntry
    {
        public void AddInstance(string name)
        {
            //if string empty, just quit
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            // Repeated names accumulate; for example, adding the same name three times stores a
            // count of 3.
            if (InstanceNames.ContainsKey(name))
            {
                InstanceNames[name]++;
                return;
            }

            InstanceNames.Add(name, 1);
        }

        public void RemoveInstance(string name)
        {
            //if string empty, just quit
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            // Names that were never added are ignored. Once a count drops below 1 the entry is
            // removed, so the display omits it.
            if (InstanceNames.ContainsKey(name))
            {
                InstanceNames[name]--;
                if (InstanceNames[name] < 1)
                {
                    InstanceNames.Remove(name);
                }
            }
        }

        public string InstantNameDisplay
        {
            get
            {
                string outValue = string.Empty;
                foreach (var valuePair in InstanceNames)
                {
                    // One line per name, count first; for example, an entry Grid with count 2
                    // gives "2 Grid" followed by a newline. The output is empty when no names are
                    // tracked.
                    outValue += string.Format("{0} {1}", valuePair.Value, valuePair.Key) + System.Environment.NewLine;
                }

                return outValue;
            }
        }

        public string ObjectType { get; set; }


        private long _LifetimeCount;
        public long LifetimeCount
        {
            get { return _LifetimeCount; }
            set
            {
                if (_LifetimeCount != value)
                {
                    _LifetimeCount = value;
                }
            }
        }

        /// <summary>
        /// Used by the UI, this is the number of instances created since the last check
        /// </summary>
        public long ChangeFromLastCheck { get; set; }


        private long _MaxAliveCount;
        public long MaxAliveCount
        {
            get { return _MaxAliveCount; }
            set
            {
                if (_MaxAliveCount != value)
                {
                    _MaxAliveCount = value;
                }
            }
        }

        long _currentCount = 0;
        public long CurrentCount
        {
            get { return _currentCount; }
            set
            {
                // Only increases add to LifetimeCount, and MaxAliveCount keeps the peak. For
                // example, 0 to 3 gives lifetime 3; then 3 to 1 keeps lifetime 3; then 1 to 4
                // gives lifetime 6 and max 4.
                if (value != _currentCount)
                {
                    if (value > _currentCount)
                    {
                        LifetimeCount += (value - _currentCount);
                    }
                    _currentCount = value;
                    if (_currentCount > MaxAliveCount)
                    {
                        MaxAliveCount = _currentCount;
                    }
                }
            }
        }

        public long LastCheckCount { get; internal set; }

        public Dictionary<string, int> InstanceNames { get; set; } = new Dictionary<string, int>();
    }
}
