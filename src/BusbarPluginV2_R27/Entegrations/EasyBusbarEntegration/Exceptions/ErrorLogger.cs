/*
 * Keeps a process-wide list of error records, writes each new record to a daily text log, and can
 * show, filter or export the list later. LogError and LogElementError read the caller's method,
 * file and line from the stack frame one level up. Each then builds an ErrorInfo, adds it to the
 * shared list and passes it to LogToFile. The query methods, the modal WPF dialog and the CSV and
 * HTML exports all read that same list, which only ClearErrors empties. For an
 * IndexOutOfRangeException, GetDetailedStackTrace replaces the raw stack trace with a filtered
 * frame listing that can include the source line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BusbarPluginV2_R27.UI;

namespace BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions
{
	/// <summary>
	/// Every caller in the process shares the one static list, so entries pile up across operations
	/// until ClearErrors runs, and the dialog and exports show all of them.
	/// </summary>
	public static class ErrorLogger
	{
		// Collection to store errors
		private static List<ErrorInfo> errors = new List<ErrorInfo>();

		/// <summary>
		/// Logs an error with information about the source location
		/// </summary>
		/// <param name="code">Error code</param>
		/// <param name="message">Error message</param>
		/// <param name="details">Additional details</param>
		/// <param name="exception">Optional exception</param>
		public static void LogError(ErrorCode code, string message, string details, Exception exception = null)
		{
			// Get calling method information
			StackFrame callStack = new StackFrame(1, true);
			// StackFrame(1, true) skips LogError's own frame, so these values name the direct
			// caller; without debug symbols the file falls back to "Unknown" and the line number
			// is 0.
			string sourceMethod = callStack.GetMethod()?.Name ?? "Unknown";
			string sourceFile = callStack.GetFileName() ?? "Unknown";
			int sourceLine = callStack.GetFileLineNumber();

			// The SAP code and line name are empty strings here, so LogToFile leaves out their
			// lines and the CSV export writes "0" and "N/A" in their place.
			var error = new ErrorInfo(code, message, details, "", "", exception, sourceMethod, sourceFile, sourceLine);
			errors.Add(error);
			// The record is added to the list before the file write, and LogToFile swallows its
			// own failures, so the in-memory entry is kept even when the disk write fails.
			LogToFile(error);
		}

		/// <summary>
		/// Logs an element-specific error with exact source location
		/// </summary>
		public static void LogElementError(ErrorCode code, string message, ElementJsonDatas elementData,
										ElementJsonDatas rootElementData = null, System.Exception exception = null,
										string additionalDetails = null)
		{
			// These defaults stay in place when no element data is given; because they are not
			// empty, LogToFile always prints SAP Code and Line Name lines for element errors.
			string sapCode = "0";
			string lineName = "N/A";
			string details = "";

			// Get calling method information
			StackFrame callStack = new StackFrame(1, true);
			// Same one-frame skip as LogError, so a wrapper that calls this method would be
			// recorded as the source instead of the real call site.
			string sourceMethod = callStack.GetMethod()?.Name ?? "Unknown";
			string sourceFile = callStack.GetFileName() ?? "Unknown";
			int sourceLine = callStack.GetFileLineNumber();

			// Reading the element properties is guarded, so a failure while gathering context adds
			// a note to the details and the error is still logged.
			try
			{
				if (elementData != null)
				{
					// A null SAPCode becomes "0", so the stored SAP code is never null.
					sapCode = elementData.SAPCode?.ToString() ?? "0";
					details += $"Module Code: {elementData.MODUL_KODU}";
				}

				if (rootElementData != null)
				{
					if (!string.IsNullOrEmpty(rootElementData.lineName))
						lineName = rootElementData.lineName;

					// With both element and root data present, this gives for example "Module
					// Code: A1, Product: G-C".
					if (details.Length > 0) details += ", ";
					// The product is added only when both the group and the type are non-empty,
					// joined by a hyphen.
					if (!string.IsNullOrEmpty(rootElementData.ANA_URUN_GRUBU) && !string.IsNullOrEmpty(rootElementData.ILETKEN_CINSI))
						details += $"Product: {rootElementData.ANA_URUN_GRUBU}-{rootElementData.ILETKEN_CINSI}";
				}

				if (!string.IsNullOrEmpty(additionalDetails))
				{
					// Caller-supplied text goes on its own line, for example "Module Code:
					// A1\nextra text".
					if (!string.IsNullOrEmpty(details)) details += "\n";
					details += additionalDetails;
				}
			}
			catch (Exception ex)
			{
				// Only the message of the extraction failure is kept; the details built before the
				// failure stay in place.
				details += $"\nError extracting data: {ex.Message}";
			}

			// Special handling for IndexOutOfRangeException
			if (exception is IndexOutOfRangeException)
			{
				// The filtered frame listing becomes part of the details, so it shows up in the
				// dialog, the tooltip and both exports; LogToFile also writes it again under its
				// own heading.
				details += "\nArray Index Error Details:";
				// Get detailed stack trace for index errors
				details += $"\n{GetDetailedStackTrace(exception)}";
			}

			// The argument order is the same as in LogError: code, message, details, SAP code,
			// line name, exception, then the source method, file and line.
			var error = new ErrorInfo(
				code,
				message,
				details,
				sapCode,
				lineName,
				exception,
				sourceMethod,
				sourceFile,
				sourceLine);

			errors.Add(error);
			LogToFile(error);
		}

		// Helper method to get detailed stack trace with line numbers
		private static string GetDetailedStackTrace(Exception ex)
		{
			// Returning an empty string for null lets callers append the result without checking
			// first.
			if (ex == null) return string.Empty;

			StringBuilder stackTraceBuilder = new StringBuilder();
			// Passing true asks for file and line data, which exists only when symbol files ship
			// with the assembly.
			StackTrace stackTrace = new System.Diagnostics.StackTrace(ex, true);

			foreach (var frame in stackTrace.GetFrames())
			{
				var method = frame.GetMethod();
				// A frame is kept when its type is unknown, lies outside the System namespace, or
				// has "Busbar" in its full name; for example, a System.Linq.Enumerable frame is
				// dropped and a plugin frame is kept.
				if (method.DeclaringType == null ||
					!method.DeclaringType.FullName.StartsWith("System.") ||
					method.DeclaringType.FullName.Contains("Busbar"))
				{
					// Only the type and method name are written; parameter lists are not shown.
					stackTraceBuilder.AppendLine($"  at {method.DeclaringType?.FullName}.{method.Name}()");

					string fileName = frame.GetFileName();
					// Frames without symbol data have no file name, so they get only the "at"
					// line.
					if (!string.IsNullOrEmpty(fileName))
					{
						int line = frame.GetFileLineNumber();
						stackTraceBuilder.AppendLine($"     in {System.IO.Path.GetFileName(fileName)}:line {line}");

						// Try to get the actual code line
						try
						{
							// The path is the one recorded at build time, so the code line appears
							// only where that source file exists; the line > 0 check guards
							// against the 0 returned when the line is unknown.
							if (System.IO.File.Exists(fileName) && line > 0)
							{
								var lines = System.IO.File.ReadAllLines(fileName);
								if (line <= lines.Length)
								{
									// Frame line numbers start at 1, hence the index line - 1; a
									// line number past the end of the file is skipped.
									stackTraceBuilder.AppendLine($"     Code: {lines[line - 1].Trim()}");
								}
							}
						}
						catch { /* Ignore file read errors */ }
					}
				}
			}

			return stackTraceBuilder.ToString();
		}

		/// <summary>
		/// Gets all logged errors
		/// </summary>
		public static List<ErrorInfo> GetErrors()
		{
			// Returns the shared list itself, so a caller who adds or removes items changes what
			// the logger later shows and exports.
			return errors;
		}

		/// <summary>
		/// Clears all logged errors
		/// </summary>
		public static void ClearErrors()
		{
			errors.Clear();
		}

		/// <summary>
		/// Gets errors by error code
		/// </summary>
		public static List<ErrorInfo> GetErrorsByCode(ErrorCode code)
		{
			// Each filter below builds a new list, so changing the result does not touch the
			// stored errors.
			return errors.Where(e => e.Code == code).ToList();
		}

		/// <summary>
		/// Gets errors by SAP code
		/// </summary>
		public static List<ErrorInfo> GetErrorsBySAPCode(string sapCode)
		{
			// Uses exact ordinal equality; LogError entries store an empty SAP code and match "",
			// while element errors without data store "0".
			return errors.Where(e => e.SAPCode == sapCode).ToList();
		}

		/// <summary>
		/// Gets errors by line name
		/// </summary>
		public static List<ErrorInfo> GetErrorsByLineName(string lineName)
		{
			// Element errors logged without root data, or with an empty root line name, are stored
			// as "N/A" and match only that value.
			return errors.Where(e => e.LineName == lineName).ToList();
		}

		/// <summary>
		/// Gets errors that contain a specific message text
		/// </summary>
		public static List<ErrorInfo> GetErrorsByMessage(string messageContains)
		{
			// Matching is case-sensitive, and entries with a null message are skipped by the ==
			// true comparison; a null argument makes string.Contains throw.
			return errors.Where(e => e.Message?.Contains(messageContains) == true).ToList();
		}

		/// <summary>
		/// Gets errors from a specific source method
		/// </summary>
		public static List<ErrorInfo> GetErrorsBySourceMethod(string methodName)
		{
			// Substring match, so "Import" matches both "ImportElements" and "ReImport".
			return errors.Where(e => e.SourceMethod?.Contains(methodName) == true).ToList();
		}

		/// <summary>
		/// Gets errors by exception type
		/// </summary>
		public static List<ErrorInfo> GetErrorsByExceptionType(Type exceptionType)
		{
			// Compares exact runtime types, so subclasses do not match; passing null matches the
			// entries that have no exception.
			return errors.Where(e => e.Exception?.GetType() == exceptionType).ToList();
		}

		/// <summary>
		/// Checks if there are any errors of a specific type
		/// </summary>
		public static bool HasErrorsOfCode(ErrorCode code)
		{
			return errors.Any(e => e.Code == code);
		}

		/// <summary>
		/// Gets the total number of errors logged
		/// </summary>
		public static int GetErrorCount()
		{
			return errors.Count;
		}

		/// <summary>
		/// Logs an error to a file for later analysis
		/// </summary>
		private static void LogToFile(ErrorInfo error)
		{
			try
			{
				// Logs go to a fixed subfolder of the user's local application data folder.
				string logFolder = System.IO.Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
					"VELVEREN Busbar",
					"Logs");

				if (!Directory.Exists(logFolder))
				{
					// CreateDirectory also creates any missing parent folders.
					Directory.CreateDirectory(logFolder);
				}

				// The file name is ErrorLog_ followed by the current local date as yyyyMMdd, so
				// all entries from one day go into the same file; the header below uses the
				// record's own timestamp instead.
				string logFile = System.IO.Path.Combine(logFolder, $"ErrorLog_{DateTime.Now:yyyyMMdd}.txt");

				StringBuilder logText = new StringBuilder();
				// Each entry starts with a header line holding the timestamp, the code and the
				// message.
				logText.AppendLine($"[{error.Timestamp:yyyy-MM-dd HH:mm:ss}] [{error.Code}] {error.Message}");

				// Add SAP code and line name if available
				if (!string.IsNullOrEmpty(error.SAPCode))
					logText.AppendLine($"SAP Code: {error.SAPCode}");

				if (!string.IsNullOrEmpty(error.LineName))
					logText.AppendLine($"Line Name: {error.LineName}");

				// The Details line is written even when the details are empty.
				logText.AppendLine($"Details: {error.Details}");

				// Add source location
				if (!string.IsNullOrEmpty(error.SourceMethod))
					logText.AppendLine($"Method: {error.SourceMethod}");

				// Only the file name is printed, and only when the line number is known, which
				// needs symbols.
				if (!string.IsNullOrEmpty(error.SourceFile) && error.SourceLineNumber > 0)
					logText.AppendLine($"Source: {System.IO.Path.GetFileName(error.SourceFile)}:{error.SourceLineNumber}");

				// Special handling for IndexOutOfRangeException
				if (error.Exception != null)
				{
					logText.AppendLine($"Exception: {error.Exception.Message}");

					// Index errors get the filtered frame listing; all other exceptions get their
					// raw StackTrace, which can be null for an exception that was never thrown.
					if (error.Exception is IndexOutOfRangeException)
					{
						logText.AppendLine("Detailed Stack Trace:");
						logText.AppendLine(GetDetailedStackTrace(error.Exception));
					}
					else
					{
						logText.AppendLine($"StackTrace: {error.Exception.StackTrace}");
					}
				}

				// A line of 50 dashes separates entries in the daily file.
				logText.AppendLine(new string('-', 50));

				// AppendAllText creates the file on first use and then appends to it.
				File.AppendAllText(logFile, logText.ToString());
			}
			catch
			{
				// If logging fails, we don't want to disrupt the application flow
				// Silently continue
			}
		}

		/// <summary>
		/// Shows a dialog with all logged errors
		/// </summary>
		public static void ShowErrorDialog(Autodesk.Revit.DB.Document doc)
		{
			// If nothing has been logged, no window opens.
			if (errors.Count == 0)
				return;

			try
			{
				// The whole window is built in code; ShowDialog at the end blocks until the user
				// closes it.
				Window errorWindow = new Window()
				{
					Title = "VELVEREN Busbar Import Errors",
					Width = 1000,
					Height = 600,
					WindowStartupLocation = WindowStartupLocation.CenterScreen
				};

				Grid mainGrid = new Grid();
				// Row 0 takes all remaining height for the list and the details box; row 1 sizes
				// itself to the buttons.
				mainGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
				mainGrid.RowDefinitions.Add(new RowDefinition() { Height = GridLength.Auto });

				ListView errorList = new ListView();
				errorList.Margin = new Thickness(10);

				GridView gridView = new GridView();
				// The columns bind to ErrorInfo properties by name; the Time column shows only the
				// time of day.
				gridView.Columns.Add(new GridViewColumn()
				{
					Header = "Time",
					DisplayMemberBinding = new System.Windows.Data.Binding("Timestamp") { StringFormat = "HH:mm:ss" },
					Width = 80
				});

				gridView.Columns.Add(new GridViewColumn()
				{
					Header = "Code",
					DisplayMemberBinding = new System.Windows.Data.Binding("Code"),
					Width = 130
				});

				gridView.Columns.Add(new GridViewColumn()
				{
					Header = "Line Name",
					DisplayMemberBinding = new System.Windows.Data.Binding("LineName"),
					Width = 120
				});

				gridView.Columns.Add(new GridViewColumn()
				{
					Header = "SAP Code",
					DisplayMemberBinding = new System.Windows.Data.Binding("SAPCode"),
					Width = 80
				});

				gridView.Columns.Add(new GridViewColumn()
				{
					Header = "Location",
					DisplayMemberBinding = new System.Windows.Data.Binding("SourceMethod"),
					Width = 150
				});

				gridView.Columns.Add(new GridViewColumn()
				{
					Header = "Message",
					DisplayMemberBinding = new System.Windows.Data.Binding("Message"),
					Width = 380
				});

				errorList.View = gridView;

				// Items are copied in once, so errors logged while the dialog is open are not
				// shown in it.
				foreach (var error in errors)
				{
					errorList.Items.Add(error);
				}

				// Show error details as a tooltip when hovering over an item
				errorList.MouseMove += (sender, e) =>
				{
					// On each mouse move, the point under the cursor is hit-tested and the walk
					// goes up to the enclosing ListViewItem.
					var pos = e.GetPosition(errorList);
					var hitTestResult = VisualTreeHelper.HitTest(errorList, pos);
					if (hitTestResult?.VisualHit != null)
					{
						var item = FindAncestor<ListViewItem>(hitTestResult.VisualHit);
						if (item != null)
						{
							var tooltip = (item.Content as ErrorInfo);
							if (tooltip != null)
							{
								// The tooltip text is rebuilt on every move, starting from
								// ErrorInfo.ToString and adding the stack trace in the same way as
								// the log file.
								string tooltipContent = tooltip.ToString();

								// Add detailed stack trace to tooltip if available
								if (tooltip.Exception != null)
								{
									tooltipContent += "\n\nStack Trace:";
									if (tooltip.Exception is IndexOutOfRangeException)
									{
										tooltipContent += $"\n{GetDetailedStackTrace(tooltip.Exception)}";
									}
									else
									{
										tooltipContent += $"\n{tooltip.Exception.StackTrace}";
									}
								}

								// The tooltip is set on the hovered row itself, so each row ends
								// up with its own text.
								item.ToolTip = tooltipContent;
							}
						}
					}
				};

				// Add details panel
				TextBox detailsTextBox = new TextBox()
				{
					IsReadOnly = true,
					AcceptsReturn = true,
					TextWrapping = TextWrapping.Wrap,
					VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
					Height = 200,
					FontFamily = new System.Windows.Media.FontFamily("Consolas"),
					Visibility = System.Windows.Visibility.Collapsed
				};

				// The details box repeats the tooltip text for the selected row; clearing the
				// selection collapses the box again.
				errorList.SelectionChanged += (sender, e) =>
				{
					if (errorList.SelectedItem is ErrorInfo selectedError)
					{
						detailsTextBox.Text = selectedError.ToString();
						if (selectedError.Exception != null)
						{
							detailsTextBox.Text += "\n\nStack Trace:";
							if (selectedError.Exception is IndexOutOfRangeException)
							{
								detailsTextBox.Text += $"\n{GetDetailedStackTrace(selectedError.Exception)}";
							}
							else
							{
								detailsTextBox.Text += $"\n{selectedError.Exception.StackTrace}";
							}
						}
						detailsTextBox.Visibility = System.Windows.Visibility.Visible;
					}
					else
					{
						detailsTextBox.Visibility = System.Windows.Visibility.Collapsed;
					}
				};

				DockPanel mainContent = new DockPanel();
				// The details box is docked to the bottom and added first, so the list, as the
				// last child, fills the space left by DockPanel's default last-child fill.
				DockPanel.SetDock(detailsTextBox, Dock.Bottom);
				mainContent.Children.Add(detailsTextBox);
				mainContent.Children.Add(errorList);
				Grid.SetRow(mainContent, 0);
				mainGrid.Children.Add(mainContent);

				// Add buttons
				StackPanel buttonPanel = new StackPanel()
				{
					Orientation = System.Windows.Controls.Orientation.Horizontal,
					HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
					Margin = new Thickness(10)
				};

				Button closeButton = new Button()
				{
					Content = "Close",
					Padding = new Thickness(10, 5, 10, 5),
					Margin = new Thickness(5)
				};
				// Closing ends the ShowDialog call below.
				closeButton.Click += (sender, e) => errorWindow.Close();
				buttonPanel.Children.Add(closeButton);

				Button exportButton = new Button()
				{
					Content = "Export Errors",
					Padding = new Thickness(10, 5, 10, 5),
					Margin = new Thickness(5)
				};
				// The export reads the static list, not the rows shown in the list view.
				exportButton.Click += (sender, e) => ExportErrors();
				buttonPanel.Children.Add(exportButton);

				Grid.SetRow(buttonPanel, 1);
				mainGrid.Children.Add(buttonPanel);

				errorWindow.Content = mainGrid;
				errorWindow.ShowDialog();
			}
			catch (Exception ex)
			{
				// Any failure while building or showing the window is reported by its message in
				// the plugin's own error dialog.
				VELVERENDialog.ShowError("Error displaying error dialog: " + ex.Message, "Error Logger");
			}
		}

		// Helper method to find an ancestor of a specific type
		private static T FindAncestor<T>(System.Windows.DependencyObject current) where T : System.Windows.DependencyObject
		{
			// The check starts with the hit element itself and then climbs through visual parents;
			// reaching the root returns null.
			do
			{
				if (current is T)
				{
					return (T)current;
				}
				current = System.Windows.Media.VisualTreeHelper.GetParent(current);
			}
			while (current != null);
			return null;
		}

		/// <summary>
		/// Exports errors to a CSV file
		/// </summary>
		private static void ExportErrors()
		{
			try
			{
				string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
				// The time stamp goes down to the second, so two exports only share a file name if
				// they happen within the same second.
				string fileName = $"VELVEREN_Busbar_Errors_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
				string filePath = System.IO.Path.Combine(desktopPath, fileName);

				// StreamWriter overwrites any existing file at this path.
				using (StreamWriter writer = new StreamWriter(filePath))
				{
					// Write header
					writer.WriteLine("Timestamp,Code,LineName,SAPCode,SourceMethod,SourceFile,LineNumber,Message,Details,Exception");

					// Write data
					foreach (var error in errors)
					{
						// Empty values are replaced with the same "0" and "N/A" defaults that
						// LogElementError uses.
						string sapCode = string.IsNullOrEmpty(error.SAPCode) ? "0" : error.SAPCode;
						string lineName = string.IsNullOrEmpty(error.LineName) ? "N/A" : error.LineName;

						// Every field is quoted and inner quotes are doubled, so say "hi" becomes
						// "say ""hi"""; newlines inside the details stay within the quotes, and
						// null values write an empty pair of quotes.
						writer.WriteLine($"\"{error.Timestamp:yyyy-MM-dd HH:mm:ss}\"," +
										$"\"{error.Code}\"," +
										$"\"{lineName.Replace("\"", "\"\"")}\"," +
										$"\"{sapCode.Replace("\"", "\"\"")}\"," +
										$"\"{error.SourceMethod?.Replace("\"", "\"\"")}\"," +
										$"\"{System.IO.Path.GetFileName(error.SourceFile)?.Replace("\"", "\"\"")}\"," +
										$"\"{error.SourceLineNumber}\"," +
										$"\"{error.Message?.Replace("\"", "\"\"")}\"," +
										$"\"{error.Details?.Replace("\"", "\"\"")}\"," +
										$"\"{error.Exception?.Message?.Replace("\"", "\"\"")}\"");
					}
				}

				// Also create a more detailed log file
				string detailedFilePath = filePath.Replace(".csv", ".html");
				// The HTML report is written after the CSV writer has closed; it handles its own
				// failures, so the success message below appears even if the HTML step fails.
				ExportDetailedHtmlReport(detailedFilePath);

				VELVERENDialog.ShowInfo($"Errors exported to:\n{filePath}\n\nDetailed HTML report also created.", "Error Export");
			}
			catch (Exception ex)
			{
				VELVERENDialog.ShowError("Error exporting errors: " + ex.Message, "Error Logger");
			}
		}

		/// <summary>
		/// Exports a detailed HTML report of all errors
		/// </summary>
		private static void ExportDetailedHtmlReport(string filePath)
		{
			try
			{
				// The whole document is built in memory and written in one call at the end.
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

				// Add summary table
				html.AppendLine("  <div class=\"summary\">");
				html.AppendLine("    <h2>Error Summary</h2>");
				html.AppendLine("    <table>");
				html.AppendLine("      <tr><th>Total Errors</th><td>" + errors.Count + "</td></tr>");
				// Counts are grouped per code, highest first, and the top three are shown; for
				// example, codes A×5, B×2, C×2 and D×1 give A: 5, B: 2, C: 2, with ties kept in
				// first-seen order.
				var errorsByCode = errors.GroupBy(e => e.Code)
					.Select(g => new { Code = g.Key, Count = g.Count() })
					.OrderByDescending(x => x.Count);
				html.AppendLine("      <tr><th>Top Error Types</th><td>" +
								string.Join("<br>", errorsByCode.Take(3).Select(x => $"{x.Code}: {x.Count}")) + "</td></tr>");
				// Entries with empty line names are excluded, and the row is left out entirely
				// when no named lines remain.
				var errorsByLine = errors
					.Where(e => !string.IsNullOrEmpty(e.LineName))
					.GroupBy(e => e.LineName)
					.Select(g => new { LineName = g.Key, Count = g.Count() })
					.OrderByDescending(x => x.Count)
					.Take(3);
				if (errorsByLine.Any())
				{
					html.AppendLine("      <tr><th>Top Lines with Errors</th><td>" +
									string.Join("<br>", errorsByLine.Select(x => $"{System.Net.WebUtility.HtmlEncode(x.LineName)}: {x.Count}")) + "</td></tr>");
				}
				var errorsByMethod = errors
					.Where(e => !string.IsNullOrEmpty(e.SourceMethod))
					.GroupBy(e => e.SourceMethod)
					.Select(g => new { Method = g.Key, Count = g.Count() })
					.OrderByDescending(x => x.Count)
					.Take(3);
				// Unlike the line-name row, this row is always written, even when no entry has a
				// source method.
				html.AppendLine("      <tr><th>Top Error Locations</th><td>" +
								string.Join("<br>", errorsByMethod.Select(x => $"{x.Method}: {x.Count}")) + "</td></tr>");
				html.AppendLine("    </table>");
				html.AppendLine("  </div>");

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
					html.AppendLine($"      <td>{System.Net.WebUtility.HtmlEncode(error.LineName)}</td>");
					html.AppendLine($"      <td>{System.Net.WebUtility.HtmlEncode(error.SAPCode)}</td>");

					// Display source location
					string location = error.SourceMethod;
					// Location combines the method name with file:line when that is known, for
					// example "Run (Importer.cs:42)".
					if (!string.IsNullOrEmpty(error.SourceFile) && error.SourceLineNumber > 0)
					{
						location += $" ({System.IO.Path.GetFileName(error.SourceFile)}:{error.SourceLineNumber})";
					}
					html.AppendLine($"      <td>{System.Net.WebUtility.HtmlEncode(location)}</td>");

					html.AppendLine($"      <td>{System.Net.WebUtility.HtmlEncode(error.Message)}</td>");
					html.AppendLine("    </tr>");
				}

				html.AppendLine("  </table>");

				// Add detailed error information
				html.AppendLine("  <h2>Detailed Error Information</h2>");

				// A second pass over the same list writes one block per error with its full
				// details.
				foreach (var error in errors)
				{
					html.AppendLine("  <div class=\"error-details\">");
					html.AppendLine($"    <h3 class=\"error-message\">[{error.Code}] {System.Net.WebUtility.HtmlEncode(error.Message)}</h3>");
					html.AppendLine("    <p>");

					if (!string.IsNullOrEmpty(error.SAPCode))
						html.AppendLine($"      <strong>SAP Code:</strong> {System.Net.WebUtility.HtmlEncode(error.SAPCode)}<br>");

					if (!string.IsNullOrEmpty(error.LineName))
						html.AppendLine($"      <strong>Line Name:</strong> {System.Net.WebUtility.HtmlEncode(error.LineName)}<br>");

					// The text is encoded before newlines become <br>, so the inserted tags are
					// not escaped along with the content.
					if (!string.IsNullOrEmpty(error.Details))
						html.AppendLine($"      <strong>Details:</strong> {System.Net.WebUtility.HtmlEncode(error.Details).Replace("\n", "<br>")}<br>");

					html.AppendLine($"      <strong>Time:</strong> {error.Timestamp:yyyy-MM-dd HH:mm:ss}<br>");

					// Source detail
					if (!string.IsNullOrEmpty(error.SourceMethod))
						html.AppendLine($"      <span class=\"error-location\"><strong>Method:</strong> {System.Net.WebUtility.HtmlEncode(error.SourceMethod)}</span><br>");

					if (!string.IsNullOrEmpty(error.SourceFile) && error.SourceLineNumber > 0)
						html.AppendLine($"      <span class=\"error-location\"><strong>File:</strong> {System.Net.WebUtility.HtmlEncode(System.IO.Path.GetFileName(error.SourceFile))}:{error.SourceLineNumber}</span><br>");

					html.AppendLine("    </p>");

					if (error.Exception != null)
					{
						html.AppendLine("    <div class=\"error-stack\">");
						// Shows the short type name and the message, both HTML-encoded.
						html.AppendLine($"      <strong>Exception:</strong> {System.Net.WebUtility.HtmlEncode(error.Exception.GetType().Name)}: {System.Net.WebUtility.HtmlEncode(error.Exception.Message)}<br><br>");

						// Special handling for IndexOutOfRangeException
						if (error.Exception is IndexOutOfRangeException)
						{
							html.AppendLine("      <strong>Detailed Stack Trace:</strong><br>");
							// The same choice as the log file: the filtered frame listing for
							// index errors and the raw StackTrace otherwise.
							html.AppendLine($"      <div class=\"error-code-block\">{System.Net.WebUtility.HtmlEncode(GetDetailedStackTrace(error.Exception)).Replace("\n", "<br>")}</div>");
						}
						else
						{
							html.AppendLine("      <strong>Stack Trace:</strong><br>");
							html.AppendLine($"      <div class=\"error-code-block\">{System.Net.WebUtility.HtmlEncode(error.Exception.StackTrace).Replace("\n", "<br>")}</div>");
						}

						html.AppendLine("    </div>");
					}

					html.AppendLine("  </div>");
				}

				html.AppendLine("</body>");
				html.AppendLine("</html>");

				// WriteAllText replaces any existing file at the path built from the CSV name.
				File.WriteAllText(filePath, html.ToString());
			}
			catch (Exception ex)
			{
				// Failures here are reported on their own, so the CSV export still counts as done.
				VELVERENDialog.ShowError($"Error creating HTML report: {ex.Message}", "Error Logger");
			}
		}
	}
}
