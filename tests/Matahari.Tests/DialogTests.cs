using System.Linq;
using System.Windows.Forms;
using Matahari;
using Xunit;
using static Matahari.Tests.MainWindowTests;

namespace Matahari.Tests
{
    /// <summary>The settings dialogs, filled in and confirmed with their own OK button.</summary>
    public class DialogTests
    {
        /// <summary>
        /// This clicks the dialog's own OK button, so Accept runs exactly as it does for a user.
        /// </summary>
        static void Ok(Form d) => AllControls(d).OfType<Button>().Single(b => b.Text == Lang.T("btn_ok")).PerformClick();

        /// <summary>
        /// Showing and pumping messages creates the handles and runs Load before the test touches
        /// the controls.
        /// </summary>
        static T Shown<T>(T d) where T : Form { d.Show(); Application.DoEvents(); return d; }

        [Fact]
        public void ANewServerIsSavedAndABadPortIsNotTaken()
        {
            TestEnv.NewDataDir();
            using (var d = Shown(new ServersDialog()))
            {
                AllControls(d).OfType<Button>().Single(b => b.Text == Lang.T("btn_new")).PerformClick();
                Application.DoEvents();
                // The text boxes are taken in order: name, host, port.
                var boxes = AllControls(d).OfType<GroupBox>().Single().Controls.OfType<TextBox>().ToList();
                boxes[0].Text = "Local news";
                boxes[1].Text = "127.0.0.1";
                // 99999 is above the port range. The dialog still closes with OK, and the port
                // stays 119.
                boxes[2].Text = "99999";                    // not a port
                Ok(d);
                Assert.Equal(DialogResult.OK, d.DialogResult);
            }
            var s = Cfg.Servers.Single();
            Assert.Equal("127.0.0.1", s.Host);
            Assert.Equal(119, s.Port);
            // The login details go through a save and a load, so the password must come back
            // intact.
            s.Login = true; s.User = "u"; s.Password = "pw";
            Cfg.Save();
            Cfg.Load();
            Assert.Equal("Local news", Cfg.Servers[0].Name);
            Assert.Equal("pw", Cfg.Servers[0].Password);
        }

        [Fact]
        public void OptionsChangeTheLanguageAndThemeAndSurviveARestart()
        {
            TestEnv.NewDataDir();
            using (var d = Shown(new OptionsDialog(0)))
            {
                var combos = AllControls(d).OfType<ComboBox>().ToList();
                // The test expects index 1 to be Italian in the language list and dark in the
                // theme list.
                combos.Single(c => c.Items.Contains("Italiano")).SelectedIndex = 1;
                combos.Single(c => c.Items.Contains(Lang.T("theme_dark"))).SelectedIndex = 1;
                Ok(d);
            }
            Assert.Equal("it", Lang.Current);
            Cfg.Save();
            Cfg.Load();
            Assert.Equal("it", Cfg.Language);
            Assert.True(Cfg.Dark);
            // Theme and language are global, so they are set back to light and English for the
            // tests that follow.
            Theme.Set(Cfg.Dark);
            Assert.Same(Palette.Dark, Theme.P);
            Theme.Set(false);
            Lang.Set("en");
        }

        [Fact]
        public void GroupPropertiesAreKeptForTheGroup()
        {
            TestEnv.NewDataDir();
            var gi = new GroupInfo { ServerId = "s1", Name = "test.matahari" };
            Cfg.Groups.Add(gi);
            using (var d = Shown(new GroupPropsDialog(gi)))
            {
                var nums = AllControls(d).OfType<NumericUpDown>().ToList();
                // The number fields come in creation order: header limit, read days, unread days.
                nums[0].Value = 250; nums[1].Value = 30; nums[2].Value = 60;
                Ok(d);
            }
            Cfg.Save();
            Cfg.Load();
            var g = Cfg.Groups.Single();
            Assert.Equal(250, g.HeaderLimit);
            Assert.Equal(30, g.PurgeReadDays);
            Assert.Equal(60, g.PurgeUnreadDays);
        }
        [Fact]
        public void TheRulesListMovesARuleAndSavesTheOrder()
        {
            TestEnv.NewDataDir();
            Rules.All = new System.Collections.Generic.List<Rule> { new Rule { Name = "first" }, new Rule { Name = "second" } };
            // Each rule's condition carries its own name, so the test can see that a condition
            // moves with its rule.
            foreach (var r in Rules.All) r.Conds.Add(new RuleCond { Field = RuleField.Subject, Op = RuleOp.Contains, Value = r.Name });
            bool applied = false;
            using (var d = Shown(new RulesForm(r => "", () => applied = true, null)))
            {
                // Focusing the second row and pressing Up moves it to the top.
                AllControls(d).OfType<GridList>().Single().FocusedRow = 1;
                AllControls(d).OfType<Button>().Single(b => b.Text == Lang.T("btn_up")).PerformClick();
                AllControls(d).OfType<Button>().Single(b => b.Text == Lang.T("btn_applynow")).PerformClick();
                Assert.True(applied);
                Ok(d);
            }
            // Loading from disk checks the saved order, not just the list in memory.
            Rules.Load();
            Assert.Equal(new[] { "second", "first" }, Rules.All.Select(r => r.Name));
            Assert.Equal("second", Rules.All[0].Conds.Single().Value);
        }
    }
}
