/*
 * Shows the shared processing queue from the app's services as this page's binding context, and
 * routes the clear and per-job cancel buttons to it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using QuabeRix.ViewModels;

namespace QuabeRix.Pages;

public sealed partial class QueuePage : Page
{
    private ProcessingQueueManager Queue { get; }

    public QueuePage()
    {
        Queue = ((App)Application.Current).Services.Queue;
        InitializeComponent();
        DataContext = Queue;
    }

    private void ClearFinished_Click(object sender, RoutedEventArgs e)
    {
        Queue.ClearFinished();
    }

    private void CancelJob_Click(object sender, RoutedEventArgs e)
    {
        // The job to cancel comes from the clicked button's Tag; clicks from other senders or Tags
        // are ignored.
        if ((sender as Button)?.Tag is ProcessingJobViewModel job)
        {
            job.Cancel();
        }
    }
}
