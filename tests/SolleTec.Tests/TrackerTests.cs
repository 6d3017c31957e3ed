using SolleTec.Services;
using Xunit;

namespace SolleTec.Tests
{
    [Collection("settings")]
    public class TrackerTests
    {
        [Fact]
        public void CustomTrackerIsAddedAndAnExcludedOneLeavesTheBlockedList()
        {
            using (new DataFolder())
            {
                // As the trackers window does: add to the database and block, then exclude.
                var trackers = TrackerBlockingService.Instance;
                trackers.AddTrackerToDatabase("pixel.custom.example", "pixel.custom.example", "Custom", "Medium");
                trackers.BlockTracker("pixel.custom.example", "pixel.custom.example", "Custom");
                Assert.Contains(trackers.GetAllKnownTrackers(), t => t.Domain == "pixel.custom.example");
                Assert.Contains(trackers.LoadBlockedTrackers().Trackers, t => t.Domain == "pixel.custom.example");

                trackers.RemoveTrackerFromDatabase("pixel.custom.example");
                Assert.DoesNotContain(trackers.GetAllKnownTrackers(), t => t.Domain == "pixel.custom.example");
                Assert.DoesNotContain(trackers.LoadBlockedTrackers().Trackers, t => t.Domain == "pixel.custom.example");
            }
        }
    }
}
