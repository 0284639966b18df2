namespace BusbarPluginV2_R19_R20_R21.Models
{
    /// <summary>
    /// EasyBusbar pluginine özel hata kodu aralığı.
    /// Format: BBP-{Kategori}-{Numara}
    ///   Kategori: NET=Network, RVT=Revit API, IO=File I/O, NULL=Null Guard,
    ///             DATA=Data Parsing, AUTH=Authentication/License, ASYNC=Async/Task, UI=WebView2,
    ///             GEN=Generic
    /// ErrorCode enum aralıkları: 1-3 (Genel), 100-109 (Family), 200-204 (Connector),
    /// 300-301 (Matrix), 400-401 (Download), 500-502 (Element), 600 (NotFound), 700 (Export),
    /// 2000-2006 (Document/AI/UI).
    /// </summary>
    public static class BusbarErrorCodes
    {
        // ── Network ──
        public const string NET_001 = "BBP-NET-001"; // BusbarJsonDownloader GetStringAsync failed
        /// <summary>
        /// Every value follows BBP-{Category}-{Number}, and the member name mirrors it as
        /// Category_Number. These are const, so callers compile the string in and must be rebuilt
        /// when a value changes.
        /// </summary>
        public const string NET_002 = "BBP-NET-002"; // Auth endpoint unreachable
        public const string NET_003 = "BBP-NET-003"; // OAuth callback failed
        public const string NET_004 = "BBP-NET-004"; // Extract HttpClient error
        public const string NET_005 = "BBP-NET-005"; // ExtractBusbarAssembliesRuntime HTTP error

        // ── Revit API ──
        public const string RVT_001 = "BBP-RVT-001"; // LookupSymbol failed
        /// <summary>
        /// Numbers run consecutively within each category. Append new codes at the end rather than
        /// renumbering, so existing codes keep their meaning.
        /// </summary>
        public const string RVT_002 = "BBP-RVT-002"; // ActivateSymbol failed
        public const string RVT_003 = "BBP-RVT-003"; // CopyElements unmatched connectors
        public const string RVT_004 = "BBP-RVT-004"; // ConnectTo failed
        public const string RVT_005 = "BBP-RVT-005"; // Connector search failed
        public const string RVT_006 = "BBP-RVT-006"; // LookupParameter failed
        public const string RVT_007 = "BBP-RVT-007"; // Transaction execution error
        public const string RVT_008 = "BBP-RVT-008"; // Family load failed
        public const string RVT_009 = "BBP-RVT-009"; // Element tagging failed
        public const string RVT_010 = "BBP-RVT-010"; // Parameter set failed
        public const string RVT_011 = "BBP-RVT-011"; // Level/view working failed

        // ── File I/O ──
        public const string IO_001 = "BBP-IO-001"; // File.ReadAllText failed
        /// <summary>
        /// The IO prefix has two letters, and the NULL and ASYNC prefixes are longer, so code
        /// strings do not share a fixed width. Parse on the hyphens, not on character positions.
        /// </summary>
        public const string IO_002 = "BBP-IO-002"; // File.WriteAllText failed
        public const string IO_003 = "BBP-IO-003"; // File.Copy failed
        public const string IO_004 = "BBP-IO-004"; // Log file write failed
        public const string IO_005 = "BBP-IO-005"; // ZIP extraction failed

        // ── Null Guards ──
        public const string NULL_001 = "BBP-NULL-001"; // Critical null guard
        /// <summary>
        /// Every code in the null group is written for an absent value rather than a thrown
        /// exception.
        /// </summary>
        public const string NULL_002 = "BBP-NULL-002"; // Pickable point null
        public const string NULL_003 = "BBP-NULL-003"; // Element not found
        public const string NULL_004 = "BBP-NULL-004"; // Family not found

        // ── Data Parsing ──
        public const string DATA_001 = "BBP-DATA-001"; // Catch(Exception) near parsing
        /// <summary>
        /// DATA_001 covers any exception caught near parsing. The codes below are for failures
        /// whose format is known.
        /// </summary>
        public const string DATA_002 = "BBP-DATA-002"; // JSON parsing error
        public const string DATA_003 = "BBP-DATA-003"; // XML parsing error
        public const string DATA_004 = "BBP-DATA-004"; // Data format error

        // ── Authentication / License ──
        public const string AUTH_001 = "BBP-AUTH-001"; // Local auth check failed
        /// <summary>
        /// The AUTH codes separate local checks from server-side ones so the log shows which side
        /// refused.
        /// </summary>
        public const string AUTH_002 = "BBP-AUTH-002"; // Server-side auth check failed
        public const string AUTH_003 = "BBP-AUTH-003"; // Auth GET failed

        // ── Async / Task ──
        public const string ASYNC_001 = "BBP-ASYNC-001"; // Background download failed
        /// <summary>
        /// The description of ASYNC_003 matches NET_004, so the category prefix is what tells the
        /// two codes apart.
        /// </summary>
        public const string ASYNC_002 = "BBP-ASYNC-002"; // Event handler general exception
        public const string ASYNC_003 = "BBP-ASYNC-003"; // Extract HttpClient error

        // ── UI / WebView2 ──
        public const string UI_001 = "BBP-UI-001"; // WebView2 general error
        /// <summary>
        /// UI codes cover both the host WebView2 and script running inside it.
        /// </summary>
        public const string UI_002 = "BBP-UI-002"; // ScriptDialog failed
        public const string UI_003 = "BBP-UI-003"; // [ERROR] JS-side KeyValueBox exception

        // ── Generic ──
        public const string GEN_000 = "BBP-GEN-000"; // Generic fallback
    }
}
