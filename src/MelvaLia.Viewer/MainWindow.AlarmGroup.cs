/*
 * Builds in code a collapsible alarm group. A header button shows a title, a status line, an
 * unseen-count badge, a total label and a chevron, and below it sits a clipped, scrollable body
 * that lists the entries. Every value comes from bindings against the inherited data context, so
 * the control keeps no state of its own. A click runs the bound ToggleCommand, and the body's
 * height follows ExpandedHeight through an animated transition.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using SkiaSharp;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;

namespace MelvaLia.Viewer;

public partial class MainWindow : Window
{
    private static Control BuildAlarmGroup()
    {
        var root = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var header = new Button();
        header.Classes.Add("recordingGroup");
        // The whole header is the click target, and the command binding resolves against the
        // group's data context.
        header.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
        header.HorizontalAlignment = HorizontalAlignment.Stretch;
        root.Children.Add(header);

        // The titles column takes all remaining width, while the details and chevron columns size
        // to their content, with 8 units between columns.
        var headerGrid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            ColumnSpacing = 8
        };
        header.Content = headerGrid;

        var titles = new StackPanel
        {
            Spacing = 3,
            VerticalAlignment = VerticalAlignment.Center
        };
        headerGrid.Children.Add(titles);

        var title = new TextBlock();
        title.Bind(TextBlock.TextProperty, new Binding("Title"));
        title.FontWeight = FontWeight.SemiBold;
        titles.Children.Add(title);

        var subtitle = new TextBlock();
        subtitle.Bind(TextBlock.TextProperty, new Binding("Status"));
        subtitle.Classes.Add("muted");
        subtitle.Classes.Add("small");
        titles.Children.Add(subtitle);

        var details = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(details, 1);
        headerGrid.Children.Add(details);

        var unseenBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(0xFF512D31u),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(5, 1, 5, 1)
        };
        // The badge is visible only while HasUnseen is true, so the count shows only when the
        // bound flag is set.
        unseenBadge.Bind(Visual.IsVisibleProperty, new Binding("HasUnseen"));
        details.Children.Add(unseenBadge);

        var unseenCount = new TextBlock();
        unseenCount.Bind(TextBlock.TextProperty, new Binding("UnseenLabel"));
        unseenCount.Foreground = new ImmutableSolidColorBrush(0xFFFF8984u);
        unseenCount.FontSize = 11;
        unseenBadge.Child = unseenCount;

        var total = new TextBlock();
        total.Bind(TextBlock.TextProperty, new Binding("TotalLabel"));
        total.Classes.Add("muted");
        total.Classes.Add("small");
        details.Children.Add(total);

        var chevron = new TextBlock
        {
            Text = "⌄"
        };
        Grid.SetColumn(chevron, 2);
        chevron.Classes.Add("groupChevron");
        // The "expanded" class is added or removed as Expanded changes, so the chevron's look for
        // each state comes from styles matching these classes.
        chevron.BindClass("expanded", new Binding("Expanded"), null);
        chevron.FontSize = 18;
        chevron.VerticalAlignment = VerticalAlignment.Center;
        headerGrid.Children.Add(chevron);

        var body = new Border();
        // Height is bound instead of visibility so the transition can animate it, and clipping
        // hides the entries that overflow while the height shrinks; a change from some height to 0
        // runs over 240 ms and eases out.
        body.Bind(Layoutable.HeightProperty, new Binding("ExpandedHeight"));
        body.ClipToBounds = true;
        body.Transitions = new Transitions
        {
            new DoubleTransition
            {
                Property = Layoutable.HeightProperty,
                Duration = TimeSpan.FromMilliseconds(240),
                Easing = new CubicEaseOut()
            }
        };
        root.Children.Add(body);

        // With horizontal scrolling disabled, entries are laid out to the group's width, and only
        // vertical scrolling is possible.
        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        body.Child = scroller;

        var alarms = new ItemsControl();
        alarms.Bind(ItemsControl.ItemsSourceProperty, new Binding("Entries"));
        alarms.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The template ignores its item and scope arguments and builds a fresh control per entry,
        // whose bindings then resolve against that AlarmEntry.
        alarms.ItemTemplate = new FuncDataTemplate<AlarmEntry>((_, _) => BuildAlarmEntry(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null)));
        scroller.Content = alarms;

        return root;
    }
}
