/*
 * Reads every RobotWare media from the RPK store, sorted by ascending version, and offers lookups
 * for the newest entry or one exact version. Each call queries the store again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RobotStudio.Services.RobApi;

namespace RobotStudio.Services.Systems.Gandalf
{
    public static class GandalfRobotWareManager
    {
        public static async Task<RpkInfo> GetLatestGandalfRobotWareAsync()
        {
            IEnumerable<RpkInfo> rws = await GetRobotWaresAsync();
            if (!rws.Any())
            {
                return null;
            }
            // The result is a deferred sort over stored lists, so Any, Max and First each re-sort
            // it.
            RobMediaVersion maxVersion = rws.Max(x => x.Version);
            return rws.First(x => x.Version == maxVersion);
        }

        public static async Task<RpkInfo> GetRobotWareAsync(RobMediaVersion version)
        {
            IEnumerable<RpkInfo> rws = await GetRobotWaresAsync();
            if (!rws.Any())
            {
                return null;
            }
            // Returns null when the store holds no RobotWare or none has exactly this version.
            return rws.FirstOrDefault(x => x.Version == version);
        }

        public static async Task<IEnumerable<RpkInfo>> GetRobotWaresAsync()
        {
            IEnumerable<RpkInfo> rws = await RpkStore.GetAllAsync("abb.robotics.robotware");
            return rws.OrderBy(x => x.Version);
        }
    }
}
