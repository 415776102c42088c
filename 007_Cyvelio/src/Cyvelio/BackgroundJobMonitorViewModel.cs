/*
 * Wraps the job manager's background jobs in view models for a monitor list. Each JobInfoViewModel
 * exposes display values from its JobInfo and raises change notifications again whenever the job's
 * Updated event fires. It also offers a Stop command for queued or running jobs and a Details
 * dialog that shows the description. BackgroundJobMonitorViewModel resolves the job manager once,
 * and each time a job is added it clears Jobs and rebuilds it from the manager's work items.
 */
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using ArcGIS.Desktop.Core;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Framework.Controls;
using Cyvelio.Services;

namespace Cyvelio
{
  public class JobInfoViewModel: PropertyChangedBase
  {
    private JobInfo _jobInfo;

    public ICommand StopCmd { get; set; }
    public ICommand ShowDetailsCmd { get; set; }
    public JobInfo JobInfo
    {
      get { return _jobInfo; }
      set { SetProperty(ref _jobInfo, value, () => JobInfo); }
    }

    public string Name => JobInfo.Name;
    public string Status => JobInfo.StatusAsString;
    public string Description => JobInfo.Description;
    public string StartAt => JobInfo.StartAt;
    public string Duration => JobInfo.Duration;
    public int Progress => JobInfo.Progress;

    /// <summary>
    /// jobInfo must not be null, since the next steps read and subscribe to it. A null argument
    /// throws a NullReferenceException.
    /// </summary>
    public JobInfoViewModel(JobInfo jobInfo)
    {
      StopCmd = new DelegateCommand(StopCmdExecute, StopCmdCanExecute);
      ShowDetailsCmd = new DelegateCommand(ShowDetailsCmdExecute, ShowDetailsCmdCanExecute);
      JobInfo = jobInfo;
      JobInfo.Updated += OnJobInfoUpdated;
    }

    /// <summary>
    /// Only these four values are notified again. Name and StartAt are read when bound and are not
    /// refreshed by updates.
    /// </summary>
    private void OnJobInfoUpdated(object sender, System.EventArgs e)
    {
      NotifyPropertyChanged("Description");
      NotifyPropertyChanged("Status");
      NotifyPropertyChanged("Progress");
      NotifyPropertyChanged("Duration");
    }

    private bool ShowDetailsCmdCanExecute(object arg)
    {
      return !string.IsNullOrEmpty(JobInfo.Description);
    }

    /// <summary>
    /// Opens a modal 500x300 window, centred on the main window, with a read-only wrapping text
    /// box. The text is copied from Description once, so the dialog does not follow later updates.
    /// ShowDialog blocks until the window closes.
    /// </summary>
    private void ShowDetailsCmdExecute(object obj)
    {
      var textBox = new TextBox
      {
        IsReadOnly = true,
        TextWrapping = System.Windows.TextWrapping.Wrap,
        Text = Description,
        VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, // Break and add scrollbar as needed
        FontFamily = new System.Windows.Media.FontFamily("Arial"),
        FontSize = 14,
        Margin = new System.Windows.Thickness(4),
      };

      var message = new System.Windows.Window()
      {
        Title = "Progress Report",
        Width = 500,
        Height = 300,
        Owner = System.Windows.Application.Current.MainWindow,
        WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner,
        Content = textBox
      };
      message.ShowDialog();
    }

    private void StopCmdExecute(object obj)
    {
      // The state changes to Canceling at once, without waiting for the job to stop; the token is
      // signalled after, so the job's own Cancelled, when it stops, comes last.
      JobInfo.State = JobState.Canceling;
      JobInfo.CancellationTokenSource.Cancel();
    }

    private bool StopCmdCanExecute(object arg)
    {
      // Only a queued or running job can be stopped. Every other state returns false.
      switch (JobInfo.State)
      {
        case JobState.InQueue:
        case JobState.Running:
          return true;
      }
      return false;
    }
  }

  internal class BackgroundJobMonitorViewModel : PropertyChangedBase
  {
    /// <summary>
    /// Resolved in the field initializer, so it is set before the constructor subscribes to
    /// JobAdded.
    /// </summary>
    private readonly IJobManager _jobManager = GroundModelCore.Resolve<IJobManager>();

    public ObservableCollection<JobInfoViewModel> Jobs
    {
      get { return _jobs; }
      set { SetProperty(ref _jobs, value, () => Jobs); }
    }

    private ObservableCollection<JobInfoViewModel> _jobs = new ObservableCollection<JobInfoViewModel>();
    
    public BackgroundJobMonitorViewModel()
    {
      // Each added job rebuilds the whole list in WorkItems order, creating new wrappers for every
      // job rather than appending one.
      _jobManager.JobAdded += (sender, args) =>
      {
        Jobs.Clear();
        foreach (var job in _jobManager.WorkItems)
        {
          Jobs.Add(new JobInfoViewModel(job));
        }
      };
    }
  }
}
