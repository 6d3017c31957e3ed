/*
 * Checks file paths, directory paths, free-text input and scan settings, and cleans a path by
 * stripping characters from it. Each validator runs its checks in a fixed order and stops at the
 * first failure, returning a ValidationResult that carries a localized message from Localizer. If
 * every check passes, the result is Success with a null message. ValidateFilePath,
 * ValidateDirectoryPath and SanitizeFilePath share the PathTraversalPatterns list. Traversal,
 * null-byte and injection hits are also written through LoggingService.LogSecurity, and the
 * existence checks read the live file system.
 */
using System;
using System.IO;
using System.Linq;
using SolleTec.Localization;

namespace SolleTec.Services
{
    /// <summary>
    /// Service for validating user inputs and file paths
    /// </summary>
    public static class ValidationService
    {
        private static readonly string[] DangerousExtensions = new[]
        {
            ".exe", ".bat", ".cmd", ".com", ".pif", ".scr", ".vbs", ".js", ".jar",
            ".ps1", ".sh", ".bash", ".py", ".pl", ".rb", ".php", ".asp", ".aspx", ".jsp"
        };

        /// <summary>
        /// Validators match these as lowercase substrings anywhere in the path, and ".." comes
        /// first, so any name with a double dot fails here, even "a..b.txt". The percent-encoded
        /// entries catch escaped dots and slashes that contain no literal "..".
        /// </summary>
        private static readonly string[] PathTraversalPatterns = new[]
        {
            "..", "..\\", "../", "..%2f", "..%5c", "%2e%2e", "%2e%2e%5c", "%2e%2e%2f"
        };

        /// <summary>
        /// Validate file path
        /// </summary>
        public static ValidationResult ValidateFilePath(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                return ValidationResult.Fail(Localizer.Get("ValidationFilePathEmpty"));

            // Check for path traversal attempts
            foreach (var pattern in PathTraversalPatterns)
            {
                // Lowercasing the path lets "%2E%2E" match "%2e%2e". The loop returns on the first
                // pattern that matches.
                if (filePath.ToLowerInvariant().Contains(pattern.ToLowerInvariant()))
                {
                    LoggingService.LogSecurity($"Path traversal attempt detected: {filePath}", "ValidationService");
                    return ValidationResult.Fail(Localizer.Get("ValidationInvalidFilePathTraversal"));
                }
            }

            // Check for extremely long paths (Windows MAX_PATH = 260)
            // Allow \\?\ prefix which enables long paths on Windows 10/11
            if (!filePath.StartsWith("\\\\?\\", StringComparison.Ordinal) && filePath.Length > 260)
            {
                // The 260-character limit is skipped only for paths that begin with the \\?\
                // prefix, so a 300-character "\\?\C:\..." path goes on to the next checks.
                return ValidationResult.Fail(Localizer.Get("ValidationFilePathTooLong"));
            }

            // Check for null bytes (potential injection)
            if (filePath.Contains('\0'))
            {
                LoggingService.LogSecurity($"Null byte injection attempt: {filePath}", "ValidationService");
                return ValidationResult.Fail(Localizer.Get("ValidationInvalidFilePathNullBytes"));
            }

            // Check if path exists
            try
            {
                // These string checks run before any file-system access, so a rejected path is
                // never touched on disk. Either an existing file or an existing directory passes.
                if (!File.Exists(filePath) && !Directory.Exists(filePath))
                {
                    return ValidationResult.Fail(Localizer.Get("ValidationFileOrDirectoryNotFound"));
                }
            }
            catch (Exception ex)
            {
                // Any exception from the existence checks is logged and then reported to the
                // caller as access denied.
                LoggingService.LogError($"Error validating file path: {filePath}", "ValidationService", ex);
                return ValidationResult.Fail(Localizer.Get("ValidationFileOrDirectoryAccessDenied"));
            }

            return ValidationResult.Success();
        }

        /// <summary>
        /// Validate file path for scanning
        /// </summary>
        public static ValidationResult ValidateFileForScanning(string filePath)
        {
            // Unlike ValidateFilePath, these checks are ordinal and case-sensitive and log
            // nothing. This method also requires a rooted path and accepts only a file.
            if (string.IsNullOrWhiteSpace(filePath))
                return ValidationResult.Fail(Localizer.Get("ValidationFilePathEmpty"));

            // Check for path traversal
            if (filePath.Contains("..") || filePath.Contains("./") || filePath.Contains("..\\") || filePath.Contains("./"))
            {
                // A dot followed by a forward slash also fails, so "C:/dir/./a.txt" is rejected
                // even though it has no double dot.
                return ValidationResult.Fail(Localizer.Get("ValidationPathTraversalDetected"));
            }

            // Check for absolute path
            if (!Path.IsPathRooted(filePath))
            {
                // "C:\a.txt" and "\a.txt" count as rooted and pass, while "a.txt" fails here.
                return ValidationResult.Fail(Localizer.Get("ValidationRelativePathsNotAllowed"));
            }

            // Check for invalid characters
            if (filePath.Any(c => Path.GetInvalidPathChars().Contains(c)))
            {
                // Each character is tested against the platform's list of invalid path characters.
                return ValidationResult.Fail(Localizer.Get("ValidationFilePathInvalidChars"));
            }

            // Check if file exists
            if (!File.Exists(filePath))
            {
                // An existing directory fails here, because only File.Exists is consulted.
                return ValidationResult.Fail(Localizer.Get("ValidationFileNotFound"));
            }

            return ValidationResult.Success();
        }

        /// <summary>
        /// Validate directory path
        /// </summary>
        public static ValidationResult ValidateDirectoryPath(string directoryPath)
        {
            // This uses the same traversal check and logging as ValidateFilePath. It has no length
            // or null-byte checks.
            if (string.IsNullOrWhiteSpace(directoryPath))
                return ValidationResult.Fail(Localizer.Get("ValidationDirectoryPathEmpty"));

            // Check for path traversal
            foreach (var pattern in PathTraversalPatterns)
            {
                if (directoryPath.ToLowerInvariant().Contains(pattern.ToLowerInvariant()))
                {
                    LoggingService.LogSecurity($"Path traversal attempt detected: {directoryPath}", "ValidationService");
                    return ValidationResult.Fail(Localizer.Get("ValidationInvalidDirectoryPathTraversal"));
                }
            }

            // Check if directory exists and is accessible
            try
            {
                // The method checks existence first. Directory.GetFiles then lists the top level
                // only to prove the folder can be read; its result is discarded, and a denial
                // throws UnauthorizedAccessException.
                if (!Directory.Exists(directoryPath))
                {
                    return ValidationResult.Fail(Localizer.Get("ValidationDirectoryNotFound"));
                }

                // Try to access the directory
                Directory.GetFiles(directoryPath);
            }
            catch (UnauthorizedAccessException)
            {
                // Denied access gets its own message and is not logged. Any other exception is
                // logged and reported as a directory that cannot be accessed.
                return ValidationResult.Fail(Localizer.Get("ValidationDirectoryAccessDenied"));
            }
            catch (Exception ex)
            {
                LoggingService.LogError($"Error validating directory path: {directoryPath}", "ValidationService", ex);
                return ValidationResult.Fail(Localizer.Get("ValidationDirectoryCannotAccess"));
            }

            return ValidationResult.Success();
        }

        /// <summary>
        /// Validate user input for injection attempts
        /// </summary>
        public static ValidationResult ValidateUserInput(string input, string fieldName = "input")
        {
            // fieldName fills the placeholders in both the messages and the log lines.
            if (string.IsNullOrWhiteSpace(input))
                return ValidationResult.Fail(Localizer.Format("ValidationInputEmptyFormat", fieldName));

            // Check for SQL injection patterns
            var sqlPatterns = new[] { "--", "/*", "*/", "xp_", "sp_" };
            // Patterns match as substrings of the lowercased input, so ordinary text such as
            // "a--b" or "wasp_nest" fails on "--" and "sp_".
            foreach (var pattern in sqlPatterns)
            {
                if (input.ToLowerInvariant().Contains(pattern.ToLowerInvariant()))
                {
                    LoggingService.LogSecurity($"Potential SQL injection in {fieldName}: {input}", "ValidationService");
                    return ValidationResult.Fail(Localizer.Format("ValidationInputInvalidCharsFormat", fieldName));
                }
            }

            // Check for script injection patterns
            var scriptPatterns = new[] { "<script", "</script>", "javascript:", "onload=", "onerror=" };
            // Script patterns are checked only when no SQL pattern matched, so input containing
            // both returns the invalid-characters message.
            foreach (var pattern in scriptPatterns)
            {
                if (input.ToLowerInvariant().Contains(pattern.ToLowerInvariant()))
                {
                    LoggingService.LogSecurity($"Potential XSS in {fieldName}: {input}", "ValidationService");
                    return ValidationResult.Fail(Localizer.Format("ValidationInputInvalidContentFormat", fieldName));
                }
            }

            // Check for excessive length
            if (input.Length > 1000)
            {
                // The length check runs last, so a 2000-character input containing "--" fails with
                // the invalid-characters message rather than this one.
                return ValidationResult.Fail(Localizer.Format("ValidationInputTooLongFormat", fieldName));
            }

            return ValidationResult.Success();
        }

        /// <summary>
        /// Sanitize file path
        /// </summary>
        public static string SanitizeFilePath(string filePath)
        {
            // Null or whitespace input returns an empty string instead of throwing.
            if (string.IsNullOrWhiteSpace(filePath))
                return string.Empty;

            // Remove null bytes
            filePath = filePath.Replace("\0", "");

            // Remove path traversal attempts
            foreach (var pattern in PathTraversalPatterns)
            {
                // Patterns are removed in list order with case-sensitive Replace, one pass each.
                // For example, "a/../b" becomes "a//b" after ".." is removed, and the later
                // entries then find nothing.
                filePath = filePath.Replace(pattern, "");
            }

            // Preserve drive letter (e.g. "C:") before removing invalid characters
            var driveLetter = string.Empty;
            // The drive prefix is split off so its colon survives the character removal below. For
            // example, "C:\a?b" keeps "C:", strips '?' from "\a?b", and returns "C:\ab".
            if (filePath.Length >= 2 && char.IsLetter(filePath[0]) && filePath[1] == ':')
            {
                driveLetter = filePath.Substring(0, 2);
                filePath = filePath.Substring(2);
            }

            // Remove invalid characters
            var invalidChars = new[] { '<', '>', ':', '"', '|', '?', '*' };
            foreach (var c in invalidChars)
            {
                filePath = filePath.Replace(c.ToString(), "");
            }

            // Trim runs only after the drive letter is rejoined, so it strips whitespace from the
            // ends of the whole result.
            return (driveLetter + filePath).Trim();
        }

        /// <summary>
        /// Validate scan options
        /// </summary>
        public static ValidationResult ValidateScanSettings(Base.UserSettings settings)
        {
            // Null settings return a failure instead of throwing.
            if (settings == null)
                return ValidationResult.Fail(Localizer.Get("ValidationSettingsNull"));

            // Validate recursion depth
            if (settings.RecursionDepth < 1 || settings.RecursionDepth > 20)
            {
                // Ranges are inclusive: RecursionDepth 1–20, SkipFileSizeMB 0–1000 and
                // ProtectionLevel 0–100. Only the first field that is out of range is reported.
                return ValidationResult.Fail(Localizer.Get("ValidationInvalidRecursionDepth"));
            }

            // Validate file size limits
            if (settings.SkipFileSizeMB < 0 || settings.SkipFileSizeMB > 1000)
            {
                return ValidationResult.Fail(Localizer.Get("ValidationInvalidFileSizeLimit"));
            }

            // Validate protection level
            if (settings.ProtectionLevel < 0 || settings.ProtectionLevel > 100)
            {
                return ValidationResult.Fail(Localizer.Get("ValidationInvalidProtectionLevel"));
            }

            return ValidationResult.Success();
        }
    }

    /// <summary>
    /// Result of validation operation
    /// </summary>
    public class ValidationResult
    {
        /// <summary>
        /// Both properties are set once, in the constructor, and cannot change afterwards.
        /// </summary>
        public bool IsValid { get; private set; }
        public string ErrorMessage { get; private set; }

        /// <summary>
        /// A private constructor means results can only be made through Success and Fail.
        /// </summary>
        private ValidationResult(bool isValid, string errorMessage = null)
        {
            IsValid = isValid;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// ErrorMessage stays null on success, so callers should read IsValid before using it.
        /// </summary>
        public static ValidationResult Success()
        {
            return new ValidationResult(true);
        }

        public static ValidationResult Fail(string errorMessage)
        {
            return new ValidationResult(false, errorMessage);
        }
    }
}
