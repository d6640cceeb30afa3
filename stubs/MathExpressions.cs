// Stand-in for the host application's expression library and its model-name matching; the
// evaluation is handed on to System.Data.DataTable.Compute.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DRAVEVIO.Robotics.Math
{
    public class MathExpression
    {
        private readonly string _text;

        public MathExpression(string text)
        {
            _text = text;
        }

        /// <summary>
        /// A plain value: a number, or text without an operator.
        /// </summary>
        public bool IsSimple =>
            double.TryParse(_text, NumberStyles.Float, CultureInfo.InvariantCulture, out _) || _text.IndexOfAny("+-*/%()".ToCharArray()) < 0;

        public bool IsValid
        {
            get
            {
                try
                {
                    Evaluate();
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        public double Evaluate() => Convert.ToDouble(new DataTable().Compute(_text, null), CultureInfo.InvariantCulture);
    }

    public class LogicExpression
    {
        private readonly string _text;
        private readonly bool _ignoreCase;

        public LogicExpression(string text, bool ignoreCase)
        {
            _text = text;
            _ignoreCase = ignoreCase;
        }

        public bool Evaluate() => Convert.ToBoolean(new DataTable { CaseSensitive = !_ignoreCase }.Compute(_text, null));
    }
}

namespace RobotStudio.Services.Configuration
{
    public static class RegexHelper
    {
        /// <summary>
        /// Matches the pattern against the whole name; the named groups become the replacements.
        /// </summary>
        public static bool Match(string pattern, string name, out Dictionary<string, string> replacements)
        {
            var regex = new Regex("^(?:" + pattern + ")$");
            var match = regex.Match(name ?? "");
            replacements = match.Success
                ? regex.GetGroupNames().Where(g => !int.TryParse(g, out _)).ToDictionary(g => g, g => match.Groups[g].Value)
                : null;
            return match.Success;
        }
    }
}
