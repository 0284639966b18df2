using System;
using System.Text;

namespace BusbarPluginV2_R27.Entegrations.EasyBusbarEntegration.Exceptions
{
    /// <summary>
    /// Snapshot data for packaging runtime errors along with contextual details.
    /// </summary>
    public class ErrorInfo
    {
        /// <summary>
        /// Gets or sets the error code describing the failure.
        /// </summary>
        public ErrorCode Code { get; set; }

        /// <summary>
        /// Gets or sets the user friendly message describing the failure.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the additional context describing the error.
        /// </summary>
        public string Details { get; set; }

        /// <summary>
        /// Gets or sets the related exception when available.
        /// </summary>
        public Exception Exception { get; set; }

        /// <summary>
        /// Gets or sets the timestamp at which the error was captured.
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Gets or sets the SAP code associated with the failing line.
        /// </summary>
        public string SAPCode { get; set; }

        /// <summary>
        /// Gets or sets the logical line name where the error occurred.
        /// </summary>
        public string LineName { get; set; }

        /// <summary>
        /// Gets or sets the name of the method that raised the error.
        /// </summary>
        public string SourceMethod { get; set; }

        /// <summary>
        /// Gets or sets the source file where the error was raised.
        /// </summary>
        public string SourceFile { get; set; }

        /// <summary>
        /// Gets or sets the line number inside the source file.
        /// </summary>
        public int SourceLineNumber { get; set; }

        /// <summary>
        /// Creates a new <see cref="ErrorInfo"/> snapshot.
        /// </summary>
        /// <param name="code">Error classification.</param>
        /// <param name="message">Display friendly message.</param>
        /// <param name="details">Optional diagnostic details.</param>
        /// <param name="sapCode">Associated SAP code.</param>
        /// <param name="lineName">Associated line name.</param>
        /// <param name="exception">Underlying exception.</param>
        /// <param name="sourceMethod">Method raising the error.</param>
        /// <param name="sourceFile">Source file raising the error.</param>
        /// <param name="sourceLineNumber">Line number inside the source file.</param>
        public ErrorInfo(
            ErrorCode code,
            string message,
            string details,
            string sapCode = "",
            string lineName = "",
            Exception exception = null,
            string sourceMethod = "",
            string sourceFile = "",
            int sourceLineNumber = 0)
        {
            Code = code;
            Message = message;
            Details = details;
            SAPCode = sapCode;
            LineName = lineName;
            Exception = exception;
            // The time is taken in local time when this object is built, so it marks when the
            // error was captured rather than when any exception was thrown.
            Timestamp = DateTime.Now;
            SourceMethod = sourceMethod;
            SourceFile = sourceFile;
            SourceLineNumber = sourceLineNumber;
        }

        /// <summary>
        /// Generates a formatted string representation of the error snapshot.
        /// </summary>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            // The header line is always written, even when Message is null or empty, leaving just
            // the bracketed code.
            builder.AppendLine($"[{Code}] {Message}");

            // Optional fields are skipped when null or empty, so the empty-string defaults from
            // the constructor add no lines.
            if (!string.IsNullOrEmpty(SAPCode))
            {
                builder.AppendLine($"SAP Code: {SAPCode}");
            }

            if (!string.IsNullOrEmpty(LineName))
            {
                builder.AppendLine($"Line Name: {LineName}");
            }

            if (!string.IsNullOrEmpty(Details))
            {
                builder.AppendLine($"Details: {Details}");
            }

            if (!string.IsNullOrEmpty(SourceMethod))
            {
                builder.AppendLine($"Location: {SourceMethod}");
            }

            // The file line is written only when both a file and a positive line number are
            // present, so a file given with the default line number of zero is left out entirely.
            if (!string.IsNullOrEmpty(SourceFile) && SourceLineNumber > 0)
            {
                builder.AppendLine($"File: {SourceFile}:{SourceLineNumber}");
            }

            if (Exception != null)
            {
                // Only the exception's own message is printed; inner exceptions and the stack
                // trace are not included.
                builder.AppendLine($"Exception: {Exception.Message}");
            }

            // Every line, including the last one, ends with a line break.
            return builder.ToString();
        }
    }
}
