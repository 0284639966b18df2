/*
 * Carries one error report: code, message, details, optional SAP code and line name, the caught
 * exception and where it was raised. ToString renders it as multi-line text.
 */
using System;
using System.Text;

namespace BusbarPluginV2_R19_R20_R21.Entegrations.EasyBusbarEntegration.Exceptions
{
    public class ErrorInfo
    {
        public ErrorCode Code { get; set; }
        public string Message { get; set; }
        public string Details { get; set; }
        public Exception Exception { get; set; }
        public DateTime Timestamp { get; set; }
        public string SAPCode { get; set; }
        public string LineName { get; set; }
        
        // Kaynak bilgileri
        public string SourceMethod { get; set; }
        public string SourceFile { get; set; }
        public int SourceLineNumber { get; set; }

        /// <summary>
        /// Optional text arguments default to empty strings, which ToString treats as absent.
        /// Timestamp is read from the local clock at construction rather than passed in.
        /// </summary>
        public ErrorInfo(ErrorCode code, string message, string details, string sapCode = "", string lineName = "", Exception exception = null,
            string sourceMethod = "", string sourceFile = "", int sourceLineNumber = 0)
        {
            Code = code;
            Message = message;
            Details = details;
            SAPCode = sapCode;
            LineName = lineName;
            Exception = exception;
            Timestamp = DateTime.Now;
            SourceMethod = sourceMethod;
            SourceFile = sourceFile;
            SourceLineNumber = sourceLineNumber;
        }

        /// <summary>
        /// Builds one line per populated field in a fixed order, starting with the code and
        /// message, which always appear. Only the exception's Message is printed, not its stack
        /// trace or inner exceptions.
        /// </summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"[{Code}] {Message}");
            
            if (!string.IsNullOrEmpty(SAPCode))
                sb.AppendLine($"SAP Code: {SAPCode}");
                
            if (!string.IsNullOrEmpty(LineName))
                sb.AppendLine($"Line Name: {LineName}");
                
            if (!string.IsNullOrEmpty(Details))
                sb.AppendLine($"Details: {Details}");

            if (!string.IsNullOrEmpty(SourceMethod))
                sb.AppendLine($"Location: {SourceMethod}");
            
            // The file line appears only when a file name is set and the line number is positive,
            // so the default of 0 suppresses it even when a file name is given.
            if (!string.IsNullOrEmpty(SourceFile) && SourceLineNumber > 0)
                sb.AppendLine($"File: {SourceFile}:{SourceLineNumber}");
            
            if (Exception != null)
                sb.AppendLine($"Exception: {Exception.Message}");
                
            return sb.ToString();
        }
    }
}
