/*
 * Builds a scrollable WinUI panel that reports one job's anonymization result. From top to bottom
 * it shows a header with a status badge, title and reveal button, a statistics card, a card
 * linking to the stored replacement map, an optional note, custom values, and findings grouped
 * into expanders. Build is the entry point. Card, Row, Section, Caption and Brush build the styled
 * pieces, and they read styles and brushes from Application.Current.Resources, so they need a
 * running app that defines those keys. The callbacks passed in run only on button clicks: reveal
 * gets the output path, and the other two get the map id.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using GarriLia.Anonymizer.Core;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GarriLia.Anonymizer;

/// <summary>A file's anonymization result as a panel.</summary>
internal static class ResultPanel
{
    /// <summary>
    /// Only reveal is required. A null showReplacements or translate leaves its button doing
    /// nothing.
    /// </summary>
    public static UIElement Build(Job job, System.Action<string> reveal,
        System.Action<System.Guid>? showReplacements = null,
        System.Action<System.Guid>? translate = null)
    {
        // A job with no Result still renders, from a fresh RunResult, instead of failing on null.
        var result = job.Result ?? new RunResult();
        var panel = new StackPanel { Spacing = 12, Width = 400 };

        // The columns are the badge, then the titles, which take the remaining width so long names
        // trim, then the reveal button.
        var header = new Grid { ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // A blocked job takes the blocked glyph and, like a job that needs review, the caution colour.
        var badge = new FontIcon
        {
            Glyph = job.IsBlocked ? "\uEA18"
                : result.NeedsReview ? "\uE7BA"
                : "\uE73E", // CheckMark
            FontSize = 20,
            Foreground = Brush(job.IsBlocked || result.NeedsReview ? "SystemFillColorCautionBrush"
                : "SystemFillColorSuccessBrush"),
        };
        header.Children.Add(badge);

        var titles = new StackPanel();
        // A blocked job has no saved output, so it shows FileName. Otherwise it shows the output
        // file's name, or the input's name when Output is null.
        titles.Children.Add(new TextBlock
        {
            Text = job.IsBlocked ? job.FileName : Path.GetFileName(job.Output ?? job.Input),
            FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        titles.Children.Add(Caption(job.IsBlocked ? "Not saved: the checks stopped this file"
            : result.NeedsReview ? "Review before sharing" : "Anonymized"));
        Grid.SetColumn(titles, 1);
        header.Children.Add(titles);

        // The reveal button appears only for an unblocked job with an output path, and the pattern
        // captures that path for the click handler.
        if (!job.IsBlocked && job.Output is { } output)
        {
            var revealButton = new Button { Content = "Show in Explorer", VerticalAlignment = VerticalAlignment.Center };
            revealButton.Click += (_, _) => reveal(output);
            Grid.SetColumn(revealButton, 2);
            header.Children.Add(revealButton);
        }
        panel.Children.Add(header);

        // The statistics card appears only once at least one packet was counted. The first two
        // rows are always present, and the rest appear only when non-zero or set, so 1,200 packets
        // with 0 sliced shows no "Packets sliced" row.
        if (result.Packets > 0)
        {
            var rows = new List<(string, string)>
            {
                ("Packets", $"{result.Packets:N0}"),
                ("Packets anonymized", $"{result.Modified:N0}"),
            };
            if (result.FieldsModified > 0) rows.Add(("Fields rewritten", $"{result.FieldsModified:N0}"));
            if (result.Sliced > 0) rows.Add(("Packets sliced", $"{result.Sliced:N0}"));
            // Removed payload is a byte amount, so it goes through Job.FormatBytes instead of the
            // N0 count format.
            if (result.PayloadRemoved > 0) rows.Add(("Payload removed", Job.FormatBytes(result.PayloadRemoved)));
            if (result.SharedMapping) rows.Add(("Mapping", "Shared with the other files of this run"));
            panel.Children.Add(Card(rows.Select(s => Row(s.Item1, s.Item2))));
        }

        // What was replaced: the map itself, one click from this panel.
        if (job.State == JobState.Done && job.MapId is { } mapId)
        {
            // When no stored map matches the id, Find gives null and the whole "What was replaced"
            // section is skipped.
            var stored = MapStore.Shared.Find(mapId);
            if (stored is not null)
            {
                panel.Children.Add(Section("What was replaced"));
                // If Load gives null, summary is null and the same fallback text as for an empty
                // summary is shown.
                var summary = MapStore.Shared.Load(stored)?.Summary;
                var body = new StackPanel { Spacing = 8 };
                body.Children.Add(new TextBlock
                {
                    Text = string.IsNullOrEmpty(summary) ? "No identifiers were replaced." : summary,
                    TextWrapping = TextWrapping.Wrap,
                });
                var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                var open = new Button { Content = "Show all…" };
                // The handlers capture mapId, and ?.Invoke turns a click into a no-op when the
                // callback was not supplied.
                open.Click += (_, _) => showReplacements?.Invoke(mapId);
                var back = new Button { Content = "Translate back…" };
                back.Click += (_, _) => translate?.Invoke(mapId);
                buttons.Children.Add(open);
                buttons.Children.Add(back);
                body.Children.Add(buttons);
                body.Children.Add(Caption("The map stays in this app. It holds the original values."));
                panel.Children.Add(Card([body]));
            }
        }

        // The note cannot be dismissed, and it is raised to Warning severity when the checks
        // blocked the file.
        if (result.Note is { } note)
            panel.Children.Add(new InfoBar
            {
                IsOpen = true, IsClosable = false,
                Severity = job.IsBlocked ? InfoBarSeverity.Warning : InfoBarSeverity.Informational,
                Message = note,
            });

        if (result.CustomValues.Count > 0)
        {
            panel.Children.Add(Section("Custom values"));
            // Custom values use the monospace font so the exact characters of each value are easy
            // to read.
            panel.Children.Add(Card(result.CustomValues.Select(p => Row(p.label, p.value, mono: true))));
        }

        panel.Children.Add(Section("Findings"));
        // Findings are grouped by Code. Groups holding any error come first, then larger groups,
        // so a 2-finding group with one error sorts above a 10-finding group with none.
        var groups = result.Findings.GroupBy(f => f.Code).OrderByDescending(g => g.Any(f => f.IsError))
            .ThenByDescending(g => g.Count()).ToList();
        // With no findings, the caption depends on NeedsReview, since a flagged file can still
        // arrive here with an empty list.
        if (groups.Count == 0)
        {
            panel.Children.Add(Caption(result.NeedsReview
                ? "The checks flagged this file. Anonymize it on its own to see each finding."
                : "No findings. Turn on checks under Settings → Verification for a deeper review."));
        }
        foreach (var group in groups)
        {
            var list = new StackPanel { Spacing = 8 };
            // Each group renders at most 100 findings, which keeps very large groups from flooding
            // the panel.
            foreach (var finding in group.Take(100))
            {
                var row = new StackPanel { Spacing = 2 };
                // The packet number and field name are joined with two spaces, and whichever is
                // missing is dropped. When both are missing, no location line is added.
                var where = string.Join("  ", new[] { finding.Packet is { } n ? $"Packet {n}" : null,
                    finding.Field.Length > 0 ? finding.Field : null }.Where(s => s is not null));
                if (where.Length > 0)
                    row.Children.Add(new TextBlock { Text = where, FontSize = 12, FontWeight = FontWeights.SemiBold });
                row.Children.Add(new TextBlock
                {
                    Text = finding.Message, FontSize = 12, TextWrapping = TextWrapping.Wrap,
                    IsTextSelectionEnabled = true, Foreground = Brush("TextFillColorSecondaryBrush"),
                });
                list.Children.Add(row);
            }
            // The remainder is only counted, so a group of 130 ends with "30 more".
            if (group.Count() > 100)
                list.Children.Add(Caption($"{group.Count() - 100} more"));
            // The header takes the first finding's Title and the full group count, not just the
            // 100 shown.
            panel.Children.Add(new Expander
            {
                Header = $"{group.First().Title}  ({group.Count()})",
                Content = list,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            });
        }

        // MaxHeight makes a long findings list scroll inside the panel, and the right padding
        // keeps the scroll bar off the content.
        return new ScrollViewer { Content = panel, MaxHeight = 560, Padding = new Thickness(0, 0, 12, 0) };
    }

    /// <summary>
    /// Stacks the given rows inside a bordered, rounded card using the theme's card brushes.
    /// </summary>
    private static UIElement Card(IEnumerable<UIElement> rows)
    {
        var stack = new StackPanel { Spacing = 6 };
        foreach (var row in rows)
            stack.Children.Add(row);
        return new Border
        {
            Padding = new Thickness(12, 10, 12, 10),
            CornerRadius = new CornerRadius(6),
            Background = Brush("CardBackgroundFillColorDefaultBrush"),
            BorderBrush = Brush("CardStrokeColorDefaultBrush"),
            BorderThickness = new Thickness(1),
            Child = stack,
        };
    }

    /// <summary>
    /// The label takes the star column and trims, while the value keeps its natural width and stays
    /// selectable. mono switches the value to a monospace font.
    /// </summary>
    private static UIElement Row(string label, string value, bool mono = false)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new TextBlock { Text = label, TextTrimming = TextTrimming.CharacterEllipsis });
        var val = new TextBlock { Text = value, Foreground = Brush("TextFillColorSecondaryBrush"),
            IsTextSelectionEnabled = true };
        if (mono) val.FontFamily = new FontFamily("Cascadia Mono, Consolas");
        Grid.SetColumn(val, 1);
        grid.Children.Add(val);
        return grid;
    }

    /// <summary>
    /// Section headings use the theme's strong body style with a small top margin to separate them
    /// from the card above.
    /// </summary>
    private static TextBlock Section(string text) => new()
    {
        Text = text,
        Style = (Style)Application.Current.Resources["BodyStrongTextBlockStyle"],
        Margin = new Thickness(0, 4, 0, 0),
    };

    /// <summary>
    /// Captions use the theme's caption style and secondary colour, and they wrap so long messages
    /// fit the 400-pixel width.
    /// </summary>
    private static TextBlock Caption(string text) => new()
    {
        Text = text,
        Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"],
        Foreground = Brush("TextFillColorSecondaryBrush"),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// The cast assumes the key names a Brush resource in the application's resources.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush Brush(string key)
        => (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[key];
}
