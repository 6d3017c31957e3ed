using System;
using SolleTec.Base;

namespace SolleTec.Services
{
    /// <summary>
    /// SIEM + veri gonderme mimarisi — tek tanimli URL yolu.
    /// Varsayilan production tabani; yalniz Config "SiemApiBaseUrl" veya "ManagementServerUrl" override eder.
    /// Ortam degiskenleri okunmaz.
    /// </summary>
    public static class SiemCloudEndpoints
    {
        public const string EmbeddedProductionBaseUrl = "https://siem-portal.example/siem";
        public const string PathIngest = "/api/v1/events/ingest";
        public const string PathPoll = "/api/v1/devices/commands/poll";
        public const string PathAck = "/api/v1/devices/commands/ack";
        public const string PathEnroll = "/api/v1/devices/siem/enroll";
        /// <summary>
        /// SIEM base: Config "SiemApiBaseUrl" → Config "ManagementServerUrl" → EmbeddedProductionBaseUrl.
        /// Yalniz gecerli mutlak https adresleri kabul edilir.
        /// </summary>
        public static string ResolveBaseUrl()
        {
            var fromConfig = AppConfig.Get("SiemApiBaseUrl");
            if (string.IsNullOrWhiteSpace(fromConfig))
            {
                fromConfig = AppConfig.Get("ManagementServerUrl");
            }
            // The config value is used only if it is an absolute https URI. An http or malformed
            // value falls back silently to the embedded base, not to the next config key.
            if (!string.IsNullOrWhiteSpace(fromConfig)
                && Uri.TryCreate(fromConfig.Trim(), UriKind.Absolute, out var u)
                && u.Scheme == Uri.UriSchemeHttps)
            {
                // The trailing slash is removed so that Url() adds exactly one slash before the
                // path.
                return fromConfig.Trim().TrimEnd('/');
            }

            return EmbeddedProductionBaseUrl;
        }
        public static string Url(string path)
        {
            var b = ResolveBaseUrl();
            if (string.IsNullOrWhiteSpace(path)) return b;
            // Example: "api/x" becomes base + "/api/x". A null or blank path returns just the
            // base.
            if (!path.StartsWith("/", StringComparison.Ordinal)) path = "/" + path;
            return b + path;
        }
        public static string IngestUrl() => Url(PathIngest);
        public static string PollUrl() => Url(PathPoll);
        public static string AckUrl() => Url(PathAck);
        public static string EnrollUrl() => Url(PathEnroll);
    }
}
