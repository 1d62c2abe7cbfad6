/*
 * Builds two control trees in code. The first is a four-column grid holding a flag, a bold label
 * with an optional badge, a trimmed description and a small note. The second is a three-column row
 * holding a title, a tag and a detail. Each builder makes a fresh context from the service
 * provider and marks its root grid as the intermediate root. It then pushes each control as parent
 * while configuring it and pops it afterwards, so every binding is created with the correct parent
 * chain. All bindings go through CreateBinding, which reads the source through property-changed
 * notifications so the controls update when the data changes.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using HamClock.App.Controls;
using CompiledAvaloniaXaml;

#nullable disable
namespace HamClock.App.Views;

public partial class MainWindow : Window
{
    private partial class MainWindowBuilders
    {
        /// <summary>
        /// Wraps propertyInfo in a one-step compiled path whose accessor listens for
        /// INotifyPropertyChanged. ProvideTargetProperty is set only while ProvideValue runs and is
        /// then cleared, so a later use of the same context never sees a stale target property.
        /// </summary>
        private static CompiledBinding CreateBinding(XamlIlContext.Context<MainWindow> context, AvaloniaProperty property, IPropertyInfo propertyInfo)
        {
            CompiledBindingExtension extension = new CompiledBindingExtension(new CompiledBindingPathBuilder().Property(propertyInfo, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            context.ProvideTargetProperty = property;
            CompiledBinding binding = extension.ProvideValue(context);
            context.ProvideTargetProperty = null;
            return binding;
        }

        /// <summary>
        /// Columns are auto (flag), a fixed 108 px (label and badge), star (description) and auto
        /// (note). A child with no Grid.SetColumn call lands in column 0, which is where the flag
        /// ends up.
        /// </summary>
        public static object BuildMainLayout(IServiceProvider sp)
        {
            XamlIlContext.Context<MainWindow> newContext = CreateContext(sp);
            Grid grid = new Grid();
            newContext.IntermediateRoot = grid;
            newContext.PushParent(grid);
            // Example: in a 500 px wide row, the flag takes 23 px (18 wide plus a 5 px right
            // margin). If the note takes 60 px including its 6 px left margin, the description
            // gets 500 - 23 - 108 - 60 = 309 px.
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(108.0, GridUnitType.Pixel)),
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
            };
            grid.Bind(ToolTip.TipProperty, CreateBinding(newContext, ToolTip.TipProperty, XamlIlHelpers.cbr()));

            FlagView flagView = new FlagView();
            grid.Children.Add(flagView);
            // Every PushParent must be matched by a PopParent before the next sibling is pushed.
            // Otherwise later bindings would see the wrong parent.
            newContext.PushParent(flagView);
            flagView.Bind(FlagView.CodeProperty, CreateBinding(newContext, FlagView.CodeProperty, XamlIlHelpers.cbt()));
            flagView.Width = 18.0;
            flagView.Height = 12.0;
            flagView.Margin = new Thickness(0.0, 0.0, 5.0, 0.0);
            flagView.VerticalAlignment = VerticalAlignment.Center;
            newContext.PopParent();

            StackPanel stackPanel = new StackPanel();
            grid.Children.Add(stackPanel);
            newContext.PushParent(stackPanel);
            Grid.SetColumn(stackPanel, 1);
            stackPanel.Orientation = Orientation.Horizontal;
            stackPanel.Spacing = 4.0;
            // The label and badge can be wider than the fixed 108 px column. Clipping stops them
            // from drawing over the description column.
            stackPanel.ClipToBounds = true;

            TextBlock labelText = new TextBlock();
            stackPanel.Children.Add(labelText);
            newContext.PushParent(labelText);
            labelText.FontWeight = FontWeight.Bold;
            labelText.Bind(TextBlock.TextProperty, CreateBinding(newContext, TextBlock.TextProperty, XamlIlHelpers.cbv()));
            newContext.PopParent();

            Border badge = new Border();
            stackPanel.Children.Add(badge);
            newContext.PushParent(badge);
            badge.Classes.Add("badge");
            badge.Bind(Border.BackgroundProperty, CreateBinding(newContext, Border.BackgroundProperty, XamlIlHelpers.cbx()));
            badge.Bind(Visual.IsVisibleProperty, CreateBinding(newContext, Visual.IsVisibleProperty, XamlIlHelpers.cbz()));

            TextBlock badgeText = new TextBlock();
            badge.Child = badgeText;
            newContext.PushParent(badgeText);
            badgeText.Bind(TextBlock.TextProperty, CreateBinding(newContext, TextBlock.TextProperty, XamlIlHelpers.ccb()));
            badgeText.Bind(TextBlock.ForegroundProperty, CreateBinding(newContext, TextBlock.ForegroundProperty, XamlIlHelpers.ccd()));
            newContext.PopParent();
            // These three pops close badgeText, badge and stackPanel in that order, leaving the
            // grid as the current parent for the description.
            newContext.PopParent();
            newContext.PopParent();

            TextBlock descriptionText = new TextBlock();
            grid.Children.Add(descriptionText);
            newContext.PushParent(descriptionText);
            Grid.SetColumn(descriptionText, 2);
            // The star column gives the description a bounded width, so long text is cut with an
            // ellipsis instead of pushing the note out.
            descriptionText.TextTrimming = TextTrimming.CharacterEllipsis;
            descriptionText.Bind(TextBlock.TextProperty, CreateBinding(newContext, TextBlock.TextProperty, XamlIlHelpers.ccf()));
            newContext.PopParent();

            TextBlock noteText = new TextBlock();
            grid.Children.Add(noteText);
            newContext.PushParent(noteText);
            Grid.SetColumn(noteText, 3);
            noteText.FontSize = 11.0;
            noteText.Margin = new Thickness(6.0, 0.0, 0.0, 0.0);
            noteText.Bind(TextBlock.ForegroundProperty, CreateBinding(newContext, TextBlock.ForegroundProperty, XamlIlHelpers.cch()));
            noteText.Bind(TextBlock.TextProperty, CreateBinding(newContext, TextBlock.TextProperty, XamlIlHelpers.ccj()));
            newContext.PopParent();

            // This pop matches the grid push, leaving the parent stack empty when the root is
            // returned.
            newContext.PopParent();
            return grid;
        }

        /// <summary>
        /// The star column 0 has no SetColumn call and holds the title. The tag and detail take
        /// their natural widths and the title gets whatever remains.
        /// </summary>
        public static object BuildRowLayout(IServiceProvider sp)
        {
            XamlIlContext.Context<MainWindow> newContext = CreateContext(sp);
            Grid grid = new Grid();
            newContext.IntermediateRoot = grid;
            newContext.PushParent(grid);
            grid.ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
            };

            TextBlock titleText = new TextBlock();
            grid.Children.Add(titleText);
            newContext.PushParent(titleText);
            // Example: in a 300 px row, the tag is 40 px plus 12 px of margins and the detail is
            // 50 px, so the title is trimmed to 198 px.
            titleText.TextTrimming = TextTrimming.CharacterEllipsis;
            titleText.FontWeight = FontWeight.SemiBold;
            titleText.Bind(TextBlock.TextProperty, CreateBinding(newContext, TextBlock.TextProperty, XamlIlHelpers.cdc()));
            newContext.PopParent();

            TextBlock tagText = new TextBlock();
            grid.Children.Add(tagText);
            newContext.PushParent(tagText);
            Grid.SetColumn(tagText, 1);
            tagText.FontSize = 10.5;
            tagText.FontWeight = FontWeight.Bold;
            tagText.Margin = new Thickness(6.0, 0.0, 6.0, 0.0);
            tagText.Bind(TextBlock.ForegroundProperty, CreateBinding(newContext, TextBlock.ForegroundProperty, XamlIlHelpers.cde()));
            tagText.Bind(TextBlock.TextProperty, CreateBinding(newContext, TextBlock.TextProperty, XamlIlHelpers.cdg()));
            newContext.PopParent();

            TextBlock detailText = new TextBlock();
            grid.Children.Add(detailText);
            newContext.PushParent(detailText);
            Grid.SetColumn(detailText, 2);
            detailText.FontSize = 11.0;
            // No colour is set here, unlike the tag, so the detail's appearance comes from styles
            // matching the dim class.
            detailText.Classes.Add("dim");
            detailText.Bind(TextBlock.TextProperty, CreateBinding(newContext, TextBlock.TextProperty, XamlIlHelpers.cdi()));
            newContext.PopParent();

            newContext.PopParent();
            return grid;
        }
    }
}
