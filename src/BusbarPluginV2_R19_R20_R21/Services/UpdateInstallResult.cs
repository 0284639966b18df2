namespace BusbarPluginV2_R19_R20_R21.Services
{
    /// <summary>
    /// Outcome of an update install.
    /// </summary>
    public sealed class UpdateInstallResult
    {
        /// <summary>
        /// Outcome holds the enum's zero value until set; Version and Message may stay null.
        /// </summary>
        public UpdateInstallOutcome Outcome { get; set; }
        public string Version { get; set; }
        public string Message { get; set; }
    }
}
