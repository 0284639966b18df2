namespace BusbarPluginV2_R19_R20_R21.Services
{
    /// <summary>
    /// Update installation outcome classification.
    /// Disambiguates the various "not installed" conditions so the caller can
    /// surface a specific message instead of always lumping them together.
    /// </summary>
    public enum UpdateInstallOutcome
    {
        /// <summary>The update was successfully installed in the current session.</summary>
        Installed,
        /// <summary>Remote version equals or is older than the local version — already up to date.</summary>
        UpToDate,
        /// <summary>The destination directory is not writable by the current user (e.g. ProgramData install without admin rights).</summary>
        NoPermission,
        /// <summary>Install was postponed — typically because Revit still holds the DLL locks. Next startup will complete it.</summary>
        Postponed,
        /// <summary>Unexpected failure (network, corrupt ZIP, IO, etc.) — see the log for the underlying exception.</summary>
        Failed
    }
}
