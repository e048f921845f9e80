/*
 * Shows one button row for each job of App.Model, adding rows as the Jobs collection grows and
 * relabelling a row when its job's State changes. Clicking a finished or blocked row opens a
 * flyout built by ResultPanel, which is handed callbacks to reveal the output file, list the
 * replacements and translate text back. Those callbacks look up the stored map by id through
 * MapStore.Shared on each call.
 */
using System.Diagnostics;
using GarriLia.Anonymizer.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GarriLia.Anonymizer;

/// <summary>The window: a row per job; a finished job's row shows its ResultPanel.</summary>
public sealed class MainWindow : Window
{
    private readonly StackPanel _rows = new() { Spacing = 4 };

    public MainWindow()
    {
        Title = "GarriLia Anonymizer";
        var empty = new TextBlock { Text = "Open captures or folders with GarriLiaAnonymizer.exe to anonymize them." };
        _rows.Children.Add(empty);
        Content = new ScrollViewer { Content = _rows, Padding = new Thickness(16) };
        App.Model.Jobs.CollectionChanged += (_, e) =>
        {
            // After the first change the placeholder is gone, and this Remove finds nothing.
            _rows.Children.Remove(empty);
            // Only added items make rows; the handler builds no rows for other changes.
            foreach (Job job in e.NewItems ?? Array.Empty<Job>()) AddRow(job);
        };
    }

    private void AddRow(Job job)
    {
        var row = new Button { HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left };
        void Show() => row.Content = $"{job.FileName}    {job.State}";
        Show();
        // Job raises this only for State, so the label follows each state change.
        job.PropertyChanged += (_, _) => Show();
        row.Click += (_, _) =>
        {
            if (job.State is JobState.Done or JobState.Blocked)
                new Flyout { Content = ResultPanel.Build(job, Reveal, ShowReplacements, Translate) }.ShowAt(row);
        };
        _rows.Children.Add(row);
    }

    public void BringToFront()
    {
        // A minimized window is restored first, so that Activate brings it into view.
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        Activate();
    }

    /// <summary>
    /// The path is quoted, so that a path with spaces reaches Explorer as one argument.
    /// </summary>
    private static void Reveal(string path) => Process.Start("explorer.exe", $"/select,\"{path}\"");

    /// <summary>
    /// Gives null when the id is not registered or Load returns null. ShowReplacements then shows
    /// an empty list, and Translate leaves the text unchanged.
    /// </summary>
    private static ReplacementMap? Map(Guid mapId) =>
        MapStore.Shared.Find(mapId) is { } stored ? MapStore.Shared.Load(stored) : null;

    private async void ShowReplacements(Guid mapId)
    {
        var list = new StackPanel { Spacing = 4 };
        foreach (var entry in Map(mapId)?.Entries ?? [])
            list.Children.Add(new TextBlock { Text = $"{entry.Kind}   {entry.Original}  →  {entry.Value}", IsTextSelectionEnabled = true });
        await Dialog("Replacements", new ScrollViewer { Content = list, MaxHeight = 480 }).ShowAsync();
    }

    private async void Translate(Guid mapId)
    {
        var map = Map(mapId);
        var box = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 240,
            PlaceholderText = "Text that holds replacement values" };
        var dialog = Dialog("Translate back", box);
        dialog.PrimaryButtonText = "Translate back";
        // The dialog stays open, so that the translated text can be read and copied.
        dialog.PrimaryButtonClick += (_, e) =>
        {
            e.Cancel = true;
            if (map is not null) box.Text = map.TranslateBack(box.Text);
        };
        await dialog.ShowAsync();
    }

    /// <summary>
    /// ContentDialog needs the window content's XamlRoot to know where to appear.
    /// </summary>
    private ContentDialog Dialog(string title, object content) =>
        new() { Title = title, Content = content, CloseButtonText = "Close", XamlRoot = Content.XamlRoot };
}
