/*
 * Builds in code the Avalonia controls for one collapsible group in a recording list and for each
 * recording inside it. BuildGroup makes a header button that shows a title, a count and a chevron,
 * and below it a height-animated body that scrolls the group's entries. It renders each entry with
 * BuildEntry. Every binding has no explicit source, so it resolves against the DataContext of the
 * templated item: the group object for BuildGroup and a RecordingEntry for BuildEntry.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace MelvaLia.Viewer;

public partial class MainWindow : Window
{
    private static class RecordingTemplates
    {
        public static Control BuildGroup(IServiceProvider serviceProvider)
        {
            var group = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };

            var header = new Button { HorizontalAlignment = HorizontalAlignment.Stretch };
            group.Children.Add(header);
            header.Classes.Add("recordingGroup");
            // Clicking anywhere on the header runs the group's ToggleCommand.
            header.Bind(Button.CommandProperty, new Binding("ToggleCommand"));

            var headerGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                ColumnSpacing = 8.0
            };
            header.Content = headerGrid;

            var title = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            headerGrid.Children.Add(title);
            title.Bind(TextBlock.TextProperty, new Binding("Title"));

            var summary = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            headerGrid.Children.Add(summary);
            Grid.SetColumn(summary, 1);
            summary.Bind(TextBlock.TextProperty, new Binding("CountLabel"));
            summary.Classes.Add("muted");
            summary.Classes.Add("small");

            var chevron = new TextBlock
            {
                Text = "⌄",
                FontSize = 18.0,
                VerticalAlignment = VerticalAlignment.Center
            };
            headerGrid.Children.Add(chevron);
            Grid.SetColumn(chevron, 2);
            chevron.Classes.Add("groupChevron");
            // The "expanded" class is added or removed as Expanded changes, so styles can target
            // the chevron in either state.
            chevron.BindClass("expanded", new Binding("Expanded"), null);

            // Clipping keeps entries from drawing past the border while its height animates to
            // less than the content needs.
            var body = new Border { ClipToBounds = true };
            group.Children.Add(body);
            // The body's height comes from the bound ExpandedHeight, not from measuring the
            // entries, so a value of 0 hides the list entirely.
            body.Bind(Layoutable.HeightProperty, new Binding("ExpandedHeight"));
            // A change to ExpandedHeight animates the height over 240 ms with a cubic ease-out
            // instead of snapping.
            body.Transitions = new Transitions
            {
                new DoubleTransition
                {
                    Property = Layoutable.HeightProperty,
                    Duration = TimeSpan.FromMilliseconds(240),
                    Easing = new CubicEaseOut()
                }
            };

            // With horizontal scrolling disabled, entries are limited to the available width, so
            // long text gets trimmed.
            var scrollViewer = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
            body.Child = scrollViewer;

            var entries = new ItemsControl { HorizontalAlignment = HorizontalAlignment.Stretch };
            scrollViewer.Content = entries;
            entries.Bind(ItemsControl.ItemsSourceProperty, new Binding("Entries"));
            // Each RecordingEntry gets a fresh control from BuildEntry, with that entry as its
            // DataContext.
            entries.ItemTemplate = new FuncDataTemplate<RecordingEntry>((_, _) => BuildEntry(serviceProvider));

            return group;
        }

        public static Control BuildEntry(IServiceProvider serviceProvider)
        {
            var entry = new Button { HorizontalAlignment = HorizontalAlignment.Stretch };
            entry.Classes.Add("recordingEntry");
            entry.BindClass("selected", new Binding("IsSelected"), null);
            entry.Bind(Button.CommandProperty, new Binding("OpenCommand"));

            // Details that are too wide end in an ellipsis instead of widening the row.
            var label = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            };
            entry.Content = label;
            label.Bind(TextBlock.TextProperty, new Binding("Details"));

            return entry;
        }
    }
}
