/*
 * Calls Translation directly, with LoadForTest swapping in a small table, so each test pins one
 * rule of parsing, rule passes or noting. The noting test needs a Host so that lookups go through
 * the hooked Language.
 */
using System;
using System.IO;
using Xunit;

namespace GokuVegetaZhCN.Tests
{
    /// <summary>The rules the jobs rest on: table parsing, rule passes and what gets noted as untranslated.</summary>
    public class RuleTests
    {
        [Fact]
        public void ParseInto_SkipsCommentsUntabbedLinesAndBadPatterns_UnescapesTheRest()
        {
            // Only Two\tParts and RE:Upper become entries and only the apples pattern becomes a
            // rule: comments, lines with no tab, a leading tab and a pattern that fails to compile
            // are dropped, the prefix re: is case-sensitive, and a lone \r ends a line as \r\n
            // does.
            Translation.LoadForTest(
                "# Comment\tnot an entry\n" +
                "No tab here\n" +
                "\tLeading tab\n" +
                "Two\\tParts\tline\\nbreak\\q\tkept tab\r\n" +
                "re:([\tbroken\r" +
                "RE:Upper\tplain key\n" +
                "re:(\\d+) apples\t$1 个苹果\n");

            Assert.Equal(2, Translation.Count);
            Assert.Equal(1, Translation.RuleCount);
            // The escapes \t and \n are unescaped, the unknown \q stays as written, and the value
            // runs on past a second tab.
            Assert.Equal("line\nbreak\\q\tkept tab", Translation.Translate("Two\tParts"));
            Assert.Equal("plain key", Translation.Translate("RE:Upper"));
            Assert.Equal("3 个苹果", Translation.Translate("3 apples"));
            Assert.Equal("# Comment", Translation.Translate("# Comment"));
            Assert.Equal("No tab here", Translation.Translate("No tab here"));
        }

        [Fact]
        public void Load_KeepsTheBuiltInTableWhenTheUserTableCannotBeMade()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gvzhcn-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // A file where the user folder belongs makes the user table impossible to create; Load
            // must not throw, and the Goku entry still works.
            File.WriteAllText(Path.Combine(dir, "GokuVegetaZhCN"), "a file where the folder should be");
            try
            {
                Translation.Load(dir);
                Assert.Equal("孙悟空", Translation.Translate("Goku"));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void Rules_FeedEachOtherOverPasses_AndStopAtThePassLimit()
        {
            Translation.LoadForTest("re:b\tc\nre:a\tb\n");
            // Pass one: b to c finds nothing, a to b gives xb; pass two: b to c gives xc, so a
            // later rule's output feeds an earlier one.
            Assert.Equal("xc", Translation.Translate("xa"));

            Translation.LoadForTest("re:^\tx\n");
            // An empty match at ^ adds one x every pass and never settles; 24 x's show the passes
            // stop at 24.
            Assert.Equal(new string('x', 24) + "y", Translation.Translate("y"));
        }

        [Fact]
        public void Translate_LeavesATranslationAsItIs()
        {
            Translation.LoadForTest("Blast\tBlast wave\nre:wave\tcrash\n");
            Assert.Equal("Blast wave", Translation.Translate("Blast"));
            // The rule would turn wave into crash, but text equal to a known translation comes
            // back unchanged, so translating twice gives the same text.
            Assert.Equal("Blast wave", Translation.Translate("Blast wave"));
        }

        [Fact]
        public void Note_KeepsOnlyEnglishSentencesUpToTheCap_AndLookupNotesMissesNotHits()
        {
            using (new Host("[Debug]\nLogUntranslated = true\n"))
            {
                Host.Game("An untranslated game line");
                Host.Game("Kamehameha");
                // The miss is noted and the hit is not; the count starts from zero under this
                // Host.
                Assert.Equal(1, Translation.MissingCount);

                foreach (string skipped in new[] { "a ", new string('a', 400) + " ", "NoSpaceAtAll", "Hello 世界", "123 456" })
                    Translation.Note(skipped);
                Assert.Equal(1, Translation.MissingCount);

                Translation.Note("a b");
                // Both are kept where the five above were not; 400 characters pass, while 401 did
                // not.
                Translation.Note(new string('a', 399) + " ");
                Assert.Equal(3, Translation.MissingCount);

                for (int i = 0; i < 4100; i++) Translation.Note("line " + i);
                // The 4100 further notes stop the total at 4000, counting the three already held.
                Assert.Equal(4000, Translation.MissingCount);
            }
        }
    }
}
