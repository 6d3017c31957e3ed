/*
 * Exposes a fixed YARA rules directory under the machine-wide common application-data folder,
 * computed once in the static constructor.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace SolleTec.Services
{
    internal static class YaraRuleManager
    {
        public static readonly string RuleDirectory;

        static YaraRuleManager()
        {
            RuleDirectory = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Peldano\rules\yara");
        }
    }
}
