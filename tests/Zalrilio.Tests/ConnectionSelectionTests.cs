/*
 * Checks the connection-selection helpers in FilteredListViewModel, ConnectionNodeSelection and
 * ConnectionAttemptPolicy. A policy is built for each round, marked automatic or not and given a
 * region name. BeginAttempt and StartNode record each requested node and each started node. Query
 * and TryActual read that record to build the server query and to judge the node the server
 * reports back.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Renmenia.Globals;
using Renmenia.Models;
using Renmenia.ViewModels;
using Xunit;

namespace Zalrilio.Tests
{
    public class ConnectionSelectionTests
    {
        /// <summary>
        /// A region already kept wins. Otherwise the server's area is used only when it is a known
        /// region, so "thailand" and a null area both give null.
        /// </summary>
        [Theory]
        [InlineData(null, "asia", "asia")]
        [InlineData("europe", "asia", "europe")]
        [InlineData(null, "thailand", null)]
        [InlineData(null, null, null)]
        public void AutomaticRegionKeepsTheChosenRegionElseTakesTheServersArea(string kept, string area, string expected)
        {
            Assert.Equal(expected, FilteredListViewModel.AutomaticRegion(kept, new LocationData { Location_Id = 5, Area = area }));
        }

        [Fact]
        public void AutomaticConnectWithoutSelectionStartsFromTheFirstServerNotAHeader()
        {
            // The header row comes first in LocationsList, so FirstServer must skip it and return
            // the server with id 7.
            var store = new LocationDB(new List<LocationData>
            {
                new LocationData { Location = "asia", IsGroupHeader = true },
                new LocationData { Location_Id = 7, Area = "asia" },
                new LocationData { Location_Id = 8, Area = "asia" }
            });
            Assert.Equal(7, FilteredListViewModel.FirstServer(store).Location_Id);
        }

        [Fact]
        public void AutomaticQueryExcludesTheNodesTheRoundTried()
        {
            // Attempt 1 asks for node 9 but starts 7, and attempt 2 asks for 7 and starts 3. The
            // started nodes 7 and 3 form the exclusion list, sorted, with the comma URL-encoded as
            // %2C.
            var round = new ConnectionAttemptPolicy(true, "north_america");
            Assert.True(round.BeginAttempt(1, 9));
            Assert.True(round.StartNode(1, 7));
            Assert.True(round.BeginAttempt(2, 7));
            Assert.True(round.StartNode(2, 3));
            Assert.Equal("&gps_auto_select=0&server_selection_source=auto&selection_region=north_america&exclude_serverids=3%2C7",
                ConnectionNodeSelection.Query(round, true));
            Assert.Equal("&gps_auto_select=0", ConnectionNodeSelection.Query(round, false));
            // A region outside the known set makes the automatic query throw instead of building a
            // query string.
            Assert.Throws<System.ArgumentException>(() => ConnectionNodeSelection.Query(new ConnectionAttemptPolicy(true, "thailand"), true));
        }

        /// <summary>
        /// A manual round with no selected_serverid accepts the requested 9, and a manual reply
        /// naming 4 is refused but still reports 4. An automatic reply must name a node. It is
        /// refused for 33333, for 7 (already started in this round) and when the reason says
        /// candidates are exhausted, which reports 0.
        /// </summary>
        [Theory]
        [InlineData("{}", false, 9, true, 9)]
        [InlineData("{\"selected_serverid\":\"4\"}", false, 9, false, 4)]
        [InlineData("{}", true, 9, false, 0)]
        [InlineData("{\"selected_serverid\":33333}", true, 9, false, 33333)]
        [InlineData("{\"selected_serverid\":7}", true, 9, false, 7)]
        [InlineData("{\"selected_serverid\":4}", true, 9, true, 4)]
        [InlineData("{\"selected_serverid\":4,\"server_selection_reason\":\"auto_candidates_exhausted\"}", true, 9, false, 0)]
        public void ActualNodeMustBeTheRequestedOneOrAnUntriedAutomaticOne(string reply, bool automatic, int requested, bool accepted, int actual)
        {
            var round = new ConnectionAttemptPolicy(automatic, "asia");
            round.BeginAttempt(1, requested);
            round.StartNode(1, 7);
            Assert.Equal(accepted, ConnectionNodeSelection.TryActual(JObject.Parse(reply), automatic, requested, round, out int node));
            Assert.Equal(actual, node);
        }

        [Theory]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void OnlyAnAutomaticRoundGoesOnToAnotherNode(bool automatic, bool next)
        {
            // After attempt 1 ends, only an automatic round may begin attempt 2.
            var round = new ConnectionAttemptPolicy(automatic, "asia");
            Assert.True(round.BeginAttempt(1, 9));
            Assert.True(round.StartNode(1, 9));
            Assert.True(round.EndAttempt(1));
            Assert.Equal(next, round.BeginAttempt(2, 9));
        }

        [Fact]
        public void NodeBudgetEndsTheAttemptAndARoundPastItsBudgetRefusesMore()
        {
            long now = 0;
            // The clock is the closure over now. The test name reads 1000 as the per-node budget
            // and 3000 as the per-round budget, in the same units as now.
            var round = new ConnectionAttemptPolicy(true, "asia", () => now, 1000, 3000);
            Assert.True(round.BeginAttempt(1, 9));
            Assert.True(round.StartNode(1, 9));
            // Reaching the node budget leaves the attempt neither live nor complete, and reaching
            // the round budget refuses a new attempt.
            now = 1000;
            Assert.False(round.IsLive(1));
            Assert.False(round.Complete(1));
            now = 3000;
            Assert.False(round.BeginAttempt(2, 9));
        }
    }
}
