/*
 * Decides whether a flagged file is exempt from automatic quarantine: either it lies under one of
 * the product's own installation folders, or its signing certificate names a publisher in a fixed
 * list and WinVerifyTrust accepts its Authenticode signature. ShouldSkipAutoQuarantine checks the
 * folder rule first, then the publisher rule, and returns a reason text for logging. The publisher
 * rule takes the subject simple name from the embedded certificate, normalizes it and looks it up
 * exactly. Signature checks verify with whole-chain revocation and, on failures other than a
 * missing signature, retry using only cached URL data. The own-folder list is built once and
 * reused for the process lifetime.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace SolleTec.Services
{
	/// <summary>
	/// Guvenilir yazilim korumasi: listedeki bir yayinci tarafindan gecerli Authenticode imzasiyla
	/// imzalanmis dosyalar veya urunun kendi dizinlerindeki dosyalar otomatik olarak karantinaya alinmaz.
	/// </summary>
	internal static class TrustedSoftwareGuard
	{
		// Normalize edilmis yayinci adlari (tam eslesme).
		private static readonly HashSet<string> TrustedPublishers = new HashSet<string>(StringComparer.Ordinal)
		{
			"microsoft corporation", "microsoft windows", "microsoft windows publisher",
			"microsoft windows hardware compatibility publisher", "microsoft 3rd party application component",
			"microsoft code signing pca", "anysphere, inc", "anysphere inc", "anthropic, pbc", "anthropic pbc",
			"anthropic", "jetbrains s.r.o", "sublime hq pty ltd", "notepad++", "don ho", "github, inc",
			"github inc", "gitkraken", "postman, inc", "openjs foundation", "node.js foundation",
			"python software foundation", "johannes schindelin", "oracle america, inc", "oracle corporation",
			"the go authors", "rust foundation", "mozilla foundation", "kitware, inc", "the qt company oy",
			"llvm foundation", "docker inc", "docker, inc", "hashicorp, inc", "jfrog ltd",
			"unity technologies aps", "epic games, inc", "google llc", "google inc", "mozilla corporation",
			"opera norway as", "brave software, inc", "vivaldi technologies as", "igor pavlov",
			"slack technologies, inc", "slack technologies, llc", "discord inc", "spotify ab", "valve corp",
			"valve corporation", "adobe inc", "adobe systems incorporated", "dropbox, inc",
			"zoom video communications, inc", "telegram fz-llc", "whatsapp llc", "nvidia corporation",
			"intel corporation", "advanced micro devices, inc", "realtek semiconductor corp", "logitech inc",
			"logitech europe s.a", "dell inc", "dell technologies inc", "hp inc", "lenovo",
			"asustek computer inc", "synaptics incorporated", "vmware, inc", "wireshark foundation"
		};

		private static readonly object RootsSync = new object();
		/// <summary>
		/// Filled lazily by OwnProductRoots under RootsSync and never rebuilt afterwards.
		/// </summary>
		private static List<string> _ownRoots;

		/// <summary>
		/// Mirrors the native file-info structure; C# structs default to sequential layout,
		/// matching native field order. A zero file handle and subject make WinVerifyTrust open the
		/// file by its path.
		/// </summary>
		private struct WINTRUST_FILE_INFO
		{
			public uint cbStruct;
			[MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
			public IntPtr hFile;
			public IntPtr pgKnownSubject;
		}

		private const uint WTD_UI_NONE = 2u;
		private const uint WTD_REVOKE_WHOLECHAIN = 0x00000001u;
		private const uint WTD_CHOICE_FILE = 1u;
		private const uint WTD_STATEACTION_VERIFY = 1u;
		private const uint WTD_STATEACTION_CLOSE = 2u;
		/// <summary>
		/// With this flag, certificate and revocation data are taken only from the local URL cache,
		/// with no network retrieval.
		/// </summary>
		private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000u;

		private static readonly Guid WintrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

		/// <summary>
		/// Field order and sizes must match the native structure exactly, since cbStruct tells the
		/// API which layout it is reading.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct WINTRUST_DATA
		{
			public uint cbStruct;
			public IntPtr pPolicyCallbackData;
			public IntPtr pSIPClientData;
			public uint dwUIChoice;
			public uint fdwRevocationChecks;
			public uint dwUnionChoice; // WTD_CHOICE_FILE (1) => pFile alanı ayrıca verilmeli
			public IntPtr pFile;
			public uint dwStateAction;
			public IntPtr hWVTStateData;
			public IntPtr pwszURLReference;
			public uint dwProvFlags;
			public uint dwUIContext;
		}

		[DllImport("wintrust.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
		private static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid pgActionID, [In] [Out] ref WINTRUST_DATA pWVTData);

		/// <summary>
		/// Copies the file info into unmanaged memory, runs a verify call, then a close call with
		/// the same data to release the state handle the verify left in hWVTStateData. Only the
		/// verify result is returned (0 means trusted); the memory block is freed in finally even
		/// if a call throws.
		/// </summary>
		private static int VerifyOnce(string path, uint provFlags)
		{
			var fileInfo = new WINTRUST_FILE_INFO
			{
				cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
				pcwszFilePath = path,
				hFile = IntPtr.Zero,
				pgKnownSubject = IntPtr.Zero
			};
			IntPtr hInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
			try
			{
				Marshal.StructureToPtr(fileInfo, hInfo, false);
				var data = new WINTRUST_DATA
				{
					cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
					dwUIChoice = WTD_UI_NONE,
					fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
					dwUnionChoice = WTD_CHOICE_FILE,
					pFile = hInfo,
					dwStateAction = WTD_STATEACTION_VERIFY,
					dwProvFlags = provFlags
				};
				Guid action = WintrustActionGenericVerifyV2;
				int result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
				// Without this close call, the state data allocated by the verify call would not
				// be released.
				data.dwStateAction = WTD_STATEACTION_CLOSE;
				WinVerifyTrust(IntPtr.Zero, ref action, ref data);
				return result;
			}
			finally
			{
				Marshal.FreeHGlobal(hInfo);
			}
		}

		/// <summary>
		/// Imza yoksa (TRUST_E_NOSIGNATURE 0x800B0100) dosya guvenilmez sayilir; diger hatalarda
		/// dogrulama yalnizca onbellekten URL alimiyla yinelenir.
		/// </summary>
		private static bool IsSignatureTrusted(string path)
		{
			try
			{
				int result = VerifyOnce(path, 0);
				if (result == 0)
					return true;
				// unchecked is needed because the literal exceeds int.MaxValue as a signed value.
				if (result == unchecked((int)0x800B0100))
					return false;
				// Any other failure, such as revocation data being unreachable, gets one retry
				// limited to cached URL data.
				return VerifyOnce(path, WTD_CACHE_ONLY_URL_RETRIEVAL) == 0;
			}
			catch { return false; }
		}

		/// <summary>
		/// Dosyanin Authenticode imzasi gecerli ve guvenilir mi (yayinci listesinden bagimsiz).
		/// </summary>
		internal static bool IsAuthenticodeTrusted(string path)
		{
			if (string.IsNullOrWhiteSpace(path)) return false;
			if (!File.Exists(path)) return false;
			return IsSignatureTrusted(path);
		}

		/// <summary>
		/// Imzali dosyanin sertifikasindan yayinci adini (SimpleName) dondurur; bulunamazsa bos.
		/// </summary>
		internal static string TryGetPublisherName(string path)
		{
			try
			{
				// CreateFromSignedFile only reads the signer certificate and does not validate it;
				// an unsigned file throws, giving an empty name.
				using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
				string name = cert.GetNameInfo(X509NameType.SimpleName, false);
				return string.IsNullOrWhiteSpace(name) ? string.Empty : name;
			}
			catch { return string.Empty; }
		}

		/// <summary>
		/// Example: "  \"Example Corp, Inc.\" " is trimmed and lowercased, its quotes stripped,
		/// then its trailing period removed, giving "example corp, inc", the form the publisher set
		/// stores.
		/// </summary>
		internal static string NormalizePublisher(string raw)
		{
			if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
			string s = raw.Trim().ToLowerInvariant();
			s = s.Trim('"', '\'').TrimEnd('.', ',', ' ', '\t');
			return s.Trim();
		}

		/// <summary>
		/// The cheap name lookup runs before the costly signature verification; publisher stays
		/// empty unless both pass.
		/// </summary>
		internal static bool IsTrustedPublisher(string path, out string publisher)
		{
			publisher = string.Empty;
			if (string.IsNullOrWhiteSpace(path)) return false;
			try
			{
				if (!File.Exists(path)) return false;
				string name = TryGetPublisherName(path);
				if (string.IsNullOrEmpty(name)) return false;
				if (!TrustedPublishers.Contains(NormalizePublisher(name))) return false;
				if (!IsSignatureTrusted(path)) return false;
				publisher = name;
				return true;
			}
			catch { return false; }
		}

		/// <summary>
		/// Yolu tam yola cevirip sonuna dizin ayiricisi ekleyerek kok listesine ekler.
		/// </summary>
		private static void AddRoot(List<string> roots, string p)
		{
			if (string.IsNullOrWhiteSpace(p)) return;
			try { roots.Add(Path.GetFullPath(p).TrimEnd('\\') + "\\"); } catch { }
		}

		internal static bool IsOwnProductFile(string path)
		{
			if (string.IsNullOrWhiteSpace(path)) return false;
			try
			{
				// Normalizing to a full path resolves relative segments such as "..\" before the
				// prefix comparison.
				string full = Path.GetFullPath(path);
				List<string> roots = OwnProductRoots();
				foreach (string root in roots)
				{
					if (string.IsNullOrWhiteSpace(root)) continue;
					if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
						return true;
				}
				return false;
			}
			catch { return false; }
		}

		/// <summary>
		/// Roots are the application base folder plus three product folders under the machine-wide
		/// program and data locations; a failure in one step leaves the rest in place.
		/// </summary>
		private static List<string> OwnProductRoots()
		{
			lock (RootsSync)
			{
				if (_ownRoots != null)
					return _ownRoots;
				var roots = new List<string>();
				try { AddRoot(roots, AppDomain.CurrentDomain.BaseDirectory); } catch { }
				try
				{
					AddRoot(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Peldano"));
					AddRoot(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Peldano"));
					AddRoot(roots, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Peldano"));
					// The per-user LocalApplicationData\PeldanoAV folder is no root: any program the user
					// runs can write there.
				}
				catch { }
				_ownRoots = roots;
				return _ownRoots;
			}
		}

		/// <summary>
		/// Folder membership is checked before the publisher rule, so own files never trigger
		/// signature verification; reason stays null whenever false is returned.
		/// </summary>
		internal static bool ShouldSkipAutoQuarantine(string path, out string reason)
		{
			reason = null;
			if (string.IsNullOrWhiteSpace(path)) return false;
			try
			{
				if (IsOwnProductFile(path))
				{
					reason = "Peldano kendi urun dosyasi";
					return true;
				}
				if (IsTrustedPublisher(path, out string publisher))
				{
					reason = "guvenilir yayinci imzasi: " + publisher;
					return true;
				}
				return false;
			}
			catch (Exception ex)
			{
				// On an unexpected error the file is not exempted, so the normal quarantine path
				// continues.
				LoggingService.LogWarning("Guvenilir yazilim kontrolu basarisiz, karantina normal akista devam ediyor: " + ex.Message,
					"TrustedSoftwareGuard");
				return false;
			}
		}
	}
}
