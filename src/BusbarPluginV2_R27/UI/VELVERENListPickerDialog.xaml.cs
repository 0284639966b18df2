/*
 * Shows a modal dropdown of distinct, non-blank strings and returns the one confirmed with OK, or
 * null when cancelled or closed otherwise. Show fills and shows the window, blocks on ShowDialog,
 * then reads _selected, which only the OK handler sets to a value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace BusbarPluginV2_R27.UI
{
    /// <summary>
    /// Styled VELVEREN single-select dialog (combobox). Returns null on cancel.
    /// </summary>
    public partial class VELVERENListPickerDialog : System.Windows.Window
    {
        /// <summary>
        /// Null until OK is pressed.
        /// </summary>
        private string _selected;

        private VELVERENListPickerDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows a dropdown picker. Returns the chosen item, or null if cancelled.
        /// </summary>
        public static string Show(IEnumerable<string> options, string title, string prompt)
        {
            // Null options give an empty list; Distinct drops repeats.
            var list = options?.Where(o => !string.IsNullOrWhiteSpace(o)).Distinct().ToList()
                       ?? new List<string>();

            var dlg = new VELVERENListPickerDialog { Title = title ?? "Select" };
            dlg.TitleBlock.Text = title ?? "Select";
            dlg.PromptBlock.Text = prompt ?? string.Empty;
            dlg.ItemsCombo.ItemsSource = list;
            // Preselects the first item so OK returns it; with an empty list OK returns null.
            if (list.Count > 0) dlg.ItemsCombo.SelectedIndex = 0;

            dlg.ShowDialog();
            return dlg._selected;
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
