// Stand-in for the host's wizard and view API (WPF): the wizard pages' base, commands, message boxes and the
// converters that the parts' XAML views use.
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Views
{
    public interface IDispatcherCommand : ICommand
    {
    }

    public class DelegateCommand(Action execute) : IDispatcherCommand
    {
        private bool canExecute = true;

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get => canExecute;
            set
            {
                canExecute = value;
                CanExecuteChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        bool ICommand.CanExecute(object parameter) => canExecute;

        public void Execute(object parameter) => execute();
    }
}

namespace Finkit.ManicTime.Client.Main.Views
{
    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public class ViewControl : System.Windows.Controls.UserControl
    {
    }

    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public List<Timeline> AddedTimelines { get; } = new();
        public List<Timeline> UpdatedTimelines { get; } = new();

        public void AddTimeline(Timeline timeline) => AddedTimelines.Add(timeline);

        public void UpdateTimeline(Timeline timeline) => UpdatedTimelines.Add(timeline);
    }

    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        private bool isRefreshing;
        private bool showCancelButton;

        public event PropertyChangedEventHandler PropertyChanged;

        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; }
        public Window WindowHost { get; set; }

        public bool IsRefreshing
        {
            get => isRefreshing;
            set
            {
                isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }

        public bool ShowCancelButton
        {
            get => showCancelButton;
            set
            {
                showCancelButton = value;
                OnPropertyChanged(nameof(ShowCancelButton));
            }
        }

        public virtual bool IsLastPage => false;

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        public void Cancel() => OnCancel();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons result) => CloseRequested?.Invoke(result);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public static class ViewHelper
    {
        public static readonly IValueConverter BoolToVisibility = new Converter(v => v is true ? Visibility.Visible : Visibility.Collapsed);
        public static readonly IValueConverter BoolToHiddenVisibility = new Converter(v => v is true ? Visibility.Hidden : Visibility.Visible);
        public static readonly IValueConverter NullToVisibility = new Converter(v => v == null ? Visibility.Collapsed : Visibility.Visible);
        public static readonly IValueConverter ExceptionString = new Converter(v => (v as Exception)?.Message);

        public static void ShowMessage(Window owner, string text, string caption, MessageButtons buttons)
        {
            MessageBox.Show(owner, text, caption, buttons == MessageButtons.Ok ? MessageBoxButton.OK : MessageBoxButton.OKCancel);
        }

        public static void ShowError(Window owner, Exception error)
        {
            if (error != null)
                MessageBox.Show(owner, error.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private sealed class Converter(Func<object, object> convert) : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => convert(value);

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
        }
    }
}
