/*
 * Declares two plain data holders for an update install: one carries the settings and callbacks
 * passed in, the other carries the outcome, version and message passed back.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;

namespace BusbarPluginV2_R23_R24.Services
{
    /// <summary>Outcome of an update install attempt.</summary>
    public sealed class UpdateInstallResult
    {
        public UpdateInstallOutcome Outcome { get; set; }
        public string Version { get; set; }
        public string Message { get; set; }
    }

    /// <summary>Inputs for an update install.</summary>
    public sealed class UpdateInstallOptions
    {
        public string Year { get; set; }
        public string FeedBase { get; set; }
        public string PluginDir { get; set; }
        public string UserAddinRoot { get; set; }
        /// <summary>
        /// Stays null unless the caller sets it, since no default is assigned here.
        /// </summary>
        public Action<string, int> Progress { get; set; }
        public CancellationToken Cancel { get; set; }
        /// <summary>
        /// A yes/no check supplied by the caller; it is also null when unset.
        /// </summary>
        public Func<bool> OtherSessionsRunning { get; set; }
    }
}
