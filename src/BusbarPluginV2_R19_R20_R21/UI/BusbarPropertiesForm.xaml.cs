using BusbarPluginV2_R19_R20_R21.Commands;
using System.Collections.Generic;
using System.Windows;

namespace BusbarPluginV2_R19_R20_R21.UI
{
    /// <summary>
    /// Code-behind for the Show Busbar Properties card. The external event
    /// re-runs the pick flow on a new element.
    /// </summary>
    public partial class BusbarPropertiesForm : Window
    {
        public BusbarPropertiesForm()
        {
            InitializeComponent();
        }

        /// <summary>Updates the card with the properties of a freshly picked element.</summary>
        /// <param name="headline">Human-readable header (family name [type name] or empty).</param>
        /// <param name="rows">Properties to show in the grid in display order.</param>
        public void ShowElementProperties(string headline, List<PropertyRow> rows)
        {
            // A null headline gets the placeholder, but an empty string is shown as is, leaving
            // the header blank.
            headlineText.Text = headline ?? "(unnamed element)";
            propertiesGrid.ItemsSource = rows;
            // Null and empty lists both count as zero and leave the count text blank. The last arm
            // is only reached with two or more rows, so rows is non-null there.
            countText.Text = (rows?.Count ?? 0) switch
            {
                0 => "",
                1 => "1 parameter",
                _ => $"{rows.Count} parameters"
            };
            statusText.Text = "Click another busbar element to refresh, or press Esc in the viewport to stop.";
        }

        /// <summary>Resets the status line. Called by the command when the live pick is cancelled.</summary>
        public void SetIdleState(string message)
        {
            // Null or empty falls back to the default prompt.
            statusText.Text = string.IsNullOrEmpty(message)
                ? "Picking stopped. Click \"Pick again\" to continue."
                : message;
        }

        public class PropertyRow
        {
            public string Name { get; set; }
            public string Value { get; set; }
            public string Scope { get; set; }
        }

        private void PickAgainBtn_Click(object sender, RoutedEventArgs e)
        {
            // Re-arm the live pick.
            ShowBusbarPropertiesEventHandler.LiveMode = true;
            statusText.Text = "Pick a busbar element in the viewport…";
            // LiveMode is already set before Raise, so the event handler sees live mode on. If
            // Raise throws, the exception is dropped and the status still reads "Pick…".
            try
            {
                ShowBusbarPropertiesEventHandler.Event?.Raise();
            }
            catch
            {
                // External event already running (mid-pick). Ignore.
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
