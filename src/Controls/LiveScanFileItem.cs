namespace SolleTec.Controls
{
    /// <summary>
    /// Single processed file row for Real-Time Scan.
    /// </summary>
    public sealed class LiveScanFileItem
    {
        /// <summary>
        /// Plain properties without change notification, so WPF bindings won't refresh if changed
        /// after display.
        /// </summary>
        public string FilePath { get; set; }
        public string StatusDisplay { get; set; }
        public string EngineDisplay { get; set; }
        public string DetailDisplay { get; set; }
        public bool IsThreat { get; set; }
    }
}
