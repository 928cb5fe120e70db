/*
 * Asks for a name for a highlight or a session in the rename dialog region. A non-blank name is
 * published through RenameCompletedEvent, and a window-close request runs the same confirm path.
 */
using System.Windows;
using System.Windows.Input;
using This.Events;
using This.Modularity;
using This.ViewModels;
using DrameDor.Events;

namespace DrameDor.Views
{
	[UseCasePart(UseCaseKeys.HighlightNamePrompt, RegionKeys.RenameDialogRegion, typeof(NameHighlightPromptView))]
	public class NameHighlightPromptViewModel : ViewModelBase
  {
    private string selectedName;

		private readonly IEventAggregator events;

    public bool IsSession { get; set; }

    /// <summary>
    /// The title switches between session and highlight wording based on IsSession.
    /// </summary>
    public string Text => IsSession ? "Name Session" : "Name Highlight";

    public ICommand Confirm { get; set; }

    public bool IsError { get; private set; }

    public NameHighlightPromptViewModel(IEventAggregator eventAggregator)
    {
      SelectedName = "";
      // The command can run only when the name has non-whitespace text.
      Confirm = new SimpleCommand(() => ConfirmClicked(), () => !string.IsNullOrWhiteSpace(SelectedName));
      events = eventAggregator;
      events.GetEvent<RequestCloseWindowEvent>().Subscribe(OnTryCloseWindow);
    }

    protected override void OnActivate(UseCasePart part)
    {
      base.OnActivate(part);

      // A bool parameter means session when true and highlight when false. Each activation with
      // one clears the name, except that a Debug deployment prefills "debug".
      if (part.UseCase.Parameter is bool bo)
      {
        IsSession = bo;
        SelectedName = string.Empty;

        if (App.DeploymentName == "Debug")
        {
          SelectedName = "debug";
        }
      }

      // Brings the main window to the front so the prompt gets focus.
      Application.Current.MainWindow.Activate();
    }

    public string SelectedName
    {
      get => selectedName;
      set
      {
        selectedName = value;
        RaisePropertyChanged(nameof(SelectedName));
      }
    }

    private void ConfirmClicked(bool gotoRedact = false)
    {
      if (string.IsNullOrWhiteSpace(SelectedName))
      {
        IsError = true;
        // A blank name shows the error instead of publishing. Text is raised together with
        // IsError.
        RaisePropertyChanged("Text", "IsError");
      }
      else
      {
        events.GetEvent<RenameCompletedEvent>().Publish(SelectedName);
      }
    }

    private void OnTryCloseWindow(Window obj)
    {
      // Closing the window counts as confirming, so a blank name only raises the error.
      ConfirmClicked();
    }
  }
}
