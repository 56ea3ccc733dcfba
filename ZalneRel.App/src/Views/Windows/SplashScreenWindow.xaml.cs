/*
 * A startup window that shows a title and description for the current loading stage.
 */
using System.Windows;

namespace ZalneRel.App.Views.Windows;

public partial class SplashScreenWindow : Window
{
    public SplashScreenWindow()
    {
        InitializeComponent();
    }

    public void SetStage(string title, string description)
    {
        StageTitleTextBlock.Text = title;
        StageDescriptionTextBlock.Text = description;
        // This waits for an empty action at Render priority, which lets queued rendering run first
        // so the new text paints while the caller keeps the UI thread busy.
        Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);
    }
}
