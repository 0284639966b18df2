/*
 * Collects import errors in a static in-memory list, writes each one to a daily text log as it
 * arrives, and lets the user browse and export them. LogError and LogElementError take the calling
 * method, file and line from the stack, build an ErrorInfo, add it to the shared list and pass it
 * to LogToFile. The query methods read that same list until ClearErrors empties it.
 * ShowErrorDialog shows the list's current contents in a modal WPF window, whose export button
 * writes a CSV file and an HTML report to the desktop. GetDetailedStackTrace builds the expanded
 * trace that index errors get in the details, the log, the dialog and the HTML.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Documents;
using System.Linq;
using Newtonsoft.Json;
using BusbarPluginV2_R19_R20_R21.UI;
using System.Net;
using BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Exceptions;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Exceptions
{
    /// <summary>
    /// All members are static, so every caller reads and writes the same error list until
    /// ClearErrors is called.
    /// </summary>
    public static class ErrorLogger
    {
        /// <summary>
        /// Holds each logged ErrorInfo in the order it was logged; the dialog, the exports and all
        /// queries read this list, and only ClearErrors removes entries.
        /// </summary>
        private static List<ErrorInfo> errors = new List<ErrorInfo>();

        /// <summary>
        /// Logs an error with no element context: the SAP code and line name are passed as empty
        /// strings, so the text log leaves out those two lines for entries made here.
        /// </summary>
        public static void LogError(
            ErrorCode code,
            string message,
            string details,
            Exception exception = null)
        {
            // Get caller information from stack frame
            var callerFrame = new StackFrame(1, true);
            // Frame 1 is the method that called LogError, not LogError itself; the file name and
            // line number are filled only when debug symbols are available, otherwise the file
            // falls back to "Unknown" and the line number is 0.
            var method = callerFrame.GetMethod();
            string sourceMethod = method?.Name ?? "Unknown";
            string sourceFile = callerFrame.GetFileName() ?? "Unknown";
            int sourceLineNumber = callerFrame.GetFileLineNumber();

            var error = new ErrorInfo(
                code,
                message,
                details,
                "",
                "",
                exception,
                sourceMethod,
                sourceFile,
                sourceLineNumber
            );

            // The entry is stored in memory before the file write, and LogToFile swallows its own
            // failures, so an unwritable log file neither loses the entry nor throws back to the
            // caller.
            errors.Add(error);
            LogToFile(error);
        }

        /// <summary>
        /// Logs an error tied to an element, taking the SAP code and module code from elementData
        /// and the line name and product fields from rootElementData; either argument may be null,
        /// and then its defaults stay.
        /// </summary>
        public static void LogElementError(
            ErrorCode code,
            string message,
            ElementJsonDatas elementData,
            ElementJsonDatas rootElementData = null,
            Exception exception = null,
            string additionalDetails = null)
        {
            // These defaults apply when element data is missing: an element error logged with both
            // elements null still records "0" and "N/A", while LogError records empty strings.
            string sapCode = "0";
            string lineName = "N/A";
            string details = "";

            // Get caller information from stack frame
            var callerFrame = new StackFrame(1, true);
            // The caller is captured here rather than in a shared helper, because from inside a
            // helper frame 1 would point at this method instead of the real caller.
            var method = callerFrame.GetMethod();
            string sourceMethod = method?.Name ?? "Unknown";
            string sourceFile = callerFrame.GetFileName() ?? "Unknown";
            int sourceLineNumber = callerFrame.GetFileLineNumber();

            // Reading the element data sits inside a try block, so an exception raised while
            // reading it adds a note to details instead of losing the whole error entry.
            try
            {
                // Get SAP code
                if (elementData != null)
                {
                    // A null SAPCode keeps "0". For example, SAPCode 12345 with MODUL_KODU "M1"
                    // gives sapCode "12345" and details "Module Code: M1".
                    sapCode = elementData.SAPCode?.ToString() ?? "0";
                    details += $"Module Code: {elementData.MODUL_KODU}";
                }

                // Get line name from root element
                if (rootElementData != null)
                {
                    // A null or empty lineName on the root element keeps the "N/A" default.
                    if (!string.IsNullOrEmpty(rootElementData.lineName))
                    {
                        lineName = rootElementData.lineName;
                    }

                    if (details.Length > 0) details += ", ";
                    // The product text is added only when both fields are non-empty; continuing
                    // the example with "A" and "B" gives "Module Code: M1, Product: A-B".
                    if (!string.IsNullOrEmpty(rootElementData.ANA_URUN_GRUBU) &&
                        !string.IsNullOrEmpty(rootElementData.ILETKEN_CINSI))
                    {
                        details += $"Product: {rootElementData.ANA_URUN_GRUBU}-{rootElementData.ILETKEN_CINSI}";
                    }
                }

                // Add any additional details
                if (!string.IsNullOrEmpty(additionalDetails))
                {
                    // Extra details go on their own line, with no leading newline when nothing
                    // came before them.
                    if (!string.IsNullOrEmpty(details)) details += "\n";
                    details += additionalDetails;
                }
            }
            catch (Exception ex)
            {
                details += "\nError extracting data: " + ex.Message;
            }

            // Add more context for array index errors
            if (exception is IndexOutOfRangeException)
            {
                // Index errors get the expanded trace, with source lines, appended to details;
                // this puts the trace into the CSV export, which has a details column but no stack
                // trace column.
                details += "\nArray Index Error Details:";
                details += "\n" + GetDetailedStackTrace(exception);
            }

            // The recorded source is the caller's file and line, not the place where the exception
            // was thrown.
            var error = new ErrorInfo(
                code,
                message,
                details,
                sapCode,
                lineName,
                exception,
                sourceMethod,
                sourceFile,
                sourceLineNumber
            );

            errors.Add(error);
            LogToFile(error);
        }

        /// <summary>
        /// Builds a readable trace from an exception: an "at Type.Method()" line for each kept
        /// frame, then the file name and line when symbols supply them, then the trimmed source
        /// line when that file exists on this machine. Returns an empty string for null.
        /// </summary>
        private static string GetDetailedStackTrace(Exception ex)
        {
            if (ex == null) return string.Empty;

            StringBuilder sb = new StringBuilder();
            // The true argument asks for file and line information; the frames run from the throw
            // site outward to where the exception was caught.
            StackTrace st = new StackTrace(ex, true);

            // Get the frames from the stack trace
            var frames = st.GetFrames();
            foreach (var frame in frames)
            {
                var method = frame.GetMethod();

                // Skip system methods
                if (method.DeclaringType != null &&
                    method.DeclaringType.FullName.StartsWith("System.") &&
                    !method.DeclaringType.FullName.Contains("Busbar"))
                    continue;

                sb.AppendLine($"  at {method.DeclaringType?.FullName}.{method.Name}()");

                // Get file and line info
                string fileName = frame.GetFileName();
                // Without a file name, which happens when symbols are missing, only the method
                // line is written for that frame.
                if (!string.IsNullOrEmpty(fileName))
                {
                    int lineNumber = frame.GetFileLineNumber();
                    sb.AppendLine($"     in {Path.GetFileName(fileName)}:line {lineNumber}");

                    // Try to get the actual line of code
                    try
                    {
                        // Line numbers are 1-based, hence the index lineNumber - 1. A line number
                        // of 0 or one past the end of the file skips the code line, and reading
                        // works only where the source file still exists at the path stored in the
                        // symbols.
                        if (File.Exists(fileName) && lineNumber > 0)
                        {
                            string[] lines = File.ReadAllLines(fileName);
                            if (lineNumber <= lines.Length)
                            {
                                sb.AppendLine($"     Code: {lines[lineNumber - 1].Trim()}");
                            }
                        }
                    }
                    catch { /* Ignore file access errors */ }
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Returns the live list, not a copy: anything a caller adds or removes changes what the
        /// dialog, the exports and the other queries see.
        /// </summary>
        public static List<ErrorInfo> GetErrors()
        {
            return errors;
        }

        public static void ClearErrors()
        {
            errors.Clear();
        }

        /// <summary>
        /// Each query returns a new list, so callers may change the result freely. Code, SAP code
        /// and line name are compared by exact equality.
        /// </summary>
        public static List<ErrorInfo> GetErrorsByCode(ErrorCode code)
        {
            return errors.Where(e => e.Code == code).ToList();
        }

        public static List<ErrorInfo> GetErrorsBySAPCode(string sapCode)
        {
            return errors.Where(e => e.SAPCode == sapCode).ToList();
        }

        public static List<ErrorInfo> GetErrorsByLineName(string lineName)
        {
            return errors.Where(e => e.LineName == lineName).ToList();
        }

        /// <summary>
        /// Message and source method use case-sensitive substring matching, and entries whose field
        /// is null never match.
        /// </summary>
        public static List<ErrorInfo> GetErrorsByMessage(string messageContains)
        {
            return errors.Where(e => e.Message?.Contains(messageContains) ?? false).ToList();
        }

        public static List<ErrorInfo> GetErrorsBySourceMethod(string methodName)
        {
            return errors.Where(e => e.SourceMethod?.Contains(methodName) ?? false).ToList();
        }

        /// <summary>
        /// Matches the exact runtime type, so a query for Exception does not return
        /// IndexOutOfRangeException entries. Passing null matches entries with no exception,
        /// because the null-propagated GetType() is then null as well.
        /// </summary>
        public static List<ErrorInfo> GetErrorsByExceptionType(Type exceptionType)
        {
            return errors.Where(e => e.Exception?.GetType() == exceptionType).ToList();
        }

        /// <summary>
        /// Stops at the first match instead of building the full list the way GetErrorsByCode does.
        /// </summary>
        public static bool HasErrorsOfCode(ErrorCode code)
        {
            return errors.Any(e => e.Code == code);
        }

        public static int GetErrorCount()
        {
            return errors.Count;
        }

        /// <summary>
        /// Appends one text block per error to a daily file under the local application data
        /// folder; any failure, from creating the folder to writing the file, is swallowed so that
        /// logging never throws into the import.
        /// </summary>
        private static void LogToFile(ErrorInfo error)
        {
            try
            {
                string folderPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "VELVEREN Busbar",
                    "Logs"
                );

                // CreateDirectory also creates any missing parent folders, so the nested log
                // folder appears on first use.
                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                // The name uses the current local date as yyyyMMdd, so each day starts a new file
                // and the files from earlier days are left as they are.
                string logFilePath = Path.Combine(
                    folderPath,
                    $"ErrorLog_{DateTime.Now:yyyyMMdd}.txt"
                );

                StringBuilder sb = new StringBuilder();
                sb.AppendLine($"[{error.Timestamp:yyyy-MM-dd HH:mm:ss}] [{error.Code}] {error.Message}");
                // LogError entries carry an empty SAP code and line name, so in practice these two
                // lines appear only for element errors.
                if (!string.IsNullOrEmpty(error.SAPCode))
                    sb.AppendLine($"SAP Code: {error.SAPCode}");
                if (!string.IsNullOrEmpty(error.LineName))
                    sb.AppendLine($"Line Name: {error.LineName}");
                sb.AppendLine($"Details: {error.Details}");

                // Add source information
                if (!string.IsNullOrEmpty(error.SourceMethod))
                    sb.AppendLine($"Method: {error.SourceMethod}");
                // The source line is written only when symbols gave a positive line number.
                if (!string.IsNullOrEmpty(error.SourceFile) && error.SourceLineNumber > 0)
                    sb.AppendLine($"Source: {Path.GetFileName(error.SourceFile)}:{error.SourceLineNumber}");

                // Index errors get the expanded trace with source lines. Other exceptions use the
                // framework's own StackTrace text, which is null for an exception that was never
                // thrown and then prints as an empty value.
                if (error.Exception != null)
                {
                    sb.AppendLine($"Exception: {error.Exception.Message}");

                    // Enhanced exception stack trace
                    if (error.Exception is IndexOutOfRangeException)
                    {
                        sb.AppendLine("Detailed Stack Trace:");
                        sb.AppendLine(GetDetailedStackTrace(error.Exception));
                    }
                    else
                    {
                        sb.AppendLine($"StackTrace: {error.Exception.StackTrace}");
                    }
                }

                // A rule of 50 dashes separates the entries in the shared daily file.
                sb.AppendLine(new string('-', 50));

                // AppendAllText creates the file if needed and adds to its end, so entries from
                // several sessions on one day collect in the same file.
                File.AppendAllText(logFilePath, sb.ToString());
            }
            catch
            {
                // Ignore any errors in logging
            }
        }

        /// <summary>
        /// Shows the collected errors in a modal WPF window with a details pane and Close and
        /// Export buttons, and returns only after the window is closed; when the list is empty,
        /// nothing is shown.
        /// </summary>
        public static void ShowErrorDialog(Autodesk.Revit.DB.Document doc)
        {
            if (errors.Count == 0)
                return;

            try
            {
                // Create error dialog
                Window errorDialog = new Window
                {
                    Title = "VELVEREN Busbar Import Errors",
                    Width = 1000,   // Wider dialog for better visibility
                    Height = 600,   // Taller dialog
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };

                // Create grid
                Grid grid = new Grid();
                // Row 0 takes all spare height for the list and the details box; row 1 sizes
                // itself to the buttons.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // Create list view
                ListView listView = new ListView
                {
                    Margin = new Thickness(10)
                };

                // Each column binds to an ErrorInfo property by name, so renaming one of those
                // properties leaves its column blank with no compile error.
                GridView gridView = new GridView();
                gridView.Columns.Add(new GridViewColumn
                {
                    Header = "Time",
                    DisplayMemberBinding = new Binding("Timestamp") { StringFormat = "HH:mm:ss" },
                    Width = 80
                });
                gridView.Columns.Add(new GridViewColumn
                {
                    Header = "Code",
                    DisplayMemberBinding = new Binding("Code"),
                    Width = 130
                });
                gridView.Columns.Add(new GridViewColumn
                {
                    Header = "Line Name",
                    DisplayMemberBinding = new Binding("LineName"),
                    Width = 120
                });
                gridView.Columns.Add(new GridViewColumn
                {
                    Header = "SAP Code",
                    DisplayMemberBinding = new Binding("SAPCode"),
                    Width = 80
                });
                gridView.Columns.Add(new GridViewColumn
                {
                    Header = "Location",
                    DisplayMemberBinding = new Binding("SourceMethod"),
                    Width = 150
                });
                gridView.Columns.Add(new GridViewColumn
                {
                    Header = "Message",
                    DisplayMemberBinding = new Binding("Message"),
                    Width = 380
                });

                listView.View = gridView;

                // Populate with errors
                foreach (var error in errors)
                {
                    // The items are copied in once, when the dialog opens; errors logged while it
                    // is open appear only the next time it is shown.
                    listView.Items.Add(error);
                }

                // Add tooltip with details when hovering over error
                listView.MouseMove += (sender, e) =>
                {
                    // The tooltip is rebuilt on every mouse move: a hit test finds the visual
                    // under the pointer, FindAncestor climbs to its ListViewItem, and that row's
                    // ErrorInfo text becomes the row's ToolTip.
                    Point pos = e.GetPosition(listView);
                    var hitTest = VisualTreeHelper.HitTest(listView, pos);
                    if (hitTest?.VisualHit != null)
                    {
                        // The element that was hit is often a text element inside a cell, so the
                        // climb is needed to reach the row container whose Content is the bound
                        // ErrorInfo.
                        ListViewItem item = FindAncestor<ListViewItem>(hitTest.VisualHit);
                        if (item != null)
                        {
                            var error = item.Content as ErrorInfo;
                            if (error != null)
                            {
                                string tooltipText = error.ToString();
                                if (error.Exception != null)
                                {
                                    tooltipText += "\n\nStack Trace:";
                                    if (error.Exception is IndexOutOfRangeException)
                                    {
                                        tooltipText += "\n" + GetDetailedStackTrace(error.Exception);
                                    }
                                    else
                                    {
                                        tooltipText += "\n" + error.Exception.StackTrace;
                                    }
                                }
                                item.ToolTip = tooltipText;
                            }
                        }
                    }
                };

                // Add detail panel that shows full information about selected error
                TextBox detailsTextBox = new TextBox
                {
                    IsReadOnly = true,
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Height = 200,
                    FontFamily = new FontFamily("Consolas"),
                    Visibility = Visibility.Collapsed
                };

                // Selecting a row fills the details box with the same text the tooltip uses and
                // shows the box; clearing the selection collapses the box so the list gets its
                // full height back.
                listView.SelectionChanged += (sender, e) =>
                {
                    var error = listView.SelectedItem as ErrorInfo;
                    if (error != null)
                    {
                        detailsTextBox.Text = error.ToString();
                        if (error.Exception != null)
                        {
                            detailsTextBox.Text += "\n\nStack Trace:";
                            if (error.Exception is IndexOutOfRangeException)
                            {
                                detailsTextBox.Text += "\n" + GetDetailedStackTrace(error.Exception);
                            }
                            else
                            {
                                detailsTextBox.Text += "\n" + error.Exception.StackTrace;
                            }
                        }
                        detailsTextBox.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        detailsTextBox.Visibility = Visibility.Collapsed;
                    }
                };

                // Create container for list and details
                DockPanel panel = new DockPanel();
                // The details box is docked to the bottom and added first, so the list, as the
                // last child, fills the remaining space through DockPanel's default last-child
                // fill.
                DockPanel.SetDock(detailsTextBox, Dock.Bottom);
                panel.Children.Add(detailsTextBox);
                panel.Children.Add(listView);

                Grid.SetRow(panel, 0);
                grid.Children.Add(panel);

                // Create buttons panel
                StackPanel buttonPanel = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(10)
                };

                Button closeButton = new Button
                {
                    Content = "Close",
                    Padding = new Thickness(10, 5, 10, 5),
                    Margin = new Thickness(5)
                };
                closeButton.Click += (sender, e) => errorDialog.Close();
                buttonPanel.Children.Add(closeButton);

                // Add export button
                Button exportButton = new Button
                {
                    Content = "Export Errors",
                    Padding = new Thickness(10, 5, 10, 5),
                    Margin = new Thickness(5)
                };
                // Export runs while the dialog stays open and writes every error in the list,
                // including any logged after the dialog opened.
                exportButton.Click += (sender, e) => ExportErrors();
                buttonPanel.Children.Add(exportButton);

                Grid.SetRow(buttonPanel, 1);
                grid.Children.Add(buttonPanel);

                errorDialog.Content = grid;
                errorDialog.ShowDialog();
            }
            catch (Exception ex)
            {
                // A failure while building or showing the window is reported in a plain error box
                // instead of reaching the caller.
                VELVERENDialog.ShowError("Error displaying error dialog: " + ex.Message, "Error Logger");
            }
        }

        // Constrained to class, not DependencyObject: a WPF type in a generic constraint stops
        // the whole ErrorLogger type from loading where WPF is absent, and every import step logs
        // through it.
        private static T FindAncestor<T>(DependencyObject current) where T : class
        {
            // Walks up the visual tree, checking current itself first, and returns the first
            // element of type T, or null once it passes the root.
            do
            {
                if (current is T)
                {
                    return current as T;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            while (current != null);
            return null;
        }

        /// <summary>
        /// Writes every error to a CSV file on the desktop, then an HTML report beside it with the
        /// same base name, and then tells the user where the files are.
        /// </summary>
        private static void ExportErrors()
        {
            try
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                // The name carries the time to the second; StreamWriter replaces an existing file,
                // so two exports in the same second share one file.
                string fileName = $"VELVEREN_Busbar_Errors_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                string filePath = Path.Combine(desktopPath, fileName);

                using (StreamWriter writer = new StreamWriter(filePath))
                {
                    // Write header with more fields
                    writer.WriteLine("Timestamp,Code,LineName,SAPCode,SourceMethod,SourceFile,LineNumber,Message,Details,Exception");

                    // Write data
                    foreach (var error in errors)
                    {
                        // Empty SAP codes and line names become "0" and "N/A" here, so entries
                        // from LogError look like element errors that had no data.
                        string sapCode = string.IsNullOrEmpty(error.SAPCode) ? "0" : error.SAPCode;
                        string lineName = string.IsNullOrEmpty(error.LineName) ? "N/A" : error.LineName;

                        // Every field is wrapped in double quotes with inner quotes doubled, so
                        // commas and newlines inside details stay in one cell; for example, the
                        // message He said "hi" is written as "He said ""hi""". Null fields become
                        // an empty quoted value.
                        writer.WriteLine(
                            $"\"{error.Timestamp:yyyy-MM-dd HH:mm:ss}\"," +
                            $"\"{error.Code}\"," +
                            $"\"{lineName.Replace("\"", "\"\"")}\"," +
                            $"\"{sapCode.Replace("\"", "\"\"")}\"," +
                            $"\"{error.SourceMethod?.Replace("\"", "\"\"")}\"," +
                            $"\"{Path.GetFileName(error.SourceFile)?.Replace("\"", "\"\"")}\"," +
                            $"\"{error.SourceLineNumber}\"," +
                            $"\"{error.Message?.Replace("\"", "\"\"")}\"," +
                            $"\"{error.Details?.Replace("\"", "\"\"")}\"," +
                            $"\"{error.Exception?.Message?.Replace("\"", "\"\"")}\""
                        );
                    }
                }

                // Also export a detailed error report as HTML for better viewing
                ExportDetailedHtmlReport(filePath.Replace(".csv", ".html"));

                // The HTML step reports its own failures in a separate dialog and does not throw,
                // so this message is shown after it either way.
                VELVERENDialog.ShowInfo($"Errors exported to:\n{filePath}\n\nDetailed HTML report also created.", "Error Export");
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowError("Error exporting errors: " + ex.Message, "Error Logger");
            }
        }

        /// <summary>
        /// Builds a self-contained HTML page with a summary table, a table with one row per error,
        /// and then one block per error with its details and stack trace; the page is written in
        /// one call that replaces any existing file.
        /// </summary>
        private static void ExportDetailedHtmlReport(string filePath)
        {
            try
            {
                StringBuilder html = new StringBuilder();
                html.AppendLine("<!DOCTYPE html>");
                html.AppendLine("<html lang=\"en\">");
                html.AppendLine("<head>");
                html.AppendLine("  <meta charset=\"UTF-8\">");
                html.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\">");
                html.AppendLine("  <title>VELVEREN Busbar Error Report</title>");
                html.AppendLine("  <style>");
                html.AppendLine("    body { font-family: Arial, sans-serif; margin: 20px; }");
                html.AppendLine("    h1 { color: #333; }");
                html.AppendLine("    .error-table { width: 100%; border-collapse: collapse; margin-bottom: 20px; }");
                html.AppendLine("    .error-table th, .error-table td { border: 1px solid #ddd; padding: 8px; text-align: left; }");
                html.AppendLine("    .error-table th { background-color: #f2f2f2; }");
                html.AppendLine("    .error-table tr:nth-child(even) { background-color: #f9f9f9; }");
                html.AppendLine("    .error-table tr:hover { background-color: #f1f1f1; }");
                html.AppendLine("    .error-details { background-color: #f8f8f8; padding: 10px; border-left: 3px solid #ccc; margin-bottom: 20px; }");
                html.AppendLine("    .error-message { color: #d9534f; font-weight: bold; }");
                html.AppendLine("    .error-location { color: #5bc0de; }");
                html.AppendLine("    .error-stack { font-family: 'Courier New', monospace; white-space: pre-wrap; background-color: #f5f5f5; padding: 10px; border: 1px solid #ddd; }");
                html.AppendLine("    .error-code-block { color: #333; }");
                html.AppendLine("    .summary { margin-bottom: 20px; }");
                html.AppendLine("    .summary table { width: 300px; border-collapse: collapse; }");
                html.AppendLine("    .summary th, .summary td { border: 1px solid #ddd; padding: 8px; }");
                html.AppendLine("    .summary th { background-color: #f2f2f2; }");
                html.AppendLine("  </style>");
                html.AppendLine("</head>");
                html.AppendLine("<body>");
                html.AppendLine($"  <h1>VELVEREN Busbar Error Report - {DateTime.Now:yyyy-MM-dd HH:mm:ss}</h1>");

                // Add summary section
                html.AppendLine("  <div class=\"summary\">");
                html.AppendLine("    <h2>Error Summary</h2>");
                html.AppendLine("    <table>");
                html.AppendLine("      <tr><th>Total Errors</th><td>" + errors.Count + "</td></tr>");

                // Groups keep the order in which codes first appear, and the descending sort is
                // stable, so ties keep that order. Example: the codes A, B, A, C, B, A give A: 3,
                // B: 2, C: 1, and Take(3) shows all three.
                var errorTypes = errors.GroupBy(e => e.Code).Select(g => new { Code = g.Key, Count = g.Count() }).OrderByDescending(x => x.Count);
                html.AppendLine("      <tr><th>Top Error Types</th><td>" + string.Join("<br>", errorTypes.Take(3).Select(x => $"{x.Code}: {x.Count}")) + "</td></tr>");

                var linesWithErrors = errors.Where(e => !string.IsNullOrEmpty(e.LineName))
                    .GroupBy(e => e.LineName)
                    .Select(g => new { LineName = g.Key, Count = g.Count() })
                    .OrderByDescending(x => x.Count)
                    .Take(3);

                // The lines row is left out when no entry has a line name, while the locations row
                // below is always written, even when it is empty.
                if (linesWithErrors.Any())
                {
                    html.AppendLine("      <tr><th>Top Lines with Errors</th><td>" + string.Join("<br>", linesWithErrors.Select(x => $"{WebUtility.HtmlEncode(x.LineName)}: {x.Count}")) + "</td></tr>");
                }

                var methodsWithErrors = errors.Where(e => !string.IsNullOrEmpty(e.SourceMethod))
                    .GroupBy(e => e.SourceMethod)
                    .Select(g => new { Method = g.Key, Count = g.Count() })
                    .OrderByDescending(x => x.Count)
                    .Take(3);

                html.AppendLine("      <tr><th>Top Error Locations</th><td>" + string.Join("<br>", methodsWithErrors.Select(x => $"{x.Method}: {x.Count}")) + "</td></tr>");
                html.AppendLine("    </table>");
                html.AppendLine("  </div>");

                // Add errors table
                html.AppendLine("  <h2>Error List</h2>");
                html.AppendLine("  <table class=\"error-table\">");
                html.AppendLine("    <tr>");
                html.AppendLine("      <th>Time</th>");
                html.AppendLine("      <th>Code</th>");
                html.AppendLine("      <th>Line Name</th>");
                html.AppendLine("      <th>SAP Code</th>");
                html.AppendLine("      <th>Location</th>");
                html.AppendLine("      <th>Message</th>");
                html.AppendLine("    </tr>");

                foreach (var error in errors)
                {
                    html.AppendLine("    <tr>");
                    html.AppendLine($"      <td>{error.Timestamp:HH:mm:ss}</td>");
                    html.AppendLine($"      <td>{error.Code}</td>");
                    html.AppendLine($"      <td>{WebUtility.HtmlEncode(error.LineName)}</td>");
                    html.AppendLine($"      <td>{WebUtility.HtmlEncode(error.SAPCode)}</td>");

                    // The location cell joins the method with its file and line, for example
                    // Import (Parser.cs:42), and the whole text is encoded at once.
                    string locationText = error.SourceMethod;
                    if (!string.IsNullOrEmpty(error.SourceFile) && error.SourceLineNumber > 0)
                    {
                        locationText += $" ({Path.GetFileName(error.SourceFile)}:{error.SourceLineNumber})";
                    }

                    html.AppendLine($"      <td>{WebUtility.HtmlEncode(locationText)}</td>");
                    html.AppendLine($"      <td>{WebUtility.HtmlEncode(error.Message)}</td>");
                    html.AppendLine("    </tr>");
                }

                html.AppendLine("  </table>");

                // Add detailed errors
                html.AppendLine("  <h2>Detailed Error Information</h2>");

                foreach (var error in errors)
                {
                    html.AppendLine("  <div class=\"error-details\">");
                    html.AppendLine($"    <h3 class=\"error-message\">[{error.Code}] {WebUtility.HtmlEncode(error.Message)}</h3>");
                    html.AppendLine("    <p>");

                    if (!string.IsNullOrEmpty(error.SAPCode))
                        html.AppendLine($"      <strong>SAP Code:</strong> {WebUtility.HtmlEncode(error.SAPCode)}<br>");

                    if (!string.IsNullOrEmpty(error.LineName))
                        html.AppendLine($"      <strong>Line Name:</strong> {WebUtility.HtmlEncode(error.LineName)}<br>");

                    // Text is HTML-encoded before newlines become <br>; in the other order the
                    // inserted tags would be escaped and shown as literal text.
                    if (!string.IsNullOrEmpty(error.Details))
                        html.AppendLine($"      <strong>Details:</strong> {WebUtility.HtmlEncode(error.Details).Replace("\n", "<br>")}<br>");

                    html.AppendLine($"      <strong>Time:</strong> {error.Timestamp:yyyy-MM-dd HH:mm:ss}<br>");

                    if (!string.IsNullOrEmpty(error.SourceMethod))
                        html.AppendLine($"      <span class=\"error-location\"><strong>Method:</strong> {WebUtility.HtmlEncode(error.SourceMethod)}</span><br>");

                    if (!string.IsNullOrEmpty(error.SourceFile) && error.SourceLineNumber > 0)
                        html.AppendLine($"      <span class=\"error-location\"><strong>File:</strong> {WebUtility.HtmlEncode(Path.GetFileName(error.SourceFile))}:{error.SourceLineNumber}</span><br>");

                    html.AppendLine("    </p>");

                    if (error.Exception != null)
                    {
                        html.AppendLine("    <div class=\"error-stack\">");
                        // The exception type's short name comes before its message.
                        html.AppendLine("      <strong>Exception:</strong> " + WebUtility.HtmlEncode(error.Exception.GetType().Name) + ": " + WebUtility.HtmlEncode(error.Exception.Message) + "<br><br>");

                        // Enhanced stack trace with proper formatting
                        if (error.Exception is IndexOutOfRangeException)
                        {
                            html.AppendLine("      <strong>Detailed Stack Trace:</strong><br>");
                            html.AppendLine($"      <div class=\"error-code-block\">{WebUtility.HtmlEncode(GetDetailedStackTrace(error.Exception)).Replace("\n", "<br>")}</div>");
                        }
                        else
                        {
                            html.AppendLine("      <strong>Stack Trace:</strong><br>");
                            // WebUtility.HtmlEncode returns null for a null StackTrace, and the
                            // null-conditional Replace passes that null through, which leaves an
                            // empty block.
                            html.AppendLine($"      <div class=\"error-code-block\">{WebUtility.HtmlEncode(error.Exception.StackTrace)?.Replace("\n", "<br>")}</div>");
                        }

                        html.AppendLine("    </div>");
                    }

                    html.AppendLine("  </div>");
                }

                html.AppendLine("</body>");
                html.AppendLine("</html>");

                // WriteAllText overwrites any file already at that path.
                File.WriteAllText(filePath, html.ToString());
            }
            catch (Exception ex)
            {
                VELVERENDialog.ShowError("Error creating HTML report: " + ex.Message, "Error Logger");
            }
        }
    }
}
