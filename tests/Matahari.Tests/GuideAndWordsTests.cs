using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Matahari;
using Xunit;

namespace Matahari.Tests
{
    public class GuideAndWordsTests
    {
        /// <summary>
        /// Walks five levels up from the build output folder to the repository root, then into src,
        /// so it depends on the usual bin/configuration/framework layout under the test project.
        /// </summary>
        static string Src(string file) =>
            File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "src", file));

        [Fact]
        public void TheGuideUnpacksWithEveryTopicTheProgramAsksFor()
        {
            TestEnv.NewDataDir();
            foreach (var lang in new[] { "en", "it" })
            {
                Lang.Set(lang);
                HelpForm.ShowTopic("keys");
                string page = Path.Combine(Path.GetTempPath(), "Matahari-help", "guide-" + lang + ".html");
                Assert.True(File.Exists(page));
                string html = File.ReadAllText(page);
                Assert.Contains(Program.Version, html);
                // Topics are scraped from the source text: every `return "word";` and
                // `ShowTopic("word")` in these three files. Each must appear as an anchor id in
                // the unpacked page. Only lowercase ASCII names are caught.
                var topics = Regex.Matches(Src("HelpForm.cs") + Src("MainForm.Menus.cs") + Src("MainForm.View.cs"),
                    @"return ""([a-z]+)"";|ShowTopic\(""([a-z]+)""\)").Cast<Match>()
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Distinct().ToList();
                Assert.Contains("start", topics);
                foreach (var t in topics) Assert.Contains("id=\"" + t + "\"", html);
                // Closes whatever ShowTopic opened so the second language starts without windows
                // left over. ToList copies first because closing changes OpenForms.
                foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().ToList()) f.Close();
            }
        }

        [Fact]
        public void EveryWordTheProgramShowsExistsInBothLanguages()
        {
            // Keys are gathered from calls whose first argument is a lowercase literal. Lang.cs is
            // excluded because it holds the tables themselves.
            var keys = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "..", "src"), "*.cs")
                .Where(f => !f.EndsWith("Lang.cs"))
                .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"\b(?:Lang\.T|MI|TopMenu|Sub|MakeItem|MakeMenu|Lb|Cb|Btn|B)\(""([a-z][a-z0-9_]*)""\s*[,)]").Cast<Match>())
                .Select(m => m.Groups[1].Value).Distinct().ToList();
            // These keys are built at run time as prefix plus lowercased enum name, so the scan
            // above cannot see them.
            foreach (var e in Enum.GetNames(typeof(RuleField))) keys.Add("rf_" + e.ToLowerInvariant());
            foreach (var e in Enum.GetNames(typeof(RuleOp))) keys.Add("ro_" + e.ToLowerInvariant());
            foreach (var e in Enum.GetNames(typeof(RuleAction))) keys.Add("ra_" + e.ToLowerInvariant());
            foreach (var e in Enum.GetNames(typeof(DlState))) keys.Add("dl_" + e.ToLowerInvariant());
            foreach (var e in Enum.GetNames(typeof(OutState))) keys.Add("out_" + e.ToLowerInvariant());
            foreach (var e in Enum.GetNames(typeof(ShowFilter))) keys.Add("show_" + e.ToLowerInvariant());
            foreach (var e in Enum.GetNames(typeof(SortKey))) keys.Add("col_" + e.ToLowerInvariant());
            // If the scan pattern stopped matching, an empty list would pass trivially. This floor
            // catches that.
            Assert.True(keys.Count > 400);
            // TIn returning the key itself means no entry exists. English is excused for keys
            // without an underscore, where the key can serve as its own English text.
            var missing = keys.Where(k => Lang.TIn("it", k) == k || (Lang.TIn("en", k) == k && k.Contains("_"))).ToList();
            Assert.Empty(missing);
        }
    }
}
