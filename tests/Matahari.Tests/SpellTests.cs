/*
 * Tests spell checking: choosing a dictionary from the group name, checking words, making
 * suggestions, and the text box that marks misspelt words. The box checks again whenever Language
 * or Checking changes.
 */
using System.Linq;
using Matahari;
using Xunit;

namespace Matahari.Tests
{
    public class SpellTests
    {
        [Fact]
        public void EachDictionaryKnowsItsWordsAndSuggests()
        {
            TestEnv.NewDataDir();
            Assert.True(Spell.Available);
            // The language comes from the group name, so an it.* group gets the Italian dictionary
            // and comp.* gets English.
            string en = Spell.LanguageFor("comp.lang.c"), it = Spell.LanguageFor("it.test.matahari");
            Assert.Equal("en_US", en);
            Assert.Equal("it_IT", it);
            Assert.True(Spell.Check(en, "house"));
            Assert.False(Spell.Check(en, "hosue"));
            Assert.Contains("house", Spell.Suggest(en, "hosue"));
            Assert.True(Spell.Check(it, "casa"));
            Assert.False(Spell.Check(it, "cassa1x"));
            Assert.Contains("ciao", Spell.Suggest(it, "ciaoo"));
        }

        [Fact]
        public void TheBodyBoxMarksMisspeltWordsAndSwitchesLanguage()
        {
            TestEnv.NewDataDir();
            using (var box = new SpellTextBox { Multiline = true })
            {
                box.Text = "a good hosue\r\ngiornata";
                box.Language = "en_US";
                box.Checking = true;
                // Errors are listed in text order. Under English the Italian word is also flagged.
                Assert.Equal(new[] { "hosue", "giornata" }, box.Errors.Select(e => box.Text.Substring(e.Start, e.Length)));
                box.Language = "it_IT";
                // Switching the language checks the text again: the English misspelling stays
                // flagged and the Italian word is no longer an error.
                Assert.Contains("hosue", box.Errors.Select(e => box.Text.Substring(e.Start, e.Length)));
                Assert.DoesNotContain("giornata", box.Errors.Select(e => box.Text.Substring(e.Start, e.Length)));
                box.Checking = false;
                // Turning checking off clears every mark.
                Assert.Empty(box.Errors);
            }
        }
    }
}
