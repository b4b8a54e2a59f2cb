using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Activities;

namespace ClientPlugins.Timelines
{
    /// <summary>
    /// Store of the activities that one caller imported. What is put in for a range replaces what the store held
    /// in that range; reads return the activities overlapping a range, in system time ticks.
    /// </summary>
    public class ClientPluginDataSource
    {
        private readonly List<Activity> _activities = new List<Activity>();

        public void Put(long fromTicks, long toTicks, IEnumerable<Activity> activities)
        {
            lock (_activities)
            {
                _activities.RemoveAll(a => Overlaps(a, fromTicks, toTicks));
                _activities.AddRange(activities);
            }
        }

        public IEnumerable<Activity> GetCachedActivities(long fromTicks, long toTicks)
        {
            lock (_activities)
            {
                return _activities.Where(a => Overlaps(a, fromTicks, toTicks)).ToArray();
            }
        }

        private static bool Overlaps(Activity activity, long fromTicks, long toTicks)
        {
            return activity.EndTime.UtcTicks >= fromTicks && activity.StartTime.UtcTicks <= toTicks;
        }
    }
}
