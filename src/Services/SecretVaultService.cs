/*
 * Resolves a named secret from, in order, an environment variable, a native secret store reached
 * through NativeScanner, and the legacy application config. A value found only in config is copied
 * into the store. Get, Set and Remove trim names and wrap the store calls, treating blank names or
 * values as failures. Warnings about entries that cannot be read from the store are limited to one
 * per ten minutes across all names.
 */
using System;
using SolleTec.Base;
using SolleTec.Native;

namespace SolleTec.Services
{
    public static class SecretVaultService
    {
        public const string KavRestApiKeyName = "KavRestApiKey";
        public const string ManagementApiKeyName = "ManagementApiKey";
        public const string CtiIngestAppKeyName = "CtiIngestAppKey";
        public const string KavDeviceTokenName = "KavDeviceToken";
        public const string CloudSiemApiKeyName = "CloudSiemApiKey";
        public const string CloudSiemInstallIdName = "CloudSiemInstallId";

        /// <summary>
        /// Earliest UTC time at which Get may warn again; MinValue lets the first miss warn.
        /// </summary>
        private static DateTime _nextVaultWarningUtc = DateTime.MinValue;

        /// <param name="secretName">Vault anahtar adı (ör. KavRestApiKey)</param>
        /// <param name="configKey">Eski App.config anahtarı / ortam değişkeni suffix</param>
        /// <param name="fallback">Hiçbir kaynakta yoksa boş string önerilir — secret asla source'ta gömülmez.</param>
        public static string Resolve(string secretName, string configKey, string fallback = "")
        {
            // Example: configKey "KavRestApiKey" reads the variable PELDANO_KAVRESTAPIKEY, which
            // wins over both the vault and config.
            var envKey = "PELDANO_" + configKey.ToUpperInvariant();
            var environmentValue = Environment.GetEnvironmentVariable(envKey);
            if (!string.IsNullOrWhiteSpace(environmentValue))
            {
                return environmentValue.Trim();
            }

            // A miss here also logs the rate-limited warning, even when config then supplies the
            // value.
            var vaultValue = Get(secretName);
            if (!string.IsNullOrWhiteSpace(vaultValue))
            {
                return vaultValue;
            }

            var legacyConfigValue = AppConfig.Get(configKey, string.Empty);
            if (!string.IsNullOrWhiteSpace(legacyConfigValue))
            {
                var normalized = legacyConfigValue.Trim();
                // Set's result is not checked, so the config value is returned and the migration
                // warning logged even if storing it fails.
                Set(secretName, normalized);
                LoggingService.LogWarning(
                    "Secret '" + secretName + "' read from App.config and migrated to vault. Remove plain value from config.",
                    "SecretVault");
                return normalized;
            }

            // A null fallback becomes empty, so callers always get a string.
            return fallback ?? string.Empty;
        }

        public static string Get(string secretName)
        {
            if (string.IsNullOrWhiteSpace(secretName))
            {
                return string.Empty;
            }

            // A stored value that is blank counts as missing.
            if (NativeScanner.TryGetSecret(secretName.Trim(), out var value)
                && !string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            var now = DateTime.UtcNow;
            if (now >= _nextVaultWarningUtc)
            {
                _nextVaultWarningUtc = now.AddMinutes(10);
                LoggingService.LogWarning(
                    "Secret '" + secretName + "' native kasadan okunamadi (vault yok/erisilemez veya tanimli degil)",
                    "SecretVault");
            }

            return string.Empty;
        }

        public static bool Set(string secretName, string value)
        {
            if (string.IsNullOrWhiteSpace(secretName) || string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            return NativeScanner.TrySetSecret(secretName.Trim(), value.Trim());
        }

        public static bool Remove(string secretName)
        {
            if (string.IsNullOrWhiteSpace(secretName))
            {
                return false;
            }

            return NativeScanner.TryRemoveSecret(secretName.Trim());
        }
    }
}
