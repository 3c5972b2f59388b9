/*
 * Keeps a bindable list of the job manager's jobs, in the reverse of the manager's order. Each job
 * status event rebuilds the whole list on the WPF dispatcher.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using RenreLin.Worker;

namespace RenreLin.ViewModels;

public class JobsViewModel : ObservableObject
{
    private readonly JobManager _jobManager;

    public ObservableCollection<JobInfo> Jobs { get; } = new();

    public JobsViewModel(JobManager jobManager)
    {
        _jobManager = jobManager;
        _jobManager.JobStatusChanged += OnJobStatusChanged;
        RefreshJobs();
    }

    private void OnJobStatusChanged(object? sender, JobInfo job)
    {
        // Queued onto the UI dispatcher because the bound collection must change on the UI thread;
        // nothing runs if there is no application.
        System.Windows.Application.Current?.Dispatcher?.InvokeAsync(RefreshJobs);
    }

    private void RefreshJobs()
    {
        Jobs.Clear();
        foreach (var job in _jobManager.Jobs.Reverse())
            Jobs.Add(job);
    }
}
