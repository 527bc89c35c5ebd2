using System.Collections.Generic;
using System.Linq;

namespace Renmenia.Models
{
    public class LocationDB
    {
        /// <summary>
        /// The servers as the server sent them.
        /// </summary>
        public List<LocationData> RawLocationsList { get; }
        /// <summary>
        /// The list shown: the servers grouped by area, in the order each area first appears, each
        /// group under a header row.
        /// </summary>
        public List<LocationData> LocationsList { get; }

        public LocationDB(List<LocationData> locations)
        {
            RawLocationsList = locations;
            LocationsList = new List<LocationData>();
            foreach (var area in locations.GroupBy(location => location.Area))
            {
                LocationsList.Add(new LocationData { IsGroupHeader = true, Location = area.Key, Area = area.Key, FlagURL = area.First().FlagURL });
                LocationsList.AddRange(area);
            }
        }
    }
}
