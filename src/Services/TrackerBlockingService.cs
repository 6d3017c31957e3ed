/*
 * Keeps two JSON files: a catalogue of known tracker domains held in memory, and a list of
 * trackers actually blocked, which is read from disk and rewritten on each change. The catalogue
 * is loaded once in the singleton constructor; when no file exists it is seeded with built-in
 * defaults and saved, and it is edited through Add/RemoveTrackerFromDatabase. BlockTracker reads
 * the blocked list, adds a new entry or bumps an existing one's count, and writes it back. One
 * _lock serialises catalogue edits and blocked-list updates, and GetStatistics merges both sources
 * into counts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using SolleTec.Base;

namespace SolleTec.Services
{
    public class TrackerBlockingService
    {
        private static readonly Lazy<TrackerBlockingService> LazyInstance =
            new Lazy<TrackerBlockingService>(() => new TrackerBlockingService());

        public static TrackerBlockingService Instance => LazyInstance.Value;

        private readonly string _trackerDatabasePath;
        private readonly string _blockedTrackersPath;
        /// <summary>
        /// Guards both _database and the read-modify-write of the blocked-trackers file. A C# lock
        /// is reentrant on the same thread, so methods already holding it can call SaveDatabase,
        /// which locks again.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Replaced only in LoadDatabase; other methods change its KnownTrackers list in place.
        /// </summary>
        private TrackerDatabase _database;

        private TrackerBlockingService()
        {
            _trackerDatabasePath = AppPaths.ResolveDataFilePath("tracker_database.json");
            _blockedTrackersPath = AppPaths.ResolveDataFilePath("blocked_trackers.json");

            LoadDatabase();
        }

        private void LoadDatabase()
        {
            lock (_lock)
            {
                try
                {
                    if (File.Exists(_trackerDatabasePath))
                    {
                        var json = File.ReadAllText(_trackerDatabasePath);
                        // Content that deserializes to null makes the Count access below throw, so
                        // it ends in the catch, and the defaults are used in memory without being
                        // written to disk.
                        _database = JsonConvert.DeserializeObject<TrackerDatabase>(json);
                    }
                    else
                    {
                        // On first run the defaults are also saved, so the file exists next time.
                        _database = CreateDefaultDatabase();
                        SaveDatabase();
                    }

                    LoggingService.LogInfo($"Tracker database loaded: {_database.KnownTrackers.Count} trackers",
                        "TrackerBlocking");
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Failed to load tracker database", "TrackerBlocking", ex);
                    _database = CreateDefaultDatabase();
                }
            }
        }

        /// <summary>
        /// Builds a fresh catalogue on each call. Some Domain values include a path segment; all
        /// matching in this class is whole-string, case-insensitive equality on Domain.
        /// </summary>
        private TrackerDatabase CreateDefaultDatabase()
        {
            return new TrackerDatabase
            {
                KnownTrackers = new List<TrackerEntry>
                {
                    new TrackerEntry { Domain = "google-analytics.com", Name = "Google Analytics", Category = "Analytics", ThreatLevel = "Medium" },
                    new TrackerEntry { Domain = "googletagmanager.com", Name = "Google Tag Manager", Category = "Analytics", ThreatLevel = "Medium" },
                    new TrackerEntry { Domain = "doubleclick.net", Name = "DoubleClick", Category = "Advertising", ThreatLevel = "High" },
                    new TrackerEntry { Domain = "facebook.com/tr", Name = "Facebook Pixel", Category = "Analytics", ThreatLevel = "High" },
                    new TrackerEntry { Domain = "connect.facebook.net", Name = "Facebook Connect", Category = "Social", ThreatLevel = "Medium" },
                    new TrackerEntry { Domain = "ads.yahoo.com", Name = "Yahoo Ads", Category = "Advertising", ThreatLevel = "Medium" },
                    new TrackerEntry { Domain = "ad.doubleclick.net", Name = "DoubleClick Ads", Category = "Advertising", ThreatLevel = "High" },
                    new TrackerEntry { Domain = "advertising.com", Name = "Advertising.com", Category = "Advertising", ThreatLevel = "Medium" },
                    new TrackerEntry { Domain = "adnxs.com", Name = "AppNexus", Category = "Advertising", ThreatLevel = "Medium" },
                    new TrackerEntry { Domain = "hotjar.com", Name = "Hotjar", Category = "Analytics", ThreatLevel = "Medium" },
                    new TrackerEntry { Domain = "mixpanel.com", Name = "Mixpanel", Category = "Analytics", ThreatLevel = "Medium" },
                    new TrackerEntry { Domain = "segment.com", Name = "Segment", Category = "Analytics", ThreatLevel = "Low" },
                    new TrackerEntry { Domain = "twitter.com/i/adsct", Name = "Twitter Ads", Category = "Advertising", ThreatLevel = "Medium" },
                    new TrackerEntry { Domain = "linkedin.com/px", Name = "LinkedIn Insights", Category = "Analytics", ThreatLevel = "Low" },
                    new TrackerEntry { Domain = "quantserve.com", Name = "Quantcast", Category = "Analytics", ThreatLevel = "High" },
                    new TrackerEntry { Domain = "scorecardresearch.com", Name = "ScoreCard Research", Category = "Analytics", ThreatLevel = "High" },
                    new TrackerEntry { Domain = "criteo.com", Name = "Criteo", Category = "Advertising", ThreatLevel = "High" },
                    new TrackerEntry { Domain = "fingerprintjs.com", Name = "FingerprintJS", Category = "Fingerprinting", ThreatLevel = "High" },
                    new TrackerEntry { Domain = "amplitude.com", Name = "Amplitude", Category = "Analytics", ThreatLevel = "Medium" }
                },
                LastUpdated = DateTime.Now,
                Version = "1.0.0"
            };
        }

        private void SaveDatabase()
        {
            lock (_lock)
            {
                try
                {
                    var json = JsonConvert.SerializeObject(_database, Formatting.Indented);
                    File.WriteAllText(_trackerDatabasePath, json);
                }
                catch (Exception ex)
                {
                    LoggingService.LogError("Failed to save tracker database", "TrackerBlocking", ex);
                }
            }
        }

        /// <summary>
        /// Runs the synchronous BlockTracker on a thread-pool thread, with the same result and
        /// error handling.
        /// </summary>
        public async Task<bool> BlockTrackerAsync(string domain, string name = null, string category = null)
        {
            return await Task.Run(() => BlockTracker(domain, name, category));
        }

        public bool BlockTracker(string domain, string name = null, string category = null)
        {
            try
            {
                lock (_lock)
                {
                    // Load, modify and save all happen under _lock, so concurrent blocks cannot
                    // lose each other's counts. A missing file gives an empty list; an unreadable
                    // file throws, so the catch below returns false and the file is not overwritten.
                    var blockedTrackers = ReadBlockedTrackersOrThrow();

                    // Built up front but used only when the domain is new; a repeat block updates
                    // the existing entry instead.
                    var blockedTracker = new BlockedTracker
                    {
                        Domain = domain,
                        Name = name ?? domain,
                        Category = category ?? "Unknown",
                        BlockedAt = DateTime.Now,
                        BlockCount = 1
                    };

                    var existing = blockedTrackers.Trackers.FirstOrDefault(t =>
                        t.Domain != null && t.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase));

                    // TotalBlocked rises only when a new domain is added, so it counts distinct
                    // domains, while BlockCount counts repeats per domain. Example: blocking a.com
                    // twice and b.com once gives TotalBlocked 2, a.com BlockCount 2 and b.com
                    // BlockCount 1. LastBlockedAt is set only from the second block on.
                    if (existing != null)
                    {
                        existing.BlockCount++;
                        existing.LastBlockedAt = DateTime.Now;
                    }
                    else
                    {
                        blockedTrackers.Trackers.Add(blockedTracker);
                        blockedTrackers.TotalBlocked++;
                    }

                    // SaveBlockedTrackers logs write errors instead of throwing, so BlockTracker
                    // still returns true when the save fails.
                    SaveBlockedTrackers(blockedTrackers);
                }

                LoggingService.LogSecurity($"Blocked tracker: {domain}", "TrackerBlocking");

                return true;
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Failed to block tracker: {domain}", "TrackerBlocking", ex);
                return false;
            }
        }

        /// <summary>
        /// For callers that only display the list: any read or parse error is logged and an empty
        /// list is returned.
        /// </summary>
        public BlockedTrackersList LoadBlockedTrackers()
        {
            try
            {
                return ReadBlockedTrackersOrThrow();
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to load blocked trackers", "TrackerBlocking", ex);
            }

            return new BlockedTrackersList();
        }

        /// <summary>
        /// A missing file means nothing is blocked yet and gives an empty list; read and JSON
        /// errors propagate, so each caller decides whether to write.
        /// </summary>
        private BlockedTrackersList ReadBlockedTrackersOrThrow()
        {
            if (!File.Exists(_blockedTrackersPath))
            {
                return new BlockedTrackersList();
            }

            var json = File.ReadAllText(_blockedTrackersPath);
            return JsonConvert.DeserializeObject<BlockedTrackersList>(json);
        }

        private void SaveBlockedTrackers(BlockedTrackersList blockedTrackers)
        {
            try
            {
                var json = JsonConvert.SerializeObject(blockedTrackers, Formatting.Indented);
                File.WriteAllText(_blockedTrackersPath, json);
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to save blocked trackers", "TrackerBlocking", ex);
            }
        }

        /// <summary>
        /// Adds only when no entry has the same domain ignoring case; a duplicate is ignored and
        /// leaves LastUpdated and the file untouched.
        /// </summary>
        public void AddTrackerToDatabase(string domain, string name, string category, string threatLevel)
        {
            lock (_lock)
            {
                if (!_database.KnownTrackers.Any(t => 
                    t.Domain != null && t.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase)))
                {
                    _database.KnownTrackers.Add(new TrackerEntry
                    {
                        Domain = domain,
                        Name = name,
                        Category = category,
                        ThreatLevel = threatLevel
                    });

                    _database.LastUpdated = DateTime.Now;
                    SaveDatabase();

                    LoggingService.LogInfo($"Added tracker to database: {domain}", "TrackerBlocking");
                }
            }
        }

        public void RemoveTrackerFromDatabase(string domain)
        {
            lock (_lock)
            {
                // RemoveAll drops every matching entry, including duplicates loaded from a
                // hand-edited file; the file is rewritten only if something was removed.
                var removed = _database.KnownTrackers.RemoveAll(t => 
                    t.Domain != null && t.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase));

                if (removed > 0)
                {
                    _database.LastUpdated = DateTime.Now;
                    SaveDatabase();

                    LoggingService.LogInfo($"Removed tracker from database: {domain}", "TrackerBlocking");
                }

                // An excluded tracker also leaves the blocked list, which is what the window shows.
                var blockedTrackers = LoadBlockedTrackers();
                // LoadBlockedTrackers returns an empty list on read errors, so an unreadable
                // blocked file matches nothing here and is not rewritten.
                if (blockedTrackers.Trackers.RemoveAll(t =>
                    t.Domain != null && t.Domain.Equals(domain, StringComparison.OrdinalIgnoreCase)) > 0)
                {
                    SaveBlockedTrackers(blockedTrackers);
                }
            }
        }

        public TrackerStatistics GetStatistics()
        {
            // Today, week and month counts use BlockedAt, the time of the first block, so repeat
            // blocks of a known domain do not raise them; week and month are rolling windows back
            // from now.
            var blockedTrackers = LoadBlockedTrackers();

            return new TrackerStatistics
            {
                TotalBlocked = blockedTrackers.TotalBlocked,
                BlockedToday = blockedTrackers.Trackers.Count(t => t.BlockedAt.Date == DateTime.Now.Date),
                BlockedThisWeek = blockedTrackers.Trackers.Count(t => t.BlockedAt > DateTime.Now.AddDays(-7)),
                BlockedThisMonth = blockedTrackers.Trackers.Count(t => t.BlockedAt > DateTime.Now.AddMonths(-1)),
                KnownTrackers = _database.KnownTrackers.Count,
                UniqueTrackersBlocked = blockedTrackers.Trackers.Count,
                LastDatabaseUpdate = _database.LastUpdated,
                DatabaseVersion = _database.Version
            };
        }

        public List<TrackerEntry> GetAllKnownTrackers()
        {
            lock (_lock)
            {
                // Returns a copy of the list so callers can iterate it without the lock; the
                // TrackerEntry objects themselves are shared with the catalogue.
                return new List<TrackerEntry>(_database.KnownTrackers);
            }
        }
    }

    public class TrackerDatabase
    {
        public List<TrackerEntry> KnownTrackers { get; set; } = new List<TrackerEntry>();
        public DateTime LastUpdated { get; set; }
        public string Version { get; set; }
    }

    public class TrackerEntry
    {
        public string Domain { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string ThreatLevel { get; set; }
    }

    public class BlockedTracker
    {
        public string Domain { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public DateTime BlockedAt { get; set; }
        public DateTime LastBlockedAt { get; set; }
        public int BlockCount { get; set; }
    }

    /// <summary>
    /// Shape of blocked_trackers.json; Trackers starts initialised, so a file without a Trackers
    /// key still yields an empty list.
    /// </summary>
    public class BlockedTrackersList
    {
        public int TotalBlocked { get; set; }
        public List<BlockedTracker> Trackers { get; set; } = new List<BlockedTracker>();
    }

    public class TrackerStatistics
    {
        public int TotalBlocked { get; set; }
        public int BlockedToday { get; set; }
        public int BlockedThisWeek { get; set; }
        public int BlockedThisMonth { get; set; }
        public int KnownTrackers { get; set; }
        public int UniqueTrackersBlocked { get; set; }
        public DateTime LastDatabaseUpdate { get; set; }
        public string DatabaseVersion { get; set; }
    }
}
