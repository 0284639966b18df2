/*
 * Shows a dialog window listing every reduction in a plan, sorted by Id, with its input and output
 * descriptions and a per-row button labelled with its status. Clicking a row's button opens a
 * selection-only combination picker, seeded with that row's current input and output combinations.
 * If the picker is confirmed, its two chosen combinations are written back to the reduction, the
 * row is marked confirmed and the whole grid is redrawn. The confirm button closes the window with
 * a true result only if the plan's validation does not throw.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using BusbarPluginV2_R19_R20_R21.Managers;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    /// <summary>
    /// Standard VELVEREN confirmation for Convert to VELVEREN input/output reductions.
    /// </summary>
    internal sealed class ConvertedRouteReductionForm : Window
    {
        internal ConvertedRouteReductionForm(ConvertedRouteReductionPlan plan)
        {
            Title = "Convert to VELVEREN — Reduction Combinations";
            Width = 980;
            Height = 460;
            MinWidth = 800;
            MinHeight = 340;
            // Centering on the owner only takes effect if the caller sets Owner before showing the
            // window.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Brushes.White;
            FontFamily = new FontFamily("Segoe UI");
            var root = new DockPanel { Margin = new Thickness(20) };
            Content = root;
            var intro = new TextBlock
            {
                Text = "Choose the VELVEREN input and output for each reduction.\nShared sections use the same combination; changing one updates every reduction attached to it.",
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 16),
                FontSize = 14
            };
            // The docked panels are added before the grid because a DockPanel's last child fills
            // the remaining space, so the grid takes the middle.
            DockPanel.SetDock(intro, Dock.Top); root.Children.Add(intro);

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };
            DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);
            var ok = new Button
            {
                Content = "Use Combinations",
                Background = new SolidColorBrush(Color.FromRgb(234, 0, 20)),
                Foreground = Brushes.White,
                Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(0, 0, 10, 0)
            };
            // IsCancel lets Escape or this button close the dialog with a false result without a
            // handler.
            var cancel = new Button { Content = "Cancel", Padding = new Thickness(16, 7, 16, 7), IsCancel = true };
            buttons.Children.Add(ok); buttons.Children.Add(cancel);

            // The grid is read-only, so values change only through the row buttons. ToList creates
            // a separate list, so reductions added to the plan later will not appear.
            var table = new DataGrid
            {
                AutoGenerateColumns = false, CanUserAddRows = false, IsReadOnly = true,
                RowHeight = 48, HeadersVisibility = DataGridHeadersVisibility.Column,
                ItemsSource = plan.Reductions.Values.OrderBy(r => r.Id).ToList()
            };
            table.Columns.Add(new DataGridTextColumn { Header = "Reference ID", Binding = new Binding("Id"), Width = 105 });
            table.Columns.Add(new DataGridTextColumn { Header = "Input section", Binding = new Binding("InputDescription"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            table.Columns.Add(new DataGridTextColumn { Header = "Output section", Binding = new Binding("OutputDescription"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
            var template = new DataTemplate();
            // The factory creates one button per row, and each button's DataContext is that row's
            // reduction, which the click handler reads back.
            var btn = new FrameworkElementFactory(typeof(Button));
            btn.SetBinding(Button.ContentProperty, new Binding("Status"));
            btn.SetValue(MarginProperty, new Thickness(4));
            btn.AddHandler(Button.ClickEvent, new RoutedEventHandler((sender, e) =>
            {
                var reduction = (sender as FrameworkElement)?.DataContext as ConvertedRouteReductionPlan.Reduction;
                if (reduction == null) return;
                var form = new BusbarCombinationForm(reduction.Input.Combination, reduction.Output.Combination)
                {
                    Owner = this, SelectionOnly = true
                };
                if (form.ShowDialog() != true) return;
                // Index 0 is taken as the input and index 1 as the output, matching the order the
                // two combinations were passed to the picker.
                reduction.Input.Combination = form.SegmentedCombinations[0];
                reduction.Output.Combination = form.SegmentedCombinations[1];
                reduction.Confirmed = true;
                // Refresh re-reads every row, not just this one, so other rows whose displayed
                // values changed are redrawn too.
                table.Items.Refresh();
            }));
            template.VisualTree = btn;
            table.Columns.Add(new DataGridTemplateColumn { Header = "Input / Output", Width = 170, CellTemplate = template });
            root.Children.Add(table);

            ok.Click += (s, e) =>
            {
                // Setting DialogResult closes the window, so it is set only after Validate
                // returns. Any exception keeps the window open and shows its message.
                try { plan.Validate(); DialogResult = true; }
                catch (Exception ex) { VELVERENDialog.ShowError(ex.Message, "Reduction combinations"); }
            };
        }
    }
}
