/*
 * Runs jobs in the background while capping how many execute at once, and tracks each job in a
 * JobInfo that the caller gets back immediately. EnqueueAsync records the job as Pending, then
 * starts a task that waits for a semaphore slot, runs the job with a progress callback, sets a
 * final status and frees the slot. Each status or progress change raises JobStatusChanged with
 * that same JobInfo.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace RenreLin.Worker;

public enum JobStatus
{
    Pending,
    Running,
    Paused,
    Completed,
    Failed,
    Cancelled
}

public record JobProgressReport(int Current, int Total, string? Message = null);

public interface IJob
{
    string Name { get; }
    string Category { get; }
    Task ExecuteAsync(IProgress<JobProgressReport> progress, CancellationToken ct);
}

public class JobManager
{
    private readonly List<JobInfo> _jobs = new();
    private readonly SemaphoreSlim _semaphore;

    public JobManager(int maxConcurrentJobs = 2)
    {
        // The starting count equals the maximum, so with the default of 2 a third job waits until
        // one of the first two releases its slot.
        _semaphore = new SemaphoreSlim(maxConcurrentJobs, maxConcurrentJobs);
    }

    public IReadOnlyList<JobInfo> Jobs => _jobs.AsReadOnly();
    public event EventHandler<JobInfo>? JobStatusChanged;

    public async Task<JobInfo> EnqueueAsync(IJob job, CancellationToken ct = default)
    {
        var info = new JobInfo { Name = job.Name, Category = job.Category, Status = JobStatus.Pending };
        _jobs.Add(info);
        JobStatusChanged?.Invoke(this, info);

        // The task is not awaited, so the returned JobInfo is still Pending. Passing
        // CancellationToken.None lets the task start and record Cancelled itself.
        _ = Task.Run(async () =>
        {
            try
            {
                await _semaphore.WaitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // Cancelled while still waiting, so no slot was taken and this path returns
                // without calling Release.
                info.Status = JobStatus.Cancelled;
                JobStatusChanged?.Invoke(this, info);
                return;
            }
            try
            {
                info.Status = JobStatus.Running;
                info.StartedAt = DateTime.UtcNow;
                JobStatusChanged?.Invoke(this, info);

                var progress = new Progress<JobProgressReport>(report =>
                {
                    info.Progress = report.Current;
                    info.Total = report.Total;
                    info.Message = report.Message;
                    JobStatusChanged?.Invoke(this, info);
                });

                await job.ExecuteAsync(progress, ct);

                info.Status = JobStatus.Completed;
                info.CompletedAt = DateTime.UtcNow;
            }
            catch (OperationCanceledException)
            {
                info.Status = JobStatus.Cancelled;
            }
            catch (Exception ex)
            {
                info.Status = JobStatus.Failed;
                // The exception text replaces any last progress message.
                info.Message = ex.Message;
            }
            finally
            {
                // Every run that acquired a slot gives it back here, whether it completed, failed
                // or was cancelled.
                _semaphore.Release();
                JobStatusChanged?.Invoke(this, info);
            }
        }, CancellationToken.None);

        return info;
    }
}
