/*
 * Checks JobManager's concurrency limit and the final state of each job, using GateJob, an IJob
 * whose body is any delegate. The first test holds three jobs on a shared TaskCompletionSource, so
 * with a limit of two, one must stay pending. It then releases them and adds one job that throws
 * and one that is cancelled while running. It polls for up to ten seconds until no job is pending
 * or running, then asserts. The second test enqueues a job with a token that is already cancelled.
 */
using RenreLin.Worker;

namespace RenreLin.Infrastructure.Tests;

public class JobManagerTests
{
    private sealed class GateJob(string name, Func<CancellationToken, Task> body) : IJob
    {
        public string Name => name;
        public string Category => "Test";
        public Task ExecuteAsync(IProgress<JobProgressReport> progress, CancellationToken ct) => body(ct);
    }

    [Fact]
    public async Task Runs_two_jobs_at_a_time_and_reports_completion_failure_and_cancellation()
    {
        var manager = new JobManager(maxConcurrentJobs: 2);
        var release = new TaskCompletionSource();
        int running = 0, maxRunning = 0;
        async Task Body(CancellationToken ct)
        {
            var now = Interlocked.Increment(ref running);
            // running is changed with Interlocked, but updating maxRunning is a read-modify-write,
            // so it happens under a lock; the manager object serves only as the lock target.
            lock (manager) maxRunning = Math.Max(maxRunning, now);
            await release.Task;
            Interlocked.Decrement(ref running);
        }

        var jobs = new List<JobInfo>();
        for (var i = 0; i < 3; i++) jobs.Add(await manager.EnqueueAsync(new GateJob("job" + i, Body)));
        // The 300 ms pause gives the first two jobs time to start before running is checked.
        await Task.Delay(300);
        Assert.Equal(2, running);
        Assert.Contains(jobs, j => j.Status == JobStatus.Pending);
        release.SetResult();

        var failing = await manager.EnqueueAsync(new GateJob("bad", _ => throw new InvalidOperationException("boom")));
        using var cts = new CancellationTokenSource();
        // Task.Delay with an infinite timeout ends only when the token is cancelled, so this job
        // can finish only as cancelled.
        var cancelled = await manager.EnqueueAsync(new GateJob("cancel", async ct => await Task.Delay(Timeout.Infinite, ct)), cts.Token);
        await Task.Delay(200);
        cts.Cancel();

        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < deadline && manager.Jobs.Any(j => j.Status is JobStatus.Pending or JobStatus.Running))
            await Task.Delay(50);

        Assert.Equal(2, maxRunning);
        Assert.All(jobs, j => Assert.Equal(JobStatus.Completed, j.Status));
        Assert.Equal(JobStatus.Failed, failing.Status);
        Assert.Equal("boom", failing.Message);
        Assert.Equal(JobStatus.Cancelled, cancelled.Status);
    }

    [Fact]
    public async Task Job_whose_token_is_cancelled_before_it_starts_ends_cancelled()
    {
        var manager = new JobManager(maxConcurrentJobs: 1);
        // The body would complete at once if it ran, so a Cancelled status shows the pre-cancelled
        // token decided the outcome.
        var job = await manager.EnqueueAsync(new GateJob("late", _ => Task.CompletedTask), new CancellationToken(canceled: true));

        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (DateTime.UtcNow < deadline && job.Status == JobStatus.Pending)
            await Task.Delay(50);

        Assert.Equal(JobStatus.Cancelled, job.Status);
    }
}
