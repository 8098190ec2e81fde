/*
 * Adds one more job than HistoryFile.MaxJobs to a HistoryStore whose UpsertHandler does nothing.
 * The store must keep exactly the cap, with the job added last at index 0.
 */
namespace AutoDeployKit.Tests;

public sealed class HistoryStoreTests
{
    [Fact]
    public void Update_OfJobsNotYetInTheHistory_KeepsTheNewestUpToTheCap()
    {
        var store = new HistoryStore(Path.Combine(Path.GetTempPath(), "adk-history-unused.json")) { UpsertHandler = _ => { } };

        for (var i = 0; i <= HistoryFile.MaxJobs; i++)
            store.Update(new HistoryJob { Id = "job" + i });

        Assert.Equal(HistoryFile.MaxJobs, store.Jobs.Count);
        Assert.Equal("job" + HistoryFile.MaxJobs, store.Jobs[0].Id);
    }
}
