/*
 * Checks how rule conditions match an article's fields, how a malformed condition is caught, and
 * how saved rules act on a group store. Art builds one fixed article and T tests a single
 * condition against it. The group-store test saves and reloads Rules.All before applying it, so
 * every checked effect comes from rules read back from disk.
 */
using System;
using System.Linq;
using Matahari;
using Xunit;

namespace Matahari.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// The article is ten days old, 40 lines long and 5 × 1024 bytes in size, and several of
        /// the conditions below are chosen around these numbers.
        /// </summary>
        static Article Art() => new Article { Num = 1, MsgId = "<m1@x>", Refs = "<r0@x>", From = "Spam King <king@spam.example>", Author = "Spam King",
                                              Subject = "Buy now", Lines = 40, Bytes = 5 * 1024, Date = DateTime.UtcNow.AddDays(-10) };

        static bool T(RuleField f, RuleOp op, string v, string group = "comp.test") =>
            Rules.Test(new RuleCond { Field = f, Op = op, Value = v }, Art(), group, null);

        [Fact]
        public void EachFieldAndOperatorMatchesAsTheRuleCodeSays()
        {
            Assert.True(T(RuleField.Author, RuleOp.Contains, "spam king"));
            // The Author field is expected to match the address with Is, ignoring case.
            Assert.True(T(RuleField.Author, RuleOp.Is, "KING@spam.example"));
            Assert.True(T(RuleField.Address, RuleOp.StartsWith, "king@"));
            Assert.True(T(RuleField.Subject, RuleOp.NotContains, "sale"));
            Assert.False(T(RuleField.Subject, RuleOp.NotContains, "buy"));
            Assert.True(T(RuleField.Subject, RuleOp.Regex, "^buy\\s+NOW$"));
            Assert.True(T(RuleField.Group, RuleOp.Is, "comp.test"));
            Assert.True(T(RuleField.MessageId, RuleOp.Contains, "m1@"));
            Assert.True(T(RuleField.References, RuleOp.Contains, "r0@"));
            Assert.True(T(RuleField.Lines, RuleOp.Greater, "30"));
            Assert.True(T(RuleField.Lines, RuleOp.Less, "41"));
            // 5 × 1024 bytes counts as 5 KB, so Is "5" matches.
            Assert.True(T(RuleField.SizeKB, RuleOp.Is, "5"));
            // The article is ten days old, so an age of at least 9 days holds.
            Assert.True(T(RuleField.AgeDays, RuleOp.Contains, "9"));     // "at least"
            Assert.False(T(RuleField.Body, RuleOp.Contains, "x"));       // no body
        }

        [Fact]
        public void ABadRegexIsRefusedByCheckAndNeverMatches()
        {
            var c = new RuleCond { Field = RuleField.Subject, Op = RuleOp.Regex, Value = "([" };
            Assert.NotNull(c.Check());
            // A pattern that Check refuses still gives false in Test and does not throw.
            Assert.False(Rules.Test(c, Art(), "g", null));
            Assert.NotNull(new RuleCond { Field = RuleField.Lines, Op = RuleOp.Greater, Value = "lots" }.Check());
            // An empty value passes Check even on a numeric field, while a non-numeric value such
            // as "lots" is refused.
            Assert.Null(new RuleCond { Field = RuleField.Lines, Op = RuleOp.Greater, Value = "" }.Check());
        }

        [Fact]
        public void RulesApplyToAGroupAndSurviveARestart()
        {
            TestEnv.NewDataDir();
            var s = TestEnv.Server();
            var gi = new GroupInfo { ServerId = s.Id, Name = "comp.test" };
            var st = new GroupStore(s, gi);
            var a = Art();
            st.Add(new[] { a });
            // The rule built from the article is expected to be an Ignore rule on the Address
            // field, as the assertions after the reload show.
            var kill = Rules.FromArticle(a, "comp.*", true);
            var score = new Rule { Name = "long", Action = RuleAction.Score, Score = 5 };
            score.Conds.Add(new RuleCond { Field = RuleField.Lines, Op = RuleOp.Greater, Value = "10" });
            var other = new Rule { Name = "elsewhere", Groups = "alt.*", Action = RuleAction.Keep };
            other.Conds.Add(new RuleCond { Field = RuleField.Subject, Op = RuleOp.Contains, Value = "buy" });
            Rules.All = new[] { kill, score, other }.ToList();
            Rules.Save();
            Rules.Load();
            Assert.Equal(3, Rules.All.Count);
            Assert.Equal(RuleAction.Ignore, Rules.All[0].Action);
            Assert.Equal(RuleField.Address, Rules.All[0].Conds[0].Field);

            a.Flags = AF.Watch;
            // The single article in the store is the one counted as changed.
            Assert.Equal(1, Rules.Apply(st, st.Articles, false));
            // Ignoring the article also marks it read and clears Watch.
            Assert.True(a.Is(AF.Ignore) && a.Is(AF.Read) && !a.Is(AF.Watch));
            // The Keep rule is limited to alt.*, so it does not act on comp.test even though its
            // condition matches.
            Assert.False(a.Is(AF.Keep));
            Assert.Equal(5, a.Score);
            Assert.True(Rules.AnyScore);
        }

        [Fact]
        public void GroupPatternsHonourNegation()
        {
            // An empty pattern list matches any group.
            Assert.True(Rules.GroupMatches("", "any.group"));
            Assert.True(Rules.GroupMatches("comp.*, !comp.lang.*", "comp.os"));
            Assert.False(Rules.GroupMatches("comp.*, !comp.lang.*", "comp.lang.c"));
            // A list holding only a negation matches every group it does not exclude.
            Assert.True(Rules.GroupMatches("!alt.*", "comp.os"));
        }
    }
}
