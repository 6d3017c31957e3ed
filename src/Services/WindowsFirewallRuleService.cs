/*
 * Applies the user's firewall settings in two layers: port rules through service clients, and
 * per-application rules through netsh under one fixed rule group. ApplyRulesCoreAsync first resets
 * every port rule the service currently reports. When port control is on, it then applies the
 * configured port rules. Next it deletes every netsh rule in the group and re-adds an inbound and
 * an outbound rule for each application path that still exists. The returned flag reflects only
 * the port layer. netsh output is logged but not checked, and an exception anywhere turns the
 * result into false.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using SolleTec.Base;

namespace SolleTec.Services
{
    public static class WindowsFirewallRuleService
    {
        /// <summary>
        /// Every application rule is tagged with this group, so DeleteGroupRules can remove them
        /// all with one netsh command and leave rules outside the group untouched.
        /// </summary>
        const string RuleGroup = "PeldanoAV";

        public static void ApplyRules(UserSettings settings)
        {
            // Fire-and-forget; callers don't read a result.
            _ = ApplyRulesCoreAsync(settings);
        }

        // Awaitable variant: returns true only when the native port rules
        // applied completely.
        public static Task<bool> ApplyRulesAsync(UserSettings settings)
        {
            return ApplyRulesCoreAsync(settings);
        }

        /// <summary>
        /// Null settings return false before any rule is touched. Otherwise the port layer runs
        /// first and the application layer second, and the port layer's flag is what is returned.
        /// </summary>
        private static async Task<bool> ApplyRulesCoreAsync(UserSettings settings)
        {
            if (settings == null)
            {
                return false;
            }

            try
            {
                var applied = await ApplyNativePortRulesAsync(settings).ConfigureAwait(false);

                // The previous port rules have already been reset at this point, and with port
                // control off none were re-added, which is why the log says cleared.
                if (!settings.FirewallPortControlEnabled)
                {
                    LoggingService.LogInfo("Firewall port control disabled; native port rules cleared", "FirewallRules");
                }

                // Application rules are rebuilt from scratch on every call rather than diffed, so
                // an application removed from settings loses its rules here.
                DeleteGroupRules();

                foreach (var rule in settings.FirewallAppRules ?? new List<FirewallAppRule>())
                {
                    // Blank paths and files that no longer exist are skipped, so their rules stay
                    // deleted.
                    if (!string.IsNullOrWhiteSpace(rule.AppPath) && File.Exists(rule.AppPath))
                    {
                        // Only "Block" in any letter case blocks; null, "Deny" or any other text
                        // becomes allow.
                        var action = string.Equals(rule.Action, "Block", StringComparison.OrdinalIgnoreCase)
                            ? "block"
                            : "allow";
                        AddAppRule(rule.AppPath, action, "in");
                        AddAppRule(rule.AppPath, action, "out");
                    }
                }

                return applied;
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to apply firewall rules", "FirewallRules", ex);
                return false;
            }
        }

        /// <summary>
        /// Reset failures are logged but never affect the result, and one exception stops the
        /// remaining resets. Only failures in the apply loop clear allOk.
        /// </summary>
        private static async Task<bool> ApplyNativePortRulesAsync(UserSettings settings)
        {
            try
            {
                // The list comes from the service rather than from settings, so rules from an
                // earlier configuration are reset as well.
                var previousRules = await RansomIpcIstemci.FirewallPortRulesAsync(System.Threading.CancellationToken.None).ConfigureAwait(false);
                if (previousRules != null)
                {
                    foreach (var previous in previousRules)
                    {
                        // Null entries and ports outside 1..65535, such as 0 or 70000, are skipped
                        // rather than sent for reset.
                        if (previous == null || previous.Port < 1 || previous.Port > 65_535)
                        {
                            continue;
                        }

                        await ServiceIstemci.FirewallResetPortAsync(
                            previous.Port,
                            previous.Protocol,
                            System.Threading.CancellationToken.None).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.LogError("Failed to reset previous native firewall port rules", "FirewallRules", ex);
            }

            // With port control off, the method reports success after the reset, even if the reset
            // failed.
            if (!settings.FirewallPortControlEnabled)
            {
                return true;
            }

            // A rule the service rejects (e.g. service offline) must not be
            // reported as success.
            var allOk = true;

            // A null list is treated as empty, which leaves allOk true.
            foreach (var rule in settings.FirewallPortRules ?? new List<FirewallPortRule>())
            {
                // Out-of-range ports are skipped without counting as a failure.
                if (rule.Port is < 1 or > 65_535)
                {
                    continue;
                }

                // Only "UDP" in any letter case stays UDP; null or any other value becomes TCP.
                var protocol = string.Equals(rule.Protocol, "UDP", StringComparison.OrdinalIgnoreCase) ? "UDP" : "TCP";
                var blocked = string.Equals(rule.Action, "Block", StringComparison.OrdinalIgnoreCase);

                try
                {
                    bool ok;
                    if (blocked)
                    {
                        // Close through the service and raise the port-block
                        // alert event on success.
                        ok = await ServiceIstemci.FirewallClosePortAsync(
                            rule.Port,
                            protocol,
                            "user_rule",
                            System.Threading.CancellationToken.None).ConfigureAwait(false);
                        // The alert is raised only when the service confirms the close.
                        if (ok)
                        {
                            SecurityEventBridge.EmitFirewallPortBlock(rule.Port, protocol, "user_rule");
                        }
                    }
                    else
                    {
                        ok = await ServiceIstemci.FirewallOpenPortAsync(
                            rule.Port,
                            protocol,
                            "user_rule",
                            System.Threading.CancellationToken.None).ConfigureAwait(false);
                    }

                    // A false reply and an exception both clear allOk, but the loop continues so
                    // the remaining rules are still applied.
                    if (!ok)
                    {
                        allOk = false;
                        LoggingService.LogWarning(
                            $"Native firewall rule for port {rule.Port}/{protocol} reported failure",
                            "FirewallRules");
                    }
                }
                catch (Exception ex)
                {
                    allOk = false;
                    LoggingService.LogError(
                        $"Failed to apply native firewall rule for port {rule.Port}/{protocol}",
                        "FirewallRules",
                        ex);
                }
            }

            return allOk;
        }

        private static void DeleteGroupRules()
        {
            RunNetsh($"advfirewall firewall delete rule group=\"{RuleGroup}\"");
        }

        /// <summary>
        /// For example, C:\Tools\app.exe with "out" produces the rule name "Peldano App app.exe
        /// out"; only the file name goes into the name, while the full path goes into program.
        /// </summary>
        private static void AddAppRule(string path, string action, string direction)
        {
            var ruleName = $"Peldano App {EscapeNetshArg(Path.GetFileName(path))} {direction}";
            var safePath = EscapeNetshArg(path);
            RunNetsh($"advfirewall firewall add rule name=\"{ruleName}\" dir={direction} action={action} program=\"{safePath}\" enable=yes group=\"{RuleGroup}\"");
        }

        /// <summary>
        /// Double quotes are removed so a value cannot end the quoted netsh argument early; a"b
        /// becomes ab, and null becomes empty.
        /// </summary>
        private static string EscapeNetshArg(string? value)
        {
            return (value ?? string.Empty).Replace("\"", string.Empty);
        }

        // netsh writes its output in the system OEM console codepage. Decoding
        // those bytes with the ANSI code page (or UTF-8) turns non-ASCII
        // characters into '?'. Resolving the OEM codepage up front lets us
        // decode netsh's output correctly, independent of language or region settings.
        private static Encoding KonsolKodlamasi()
        {
            try
            {
                var oem = CultureInfo.InstalledUICulture.TextInfo.OEMCodePage;
                // A code page of zero or below falls through to Encoding.Default.
                if (oem > 0)
                {
                    return Encoding.GetEncoding(oem);
                }
            }
            catch
            {
            }

            return Encoding.Default;
        }

        /// <summary>
        /// Runs synchronously and blocks the caller for up to 5000 ms plus the time the kill takes.
        /// </summary>
        private static void RunNetsh(string args)
        {
            var encoding = KonsolKodlamasi();
            using var process = Process.Start(new ProcessStartInfo(SistemAraci.Yol("netsh"), args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = encoding,
                StandardErrorEncoding = encoding
            });

            // If no process object is returned, nothing is run or logged.
            if (process == null)
            {
                return;
            }

            // Drain stdout and stderr concurrently and time-box the wait, so a hung
            // netsh neither blocks the caller forever nor deadlocks on a full pipe.
            var stdoutTask = process.StandardOutput.ReadToEndAsync();
            var stderrTask = process.StandardError.ReadToEndAsync();

            if (!process.WaitForExit(5000))
            {
                try
                {
                    // Kill can throw if netsh exits between the timeout and this call, and that
                    // error is ignored.
                    process.Kill();
                }
                catch
                {
                }

                // After the kill this wait has no limit, so both stream reads can finish before
                // their results are read.
                process.WaitForExit();
            }

            var stdout = stdoutTask.GetAwaiter().GetResult();
            var stderr = stderrTask.GetAwaiter().GetResult();

            // The exit code is never checked: stdout is logged as info and stderr as a warning.
            if (!string.IsNullOrWhiteSpace(stdout))
            {
                LoggingService.LogInfo(stdout.Trim(), "FirewallRules");
            }

            if (!string.IsNullOrWhiteSpace(stderr))
            {
                LoggingService.LogWarning(stderr.Trim(), "FirewallRules");
            }
        }
    }
}
