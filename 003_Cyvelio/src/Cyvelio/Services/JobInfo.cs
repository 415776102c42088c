/*
 * Holds one background job's observable status for a UI: its name, state, progress, a timestamped
 * log kept in Description, and its stop and show-details commands. Every property setter funnels
 * into OnPropertyChanged, which raises both PropertyChanged and the broader Updated event, so each
 * change reaches both bindings and whole-job listeners. Progress reports come in through
 * ProgressUpdate or UpdateDetail, which append timestamped lines to Description. Stopping cancels
 * the assigned CancellationTokenSource and marks the job Cancelled, so that source must be set
 * before the stop command runs.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Cyvelio.Services;

public class JobInfo : INotifyPropertyChanged
{
    private string _name;
    private JobState _state;
    private string _description;
    private string _startAt;
    private string _duration;
    private Task _task;
    private int _progress;

    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>Raised after each change, for views that re-read the whole job.</summary>
    public event EventHandler Updated;

    public ICommand StopCmd { get; set; }
    public ICommand ShowDetailsCmd { get; set; }
    public Guid Id { get; set; }

    public string Name
    {
        get { return _name; }
        set
        {
            _name = value;
            OnPropertyChanged(nameof(Name));
        }
    }

    public JobState State
    {
        get { return _state; }
        set
        {
            _state = value;
            // The change is announced under StatusAsString, the text form that views read, so
            // bindings to that label refresh.
            OnPropertyChanged(nameof(StatusAsString));
        }
    }
    public string StatusAsString
    {
        get
        {

            // Faulted is shown as "Failed", and any value outside the five named cases is shown as
            // "Unknown".
            return State switch
            {
                JobState.Waiting => "Waiting",
                JobState.Running => "Running",
                JobState.Faulted => "Failed",
                JobState.Cancelled => "Cancelled",
                JobState.Success => "Success",
                _ => "Unknown",
            };
        }
    }
    public string Description
    {
        get { return _description; }
        set
        {
            _description = value;
            OnPropertyChanged(nameof(Description));
        }
    }
    public string StartAt
    {
        get { return _startAt; }
        set
        {
            _startAt = value;
            OnPropertyChanged(nameof(StartAt));
        }
    }
    public string Duration
    {
        get { return _duration; }
        set
        {
            _duration = value;
            OnPropertyChanged(nameof(Duration));
        }
    }
    public CancellationTokenSource CancellationTokenSource { get; set; }
    public Task Task
    {
        get
        {
            return _task;
        }

        set
        {
            _task = value;
            _task.ContinueWith(result =>
            {
            });
        }
    }
    public int Progress
    {
        get { return _progress; }

        set
        {
            _progress = value;
            OnPropertyChanged(nameof(Progress));
        }
    }
    public void ProgressUpdate(JobProgress jobProgress)
    {
        Progress = jobProgress.Progress;
        // Appends rather than replaces, so Description grows into a log. When Description is still
        // null, the result starts with a newline, because null concatenates as empty.
        Description += $"{Environment.NewLine}" +
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: " +
            $"{jobProgress.Message}";
    }
    public void UpdateDetail(string message)
    {
        Description += $"{Environment.NewLine}{DateTime.Now:yyyy-MM-dd HH:mm:ss}: {message}";
    }


    protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        // Fires on every setter call, even when the new value equals the old one, because the
        // setters never compare the two.
        Updated?.Invoke(this, EventArgs.Empty);
    }

    public JobInfo()
    {
        StopCmd = new DelegateCommand(StopCmdExecute, StopCmdCanExecute);
        ShowDetailsCmd = new DelegateCommand(ShowDetailsCmdExecute, ShowDetailsCmdCanExecute);
        // Goes through the setter, but no handlers can be attached yet during construction.
        Progress = 0;
    }

    private bool ShowDetailsCmdCanExecute(object? arg)
    {
        // Details can only be shown once some log text exists.
        return !string.IsNullOrEmpty(Description);
    }

    private void ShowDetailsCmdExecute(object? obj)
    {
    }

    private void StopCmdExecute(object? obj)
    {
        // Cancel only signals the token, and the job's work has to observe it for anything to
        // stop.
        CancellationTokenSource.Cancel();
        State = JobState.Cancelled;
    }

    private bool StopCmdCanExecute(object? arg)
    {
        // Stop is offered only while the job is Waiting or Running.
        return (State == JobState.Waiting || State == JobState.Running);
    }
}
