/*
 * Keeps a persisted list of files the user chose to allow, each stored with the file's SHA-256 at
 * that moment, and answers whether a path is still allowed. Allow hashes the file, replaces any
 * earlier entry for the same path, keeps only the newest 500 entries, rewrites the JSON file and
 * refreshes the in-memory cache. IsAllowed finds the entry by case-insensitive path and compares a
 * freshly computed hash with the stored one. Both read through Load, which rereads the JSON file
 * only when its five-second cache has expired, under the shared Sync lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolleTec.Base;

namespace SolleTec.Services
{
	/// <summary>
	/// Kullanıcının bilinçli olarak izin verdiği tehditlerin listesi (allowed_threats.json).
	/// Bir dosya buraya kullanıcı "İzin Ver" dediğinde eklenir; dosyanın SHA-256'sı
	/// da kaydedilir — dosya istisna eklendikten sonra değişirse (güncelleme, modifikasyon) istisna GEÇERSİZ
	/// sayılır ve dosya yeniden taranır.
	/// </summary>
	internal static class AllowedThreatsStore
	{
		/// <summary>
		/// One stored exception, serialized as a JSON object with these four properties;
		/// AllowedAtUtc holds a round-trip ("o") UTC timestamp string.
		/// </summary>
		private sealed class Entry
		{
			public string? Path { get; set; }
			public string? Sha256 { get; set; }
			public string? ThreatName { get; set; }
			public string? AllowedAtUtc { get; set; }
		}

		private static readonly object Sync = new object();
		/// <summary>
		/// Load serves this list without touching disk for five seconds after _cacheStamp; Allow
		/// sets both after a write so its own change is served immediately.
		/// </summary>
		private static List<Entry>? _cache;
		private static DateTime _cacheStamp = DateTime.MinValue;
		/// <summary>
		/// New entries are appended, so trimming drops the oldest: with 501 entries, Skip(1)
		/// removes the first one.
		/// </summary>
		private const int MaxEntries = 500;

		private static string StorePath => AppPaths.ResolveDataFilePath("allowed_threats.json");

		/// <summary>Dosyanın SHA-256'sı (okunamazsa null).</summary>
		public static string? TryComputeSha256(string path)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
				using var sha = System.Security.Cryptography.SHA256.Create();
				using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
					FileShare.ReadWrite | FileShare.Delete);
				// BitConverter yields "AB-12-..." and removing the dashes leaves 64 uppercase hex
				// characters. The share flags let hashing proceed while another process has the
				// file open for writing or deletion; any exception yields null.
				return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", string.Empty);
			}
			catch { return null; }
		}

		/// <summary>
		/// Bu dosya yolu kullanıcı tarafından izin verilmiş mi VE dosya içeriği izin verildiği andakiyle
		/// AYNI mı? İçerik değiştiyse (güncelleme veya modifikasyon) istisna geçersizdir → yeniden tara.
		/// </summary>
		public static bool IsAllowed(string path)
		{
			if (string.IsNullOrWhiteSpace(path)) return false;
			try
			{
				// Entries with a blank Path never match; Allow keeps at most one entry per path,
				// so the first match is the only one.
				Entry? entry = Load().FirstOrDefault(e =>
					!string.IsNullOrWhiteSpace(e.Path) &&
					string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase));
				if (entry == null) return false;

				// The hash is recomputed on every call, so each check reads the whole file.
				string? currentHash = TryComputeSha256(path);
				if (currentHash == null) return false; // dosya okunamıyorsa istisna uygulanmaz

				bool match = string.Equals(currentHash, entry.Sha256, StringComparison.OrdinalIgnoreCase);
				if (!match)
					LoggingService.LogSecurity("Istisna GECERSIZ (dosya icerigi degismis), yeniden taranacak: " + path,
						"AllowedThreats");
				return match;
			}
			catch (Exception ex)
			{
				LoggingService.LogWarning("Istisna listesi okunamadi: " + ex.Message, "AllowedThreats");
				return false;
			}
		}

		/// <summary>Kullanıcı "İzin Ver" dediğinde çağrılır — dosya+hash listeye eklenir.</summary>
		public static bool Allow(string path, string? threatName)
		{
			if (string.IsNullOrWhiteSpace(path)) return false;
			string? hash = TryComputeSha256(path);
			if (hash == null)
			{
				LoggingService.LogWarning("Istisna eklenemedi (dosya okunamadi): " + path, "AllowedThreats");
				return false;
			}
			lock (Sync)
			{
				try
				{
					var list = Load();
					// Removing first means re-allowing a path replaces its stored hash instead of
					// adding a duplicate.
					list.RemoveAll(e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase));
					list.Add(new Entry
					{
						Path = path,
						Sha256 = hash,
						ThreatName = threatName ?? string.Empty,
						AllowedAtUtc = DateTime.UtcNow.ToString("o")
					});
					if (list.Count > MaxEntries)
						list = list.Skip(list.Count - MaxEntries).ToList();

					// The whole list is rewritten on each Allow.
					File.WriteAllText(StorePath, Newtonsoft.Json.JsonConvert.SerializeObject(list, Newtonsoft.Json.Formatting.Indented));
					_cache = list;
					_cacheStamp = DateTime.UtcNow;
					LoggingService.LogSecurity("Istisna eklendi (kullanici izni) | dosya=" + path + " | tehdit=" + threatName,
						"AllowedThreats");
					return true;
				}
				catch (Exception ex)
				{
					LoggingService.LogError("Istisna kaydedilemedi", "AllowedThreats", ex);
					return false;
				}
			}
		}

		private static List<Entry> Load()
		{
			lock (Sync)
			{
				// Example: a list loaded at 10:00:00 is reused until 10:00:05; the next call after
				// that rereads the file.
				if (_cache != null && (DateTime.UtcNow - _cacheStamp).TotalSeconds < 5)
					return _cache;
				string storePath = StorePath;
				if (!File.Exists(storePath))
				{
					_cache = new List<Entry>();
				}
				else
				{
					// A file whose JSON is the literal null becomes an empty list; read or parse
					// exceptions propagate, and both callers catch them, log, and return false.
					_cache = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(storePath))
						?? new List<Entry>();
				}
				_cacheStamp = DateTime.UtcNow;
				return _cache;
			}
		}
	}
}
