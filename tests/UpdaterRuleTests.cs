/*
 * Checks the restart rule on Updater without any network. FailedUpdater calls ExtractUpdate with
 * nothing downloaded to produce a finished, failed attempt. The tests then change PreviousFinished
 * and TryUpdateCount to see when CanRestarted holds.
 */
using Xunit;

namespace EstateCard.Launcher.Tests
{
    public class UpdaterRuleTests
    {
        // No file was downloaded: ExtractUpdate records the failure and writes nothing.
        private static Updater FailedUpdater()
        {
            var updater = new Updater("http://127.0.0.1/update.zip") { PreviousFinished = true };
            updater.ExtractUpdate();
            return updater;
        }

        [Fact]
        public void CanRestartedOnlyAfterAFinishedFailedAttempt()
        {
            // A fresh updater has no failed attempt, so it cannot restart even with the previous
            // attempt marked finished.
            Assert.False(new Updater("http://127.0.0.1/update.zip") { PreviousFinished = true }.CanRestarted);
            var updater = FailedUpdater();
            Assert.False(updater.IsCurrentSucess);
            Assert.True(updater.CanRestarted);
            updater.PreviousFinished = false;
            Assert.False(updater.CanRestarted);
        }

        [Fact]
        public void AttemptsAreSpentPastTryMaxUpdateCount()
        {
            var updater = FailedUpdater();
            // A restart is still allowed at exactly TryMaxUpdateCount, and one attempt more spends
            // them.
            updater.TryUpdateCount = updater.TryMaxUpdateCount;
            Assert.True(updater.CanRestarted);
            updater.TryUpdateCount += 1;
            Assert.True(updater.IsAttemptsSpent);
            Assert.False(updater.CanRestarted);
        }
    }
}
