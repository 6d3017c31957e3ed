using SolleTec.Services;
using System.IO;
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

        [Fact]
        public void ADamagedBlockedListIsLeftAsItIs()
        {
            using (new DataFolder())
            {
                // Cut off in the middle of a save: blocking another tracker must not write over it.
                string path = Path.Combine(DataFolder.Root, "blocked_trackers.json");
                const string damaged = "{\"Trackers\":[{\"Domain\":\"old.example\",\"BlockCount\":3}],\"TotalBlocked\":1";
                File.WriteAllText(path, damaged);

                Assert.False(TrackerBlockingService.Instance.BlockTracker("new.example"));
                Assert.Equal(damaged, File.ReadAllText(path));
            }
        }
    }
}
