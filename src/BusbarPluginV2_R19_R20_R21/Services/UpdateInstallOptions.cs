using System;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;

namespace BusbarPluginV2_R19_R20_R21.Services
{
    /// <summary>
    /// Settings for one update install. Nothing here validates or fills defaults, so Progress and
    /// OtherSessionsRunning may be null, and an unset Cancel is CancellationToken.None, which never
    /// signals.
    /// </summary>
    public sealed class UpdateInstallOptions
    {
        /// <summary>e.g. "2024".</summary>
        public string Year { get; set; }

        /// <summary>
        /// e.g. "http://127.0.0.1:8000".
        /// </summary>
        public string FeedBase { get; set; }

        /// <summary>
        /// Override the plugin folder.
        /// </summary>
        public string PluginDir { get; set; }

        /// <summary>
        /// Override the user's add-in root.
        /// </summary>
        public string UserAddinRoot { get; set; }

        /// <summary>Phase + percent-complete sink.</summary>
        public Action<string, int> Progress { get; set; }

        /// <summary>Cancellation.</summary>
        public CancellationToken Cancel { get; set; }

        /// <summary>
        /// Pre-flight: returns true if other sessions are running.
        /// </summary>
        public Func<bool> OtherSessionsRunning { get; set; }
    }
}
