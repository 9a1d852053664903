using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Matahari
{
    /// <summary>One rule: conditions on an article and the action taken when they match.</summary>
    public class Rule
    {
        public string Name = "";
        public bool Enabled = true;
        public string Groups = "";          // patterns, see Rules.GroupMatches; "" = all groups
        public bool MatchAll = true;
        public List<RuleCond> Conds = new List<RuleCond>();
        public RuleAction Action;
        public int Score;

        public bool NeedsBody => Conds.Any(c => c.Field == RuleField.Body);

        public Rule Clone()
        {
            var r = (Rule)MemberwiseClone();
            r.Conds = Conds.Select(c => new RuleCond { Field = c.Field, Op = c.Op, Value = c.Value }).ToList();
            return r;
        }
    }

    /// <summary>One condition: a field, an operator and the value it is compared with.</summary>
    public class RuleCond
    {
        public RuleField Field;
        public RuleOp Op;
        public string Value = "";

        Regex rx; string rxFor;

        /// <summary>Age, lines and size compare as numbers.</summary>
        public bool Numeric => Field == RuleField.AgeDays || Field == RuleField.Lines || Field == RuleField.SizeKB;

        /// <summary>The value as a case-insensitive pattern, built once per value. A bad pattern
        /// throws ArgumentException.</summary>
        public Regex Rx
        {
            get
            {
                if (rx == null || rxFor != Value)
                {
                    rx = new Regex(Value ?? "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
                    rxFor = Value;
                }
                return rx;
            }
        }

        /// <summary>Null when the value fits the field and operator, else why not.</summary>
        public string Check()
        {
            string v = (Value ?? "").Trim();
            if (Numeric)
                return v.Length == 0 || double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                    || double.TryParse(v, out _) ? null : Lang.T("msg_badnumber");
            if (Op == RuleOp.Regex)
                try { var _ = Rx; } catch (ArgumentException e) { return e.Message; }
            return null;
        }
    }
}
