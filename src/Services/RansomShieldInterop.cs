// Native Ransomware Shield içe-aktarma sarmalayıcısı

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace SolleTec.Services
{
    /// <summary>
    /// Native Ransomware Shield DLL'inden P/Invoke wrapper'ları.
    /// Tüm dış veri null-korumalı; DLL yoksa null/false döner.
    /// </summary>
    public static class RansomShieldInterop
    {
        /// <summary>
        /// Every import below names this file, so the runtime loads the library on the first call
        /// to any of them; load and entry-point failures surface as exceptions, which each public
        /// wrapper catches.
        /// </summary>
        private const string DLL = "PeldanoRansomShield.dll";

        // --- Version / availability ---------------------------------
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr RansomShield_Version();

        /// <summary>DLL hazır mı? (true/false)</summary>
        public static bool IsAvailable
        {
            // Availability is probed by calling the version export: a non-null pointer counts as
            // available, and that pointer is released at once through SafeFree.
            get
            {
                IntPtr ptr = IntPtr.Zero;
                try
                {
                    ptr = RansomShield_Version();
                    return ptr != IntPtr.Zero;
                }
                catch { return false; }
                finally { if (ptr != IntPtr.Zero) SafeFree(ptr); }
            }
        }

        /// <summary>DLL'in sürüm string'i.</summary>
        public static string Version()
        {
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = RansomShield_Version();
                return Utf8FromPtr(ptr);
            }
            catch { return null; }
            finally { if (ptr != IntPtr.Zero) SafeFree(ptr); }
        }

        // --- Ransom notu tarama -------------------------------------
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern IntPtr RansomShield_ScanNotesJson(
            [MarshalAs(UnmanagedType.LPWStr)] string root, int maxFiles);

        /// <summary>
        /// Ransom notu tara. Sonuç JSON olarak döner.
        /// </summary>
        public static string ScanNotes(string root = null, int maxFiles = 300000)
        {
            IntPtr ptr = IntPtr.Zero;
            // The string is copied into managed memory before finally frees the pointer, so the
            // returned value never refers to native memory; a null root goes to the DLL as a null
            // pointer.
            try { ptr = RansomShield_ScanNotesJson(root, maxFiles); return Utf8FromPtr(ptr); }
            catch { return null; }
            finally { if (ptr != IntPtr.Zero) SafeFree(ptr); }
        }

        // --- Ransomware log (incidents) ---------------------------
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern IntPtr RansomShield_IncidentsJson(
            [MarshalAs(UnmanagedType.LPWStr)] string incidentsDir, int maxCount);

        /// <summary>
        /// Returns the DLL's JSON text, or null when the DLL gave a null pointer or the call
        /// failed; maxCount defaults to 100.
        /// </summary>
        public static string Incidents(string incidentsDir = null, int maxCount = 100)
        {
            IntPtr ptr = IntPtr.Zero;
            try { ptr = RansomShield_IncidentsJson(incidentsDir, maxCount); return Utf8FromPtr(ptr); }
            catch { return null; }
            finally { if (ptr != IntPtr.Zero) SafeFree(ptr); }
        }

        // --- VSS shadow count (-1=error) --------------------------
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern int RansomShield_VssShadowCount();

        public static int VssShadowCount()
        {
            // -1 stands for both a native error and a failed managed call into the DLL, so callers
            // cannot tell them apart.
            try { return RansomShield_VssShadowCount(); }
            catch { return -1; }
        }

        // --- Memory release -----------------------------------------
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        private static extern void RansomShield_Free(IntPtr p);

        // --- Helpers ------------------------------------------------
        private static void SafeFree(IntPtr p)
        {
            // Pointers returned by the DLL go back to its own free export rather than to a Marshal
            // free method.
            try { RansomShield_Free(p); }
            catch { /* leak the heap, don't crash */ }
        }
        /// <summary>
        /// Reads a NUL-terminated byte string one byte at a time from offset 0 and decodes it as
        /// UTF-8; a null pointer gives null, and a pointer to a single 0 byte gives an empty
        /// string.
        /// </summary>
        private static string Utf8FromPtr(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            var lst = new System.Collections.Generic.List<byte>(256);
            int i = 0;
            for (; ; ) { byte c = Marshal.ReadByte(p, i++); if (c == 0) break; lst.Add(c); }
            byte[] b = lst.ToArray();
            return Encoding.UTF8.GetString(b);
        }
    }
}
