/*
 * Shows a modal drop-down of strings and returns the chosen one: Show cleans the options,
 * preselects the first, blocks on ShowDialog and then reads _selected, which only the OK button
 * sets to the combo's current item.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    public partial class VELVERENListPickerDialog : Window
    {
        private string _selected;

        private VELVERENListPickerDialog()
        {
            InitializeComponent();
        }

        // Returns the user's selection, or null if they cancelled / no options.
        public static string Show(IEnumerable<string> options, string title, string prompt)
        {
            // Null options give an empty list; blank entries are dropped and duplicates removed,
            // keeping first-occurrence order.
            var list = options?.Where(o => !string.IsNullOrWhiteSpace(o)).Distinct().ToList()
                       ?? new List<string>();

            var dialog = new VELVERENListPickerDialog
            {
                Title = title ?? "Select"
            };
            dialog.TitleBlock.Text = title ?? "Select";
            dialog.PromptBlock.Text = prompt ?? string.Empty;
            dialog.ItemsCombo.ItemsSource = list;
            if (list.Count > 0) dialog.ItemsCombo.SelectedIndex = 0;

            dialog.ShowDialog();
            // Stays null when the window is closed without OK, or when OK is pressed with no
            // items.
            return dialog._selected;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            _selected = ItemsCombo.SelectedItem as string;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            _selected = null;
            Close();
        }
    }
}
