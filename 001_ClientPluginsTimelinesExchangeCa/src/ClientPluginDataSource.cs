using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Plugins.Activities;

namespace ClientPlugins.Timelines
{
    /// <summary>
    /// Process-wide store of imported activities. What is put in for a range replaces what the store held
    /// in that range; reads return the activities overlapping a range, in system time ticks.
    /// </summary>
    public class ClientPluginDataSource
    {
        private static readonly List<Activity> Activities = new List<Activity>();

        public void Put(long fromTicks, long toTicks, IEnumerable<Activity> activities)
        {
            lock (Activities)
            {
                Activities.RemoveAll(a => Overlaps(a, fromTicks, toTicks));
                Activities.AddRange(activities);
            }
        }

        public IEnumerable<Activity> GetCachedActivities(long fromTicks, long toTicks)
        {
            lock (Activities)
            {
                return Activities.Where(a => Overlaps(a, fromTicks, toTicks)).ToArray();
            }
        }

        private static bool Overlaps(Activity activity, long fromTicks, long toTicks)
        {
            return activity.EndTime.UtcTicks >= fromTicks && activity.StartTime.UtcTicks <= toTicks;
        }
    }
}
