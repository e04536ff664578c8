using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace RenteVik.Configurator;

/// <summary>
/// The --visual-check form: shows the demo review states of the main window one after another and
/// renders each, as it is shown, to a PNG file named for the state in the output folder; the
/// program then ends.
/// </summary>
public static class VisualCheck
{
    /// <summary>
    /// The states MainWindow.ShowReviewState knows, in the order they are rendered.
    /// </summary>
    private static readonly string[] States =
    [
        "home", "existing", "configured", "running", "client", "update", "models", "gpt", "grok",
        "ordinary", "deepseek", "progress", "launching", "launch-timeout", "launch-exited",
        "launch-canceled", "localization", "failure", "exported", "success"
    ];

    /// <summary>
    /// feedbackOnly keeps only the states that end on the finish page, where results, failures and
    /// launch attention are shown, and leaves out the advanced settings dialog.
    /// </summary>
    public static async Task Run(MainWindow window, string output, bool feedbackOnly = false)
    {
        foreach (var state in States)
        {
            window.ShowReviewState(state);
            if (feedbackOnly && window.FinishPage.Visibility != Visibility.Visible) continue;
            await Save(window, Path.Combine(output, state + ".png"));
        }
        if (!feedbackOnly) await Advanced(window, output);
        Application.Current.Shutdown();
    }

    public static async Task RunAdvanced(MainWindow window, string output)
    {
        await Advanced(window, output);
        Application.Current.Shutdown();
    }

    /// <summary>
    /// The real button opens the dialog modally, so the render is queued first and runs inside the
    /// dialog's message loop; it closes the dialog without saving.
    /// </summary>
    private static async Task Advanced(MainWindow window, string output)
    {
        var render = window.Dispatcher.InvokeAsync(async () =>
        {
            var dialog = Application.Current.Windows.OfType<AdvancedWindow>().Single();
            try { await Save(dialog, Path.Combine(output, "advanced.png")); }
            finally { dialog.Close(); }
        }, DispatcherPriority.ApplicationIdle).Task.Unwrap();
        window.AdvancedButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        await render;
    }

    /// <summary>
    /// Waits until layout, rendering and the work the state queued have run, then renders the
    /// window's client area (its template root, which carries the window background).
    /// </summary>
    private static async Task Save(Window window, string path)
    {
        await window.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
        var client = (FrameworkElement)VisualTreeHelper.GetChild(window, 0);
        var dpi = VisualTreeHelper.GetDpi(window);
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(client.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(client.ActualHeight * dpi.DpiScaleY),
            dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(client);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var file = File.Create(path);
        encoder.Save(file);
    }
}
