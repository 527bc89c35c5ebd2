/*
 * Checks that LocationDB keeps the list it was given and builds a display list with one header per
 * area, in order of first appearance, each followed by that area's servers.
 */
using System.Collections.Generic;
using System.Linq;
using Renmenia.Models;
using Xunit;

namespace Zalrilio.Tests
{
    public class LocationDBTests
    {
        [Fact]
        public void ListShowsServersUnderAreaHeadersAndKeepsRawList()
        {
            var servers = new List<LocationData>
            {
                new LocationData { Location_Id = 1, Location = "Tokyo", Area = "jp", FlagURL = "/Image/flag/jp_flag.png" },
                new LocationData { Location_Id = 2, Location = "Paris", Area = "fr" },
                new LocationData { Location_Id = 3, Location = "Osaka", Area = "jp" }
            };
            var db = new LocationDB(servers);
            Assert.Same(servers, db.RawLocationsList);
            // Osaka joins Tokyo under jp even though Paris lies between them, so grouping is by
            // area, not by adjacency.
            Assert.Equal(new[] { "jp", "Tokyo", "Osaka", "fr", "Paris" }, db.LocationsList.Select(l => l.Location));
            Assert.Equal(new[] { true, false, false, true, false }, db.LocationsList.Select(l => l.IsGroupHeader));
            // The jp header takes the flag of Tokyo, its first server.
            Assert.Equal("/Image/flag/jp_flag.png", db.LocationsList[0].FlagURL);
        }
    }
}
