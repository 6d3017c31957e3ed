using SolleTec.Languages;
using SolleTec.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace SolleTec.Tests
{
    public class LocalizationTests
    {
        /// <summary>
        /// "en" is the neutral resource set, read through the invariant culture in Set.
        /// </summary>
        private static readonly string[] Cultures = { "en", "tr" };

        private static string SourceRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test output folder to the one holding src/SolleTec.csproj; if none
            // is found, dir is null and Combine throws.
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "src", "SolleTec.csproj")))
                dir = dir.Parent;
            return Path.Combine(dir.FullName, "src");
        }

        /// <summary>
        /// obj and bin are skipped so generated sources are not scanned.
        /// </summary>
        private static IEnumerable<string> Sources(string pattern) =>
            Directory.EnumerateFiles(SourceRoot(), pattern, SearchOption.AllDirectories)
                .Where(p => !p.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar)
                         && !p.Contains(Path.DirectorySeparatorChar + "bin" + Path.DirectorySeparatorChar));

        /// <summary>
        /// With tryParents false, a culture without its own resources gives null, so "tr" must
        /// exist as its own set.
        /// </summary>
        private static ResourceSet Set(string culture) =>
            Lang.ResourceManager.GetResourceSet(culture == "en" ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(culture), true, false);

        [Fact]
        public void EveryLiteralKeyResolvesInBothCultures()
        {
            var keys = new HashSet<string>();
            // Only literal keys in Localizer.Get, Localizer.Format or L calls; keys built at run
            // time are not checked.
            var code = new Regex(@"(?:Localizer\.(?:Get|Format)|\bL)\(\s*""([A-Za-z0-9_]+)""\s*[,)]");
            // Group 1: {loc:Loc Key} or {loc:Loc Key=Key}; group 2: Localizer.Key}.
            var xaml = new Regex(@"\{loc:Loc (?:Key=)?([A-Za-z0-9_]+)\}|Localizer\.([A-Za-z0-9_]+)\}");
            foreach (var file in Sources("*.cs"))
                foreach (Match m in code.Matches(File.ReadAllText(file)))
                    keys.Add(m.Groups[1].Value);
            foreach (var file in Sources("*.xaml"))
                foreach (Match m in xaml.Matches(File.ReadAllText(file)))
                    keys.Add(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);

            // Guards the scan itself: a wrong root or pattern would otherwise find no keys and
            // pass.
            Assert.True(keys.Count > 500);
            foreach (var culture in Cultures)
            {
                var set = Set(culture);
                // An empty string counts as missing.
                var missing = keys.Where(k => string.IsNullOrEmpty(set.GetString(k))).OrderBy(k => k).ToList();
                Assert.True(missing.Count == 0, culture + " lacks: " + string.Join(", ", missing));
            }
        }

        [Fact]
        public void EveryFormatKeyTakesTheArgumentsItsCallersPass()
        {
            // The lookahead leaves the comma or parenthesis unread, so counting starts right after
            // the key.
            var call = new Regex(@"Localizer\.Format\(\s*""([A-Za-z0-9_]+)""\s*(?=[,)])");
            var failures = new List<string>();
            foreach (var file in Sources("*.cs"))
            {
                string text = File.ReadAllText(file);
                foreach (Match m in call.Matches(text))
                {
                    int args = CountArguments(text, m.Index + m.Length);
                    foreach (var culture in Cultures)
                    {
                        string template = Set(culture).GetString(m.Groups[1].Value);
                        try
                        {
                            // Each argument is 1; "{0} of {1}" with one argument throws
                            // FormatException, while extra arguments are not caught.
                            string.Format(CultureInfo.InvariantCulture, template ?? string.Empty, Enumerable.Repeat((object)1, args).ToArray());
                        }
                        catch (FormatException)
                        {
                            failures.Add($"{culture}:{m.Groups[1].Value} with {args} argument(s)");
                        }
                    }
                }
            }

            // Distinct reports a key called the same way from several places once.
            Assert.True(failures.Count == 0, string.Join(", ", failures.Distinct()));
        }

        [Fact]
        public void TheUiCultureChoosesTheText()
        {
            var before = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // CurrentUICulture belongs to the thread, so the finally puts back the one found.
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("tr");
                string turkish = Localizer.Get("Loading");
                Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo("en");
                string english = Localizer.Get("Loading");
                Assert.StartsWith("Loading", english);
                Assert.StartsWith("Yükleniyor", turkish);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = before;
            }
        }

        /// <summary>Counts the arguments after the key, up to the call's closing parenthesis.</summary>
        private static int CountArguments(string text, int i)
        {
            // Brackets raise the depth; a comma at depth 0 ends an argument, and a closing bracket
            // at depth 0 ends the call. After "K" in `("K", a, f(b, c))` this gives 2.
            int depth = 0, count = 0;
            bool inString = false, verbatim = false;
            for (; i < text.Length; i++)
            {
                char c = text[i];
                if (inString)
                {
                    // A backslash skips the next character, except in a verbatim string.
                    if (c == '\\' && !verbatim) i++;
                    else if (c == '"') inString = false;
                    continue;
                }
                if (c == '"')
                {
                    inString = true;
                    // A string right after @ is verbatim.
                    verbatim = i > 0 && text[i - 1] == '@';
                }
                else if (c == '\'')
                {
                    // Jumps over a character literal: 'x' searches from 2 on, '\n' from 3 on.
                    i = text.IndexOf('\'', i + (text[i + 1] == '\\' ? 3 : 2));
                }
                else if (c == '(' || c == '[' || c == '{') depth++;
                else if (c == ')' || c == ']' || c == '}')
                {
                    if (depth == 0) return count;
                    depth--;
                }
                else if (c == ',' && depth == 0) count++;
            }
            // The text ended before the call's closing parenthesis.
            return count;
        }
    }
}
