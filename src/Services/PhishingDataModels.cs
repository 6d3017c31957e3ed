/*
 * Plain data shapes for phishing URL checks, blocked-site records, a pattern database, statistics
 * and cached entries, all with settable properties that Newtonsoft.Json can serialize. Only
 * UsomCache has behavior: Merge folds incoming entries into its list, keyed by domain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;

namespace SolleTec.Services
{
    // Классы для JSON структур
    public class PhishingCheckResult
    {
        public string Url { get; set; }
        public string Domain { get; set; }
        public bool IsSafe { get; set; }
        public int Confidence { get; set; }
        public string Reason { get; set; }
        public string Category { get; set; }
        public string Source { get; set; }
        /// <summary>
        /// Stamped with local time when the object is constructed, and a deserialized value
        /// replaces it.
        /// </summary>
        public DateTime CheckedAt { get; set; } = DateTime.Now;
    }

    public class BlockedSite
    {
        public string Url { get; set; }
        public string Domain { get; set; }
        public string Reason { get; set; }
        public DateTime BlockedAt { get; set; }
        public string BlockedBy { get; set; }
    }

    public class BlockedSitesList
    {
        /// <summary>
        /// Initialized so callers can add without a null check; TotalBlocked is a separate count
        /// that nothing here keeps in step with Sites.
        /// </summary>
        public List<BlockedSite> Sites { get; set; } = new List<BlockedSite>();
        public int TotalBlocked { get; set; }
    }

    public class PhishingDatabase
    {
        public List<string> KnownPhishingDomains { get; set; } = new List<string>();
        public List<string> SuspiciousPatterns { get; set; } = new List<string>();
        public List<string> SuspiciousKeywords { get; set; } = new List<string>();
        public DateTime LastUpdated { get; set; }
        public string Version { get; set; }
    }

    public class PhishingStatistics
    {
        public int TotalBlockedSites { get; set; }
        public int BlockedToday { get; set; }
        public int BlockedThisWeek { get; set; }
        public int BlockedThisMonth { get; set; }
        public int KnownPhishingDomains { get; set; }
        public DateTime LastDatabaseUpdate { get; set; }
        public string DatabaseVersion { get; set; }
    }

    public class UsomEntry
    {
        public string Domain { get; set; }
        public string Url { get; set; }
        public string Category { get; set; }
        public string Source { get; set; }
    }

    public class UsomCache
    {
        public List<UsomEntry> Entries { get; set; } = new List<UsomEntry>();
        /// <summary>
        /// MinValue marks a cache that has never been filled, and Merge does not change it, so
        /// callers must set it themselves.
        /// </summary>
        public DateTime LastUpdated { get; set; } = DateTime.MinValue;

        /// <summary>Добавляет новые записи и обновляет существующие с тем же доменом.</summary>
        public void Merge(IEnumerable<UsomEntry> entries)
        {
            if (entries == null) return;
            foreach (var entry in entries)
            {
                // Null entries and blank domains are skipped rather than stored.
                if (string.IsNullOrWhiteSpace(entry?.Domain)) continue;
                // Linear scan for each entry, ignoring case, so "Example.com" updates an existing
                // "example.com" record. Duplicates within one batch also collapse: the first is
                // added and later ones overwrite it.
                var existing = this.Entries.FirstOrDefault(e =>
                    e != null && string.Equals(e.Domain, entry.Domain, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                    this.Entries.Add(entry);
                else
                {
                    // Domain keeps its old casing, and only these three fields are overwritten,
                    // even with null values.
                    existing.Url = entry.Url;
                    existing.Category = entry.Category;
                    existing.Source = entry.Source;
                }
            }
        }
    }
}
