/*
 * Exposes the protected DeleteFiles through a subclass and checks that it removes folders and
 * files older than the given number of days, returning how many it removed.
 */
using System.IO;
using Xunit;

namespace DRAVEVIA.CIU.NmsContexts.Tests
{
    public class CleanTests
    {
        private class Cleaner : NmsContext
        {
            public int Delete(string path, int days) => DeleteFiles(path, days);
        }

        [Fact]
        public void DeleteFilesRemovesOnlyItemsOlderThanTheCacheDays()
        {
            var logs = Path.Combine(Settings.Use(), "Logs");
            var folder = Directory.CreateDirectory(Path.Combine(logs, "2026-01-01")).FullName;
            var file = Path.Combine(logs, "old.log");
            File.WriteAllText(file, "x");
            var cleaner = new Cleaner();

            // The items were just created, so nothing is older than 1 day. With 0 days both go,
            // counting 2, and a missing folder counts 0.
            Assert.Equal(0, cleaner.Delete(logs, 1));
            Assert.True(Directory.Exists(folder) && File.Exists(file));

            Assert.Equal(2, cleaner.Delete(logs, 0));
            Assert.False(Directory.Exists(folder) || File.Exists(file));

            Assert.Equal(0, cleaner.Delete(Path.Combine(logs, "none"), 0));
        }
    }
}
