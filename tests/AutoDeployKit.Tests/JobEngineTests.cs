using AutoDeployKit.ServiceHost;
using AutoDeployKit.Shared;

namespace AutoDeployKit.Tests;

/// <summary>The job engine against a loopback address with nothing listening on 445/135: a target that does not answer.</summary>
public class JobEngineTests
{
    [Theory]
    [InlineData(30, "WaitingRetry")] // the next try still falls inside the one-hour retry window
    [InlineData(120, "Offline")]     // the next try would fall after the window: offline for good
    public void TargetThatDoesNotAnswer_WaitsForRetryInsideTheWindow_ElseGoesOffline(int retryIntervalMinutes, string expected)
    {
        using var s = new TestService();
        s.AddPackage();
        // The retry window is one hour; only the interval differs between the cases.
        var sc = TestService.Schedule("Retry", "127.0.0.1");
        (sc.RetryOffline, sc.RetryExpiryHours, sc.RetryIntervalMinutes) = (true, 1, retryIntervalMinutes);

        var id = s.Engine.CreateJob(sc, "RunNow", "test");
        s.Engine.StartJob(id);

        var target = Assert.Single(s.SettledJob(id).Targets!);
        // Exactly one attempt is made either way; only the status differs.
        Assert.Equal((expected, 1), (target.Status, target.Attempts));
        Assert.StartsWith("Offline", target.Message);
        // A next retry time exists only while the target is waiting.
        Assert.Equal(expected == "WaitingRetry", target.NextRetryAt is not null);
    }

    [Fact]
    public void DueSchedule_TicksIntoAJob()
    {
        using var s = new TestService();
        s.AddPackage();
        // A start an hour ago and a next run a minute ago make the schedule due at the tick.
        var sc = TestService.Schedule("Due", "127.0.0.1");
        (sc.StartAt, sc.NextRunAt) = (DateTime.Now.AddHours(-1), DateTime.Now.AddMinutes(-1));
        sc.Id = s.Db.SaveSchedule(sc, "test");

        var now = DateTime.Now;
        s.Engine.Tick(now);

        var job = Assert.Single(s.Db.GetJobs(10, false));
        var after = s.Db.GetSchedule(sc.Id)!;
        Assert.Equal(("Schedule", "Due", job.Id), (job.Source, job.Name, after.LastJobId));
        Assert.True(after.NextRunAt > now);
        // Waited on so the job finishes before the service is disposed.
        s.SettledJob(job.Id);
    }
}
