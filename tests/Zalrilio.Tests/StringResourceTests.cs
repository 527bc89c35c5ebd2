/*
 * Ensures every resource key read in the app source has a definition. It walks up from the test's
 * output folder to the folder holding Zalrilio.csproj. It collects every x:Key from the English
 * string resources and App.xaml, then extracts keys from each .cs and .xaml file under src with
 * regular expressions. It fails, listing each missing key with its file name, if any key is
 * undefined.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Zalrilio.Tests
{
    public class StringResourceTests
    {
        // UiText.Get throws on a missing key, so every key the code names must have an English text
        // (or, for a style, an entry in App.xaml).
        [Fact]
        public void EveryKeyTheCodeReadsIsDefined()
        {
            var root = new DirectoryInfo(System.AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "Zalrilio.csproj"))) root = root.Parent;
            var src = Path.Combine(root.FullName, "src");
            var defined = Regex.Matches(File.ReadAllText(Path.Combine(src, "Resources", "StringResources.en-US.xaml"))
                + File.ReadAllText(Path.Combine(src, "App.xaml")), "x:Key=\"([^\"]+)\"")
                .Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            // StringResources files are skipped so the other language files are not scanned for
            // key uses.
            var used = Directory.GetFiles(src, "*.*", SearchOption.AllDirectories)
                .Where(f => (f.EndsWith(".cs") || f.EndsWith(".xaml")) && !f.Contains("StringResources."))
                .SelectMany(f => Keys(File.ReadAllText(f)).Select(k => k + " (" + Path.GetFileName(f) + ")"));
            // Each entry looks like "key (File.cs)", so the text before the first space is the
            // key. Distinct merges repeats of the same key in the same file.
            Assert.Empty(used.Where(k => !defined.Contains(k.Substring(0, k.IndexOf(' ')))).Distinct());
        }

        private static string[] Keys(string text)
        {
            // The first alternative matches a quoted literal passed to UiText.Get, UiText.Format,
            // Resources[...] or FindResource, ending at a comma, bracket or parenthesis. For
            // example, UiText.Format("Hello", n) yields Hello. The second alternative matches
            // {DynamicResource Key} and {StaticResource Key} markup, in group 2.
            var direct = Regex.Matches(text, "(?:UiText\\.(?:Get|Format)\\(|Resources\\[|FindResource\\()\\s*\"([^\"]+)\"\\s*[,)\\]]"
                + "|\\{(?:Dynamic|Static)Resource\\s+([^}\\s]+)\\s*\\}").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
            // Keys chosen by a condition, e.g. UiText.Get(a ? "x" : "y"); keys built by concatenation
            // are left out.
            var chosen = Regex.Matches(text, "UiText\\.Get\\(").Cast<Match>().Select(m => Argument(text, m.Index + m.Length - 1))
                .Where(a => !Regex.IsMatch(a, "\"\\s*\\+|\\+\\s*\""))
                .SelectMany(a => Regex.Matches(a, "[?:]\\s*\"(\\w+)\"").Cast<Match>().Select(m => m.Groups[1].Value));
            // A key found by both patterns appears twice, which Distinct later collapses.
            return direct.Concat(chosen).ToArray();
        }

        /// <summary>
        /// Given the index of an opening parenthesis, this counts nesting depth and returns the
        /// text from that parenthesis up to, but not including, its matching close. For Get(a ? "x"
        /// : "y") it returns (a ? "x" : "y".
        /// </summary>
        private static string Argument(string text, int open)
        {
            for (int i = open, depth = 0; i < text.Length; i++)
            {
                if (text[i] == '(') depth++;
                else if (text[i] == ')' && --depth == 0) return text.Substring(open, i - open);
            }
            // An unbalanced call yields an empty argument, from which no chosen key is taken.
            return "";
        }
    }
}
