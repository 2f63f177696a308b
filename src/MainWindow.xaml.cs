/*
 * Creates the main window with its view model and keeps the log list scrolled to the newest entry.
 * Closing the window disposes the current session.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using ExchangeCertManager.Helpers;
using ExchangeCertManager.Services;
using ExchangeCertManager.ViewModels;

namespace ExchangeCertManager;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        DataContext = new MainViewModel();
        Log.Entries.CollectionChanged += (_, e) =>
        {
            // Only additions scroll. The scroll is queued at background priority so it runs after
            // the list has taken in the new item.
            if (e.Action == NotifyCollectionChangedAction.Add)
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
                {
                    if (LogList.Items.Count > 0) LogList.ScrollIntoView(LogList.Items[^1]);
                });
        };
        // Closing the window ends the remote session.
        Closed += (_, _) => AppState.Current.Session?.Dispose();
    }
}
