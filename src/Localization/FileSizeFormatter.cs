/*
 * Formats byte and kilobyte counts as localized size strings in 1024-based steps, and reads a
 * file's length for display. FormatBytes and FormatFileSize hand off to FormatKilobytes with
 * gigabytes enabled, and negative sizes give the localized unknown text.
 */
using System.IO;
using SolleTec.Localization;


namespace SolleTec.Localization
{
    public static class FileSizeFormatter
    {
        /// <summary>Formats a byte length as KB / MB / GB / bytes.</summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes < 0)
                return Localizer.Get("CommonUnknown");

            if (bytes < 1024)
                return Localizer.Format("CommonSizeBytesFormat", bytes);

            // For example 1536 bytes becomes 1.5 in the KB format.
            return FormatKilobytes(bytes / 1024.0, true);
        }

        /// <summary>Formats sizes already measured in kilobytes.</summary>
        public static string FormatKilobytes(double kiloBytes, bool includeGigabytes = false)
        {
            if (kiloBytes < 0)
                return Localizer.Get("CommonUnknown");

            if (kiloBytes < 1024)
                return Localizer.Format("CommonSizeKbFormat", kiloBytes);

            var megaBytes = kiloBytes / 1024.0;
            // Without includeGigabytes, large values stay in megabytes; for example 2,097,152 KB
            // shows as 2048 MB.
            if (!includeGigabytes || megaBytes < 1024)
                return Localizer.Format("CommonSizeMbFormat", megaBytes);

            var gigaBytes = megaBytes / 1024.0;
            return Localizer.Format("CommonSizeGbFormat", gigaBytes);
        }

        /// <summary>Reads file size from disk in the standard UI format.</summary>
        public static string FormatFileSize(string filePath)
        {
            try
            {
                // Skips the bytes step, so a 512-byte file shows as 0.5 KB; a bad path or a
                // missing file throws and gives the unknown text.
                var f = new FileInfo(filePath);
                return FormatKilobytes(f.Length / 1024.0, true);
            }
            catch
            {
                return Localizer.Get("CommonUnknown");
            }
        }
    }
}
