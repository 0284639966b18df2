namespace BusbarPluginV2_R22.Services
{
    /// <summary>
    /// Result of an update install attempt.
    /// </summary>
    public sealed class UpdateInstallResult
    {
        /// <summary>Overall outcome of the attempt.</summary>
        public UpdateInstallOutcome Outcome { get; set; }

        /// <summary>Target version string, e.g. "1.0.0.243".</summary>
        public string Version { get; set; }

        /// <summary>Human-readable description of the outcome (error text, "already up to date", etc.).</summary>
        public string Message { get; set; }
    }
}
