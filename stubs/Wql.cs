// Part of the stand-in CIM provider: the WQL WHERE clauses IntelNetWMIQuery writes. A condition is
// prop op 'value' with =, != or LIKE (% and _), conditions join with AND and OR (AND binds tighter)
// and may be grouped in parentheses; \\ and \' escape inside a value. Values compare as text, ignoring case.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Management.Infrastructure;

namespace ObvaLin.Stubs
{
    /// <summary>
    /// Turns a WHERE clause into a predicate over CimInstance. Tokens splits the text first, then
    /// Or, And and Condition descend recursively and share one advancing position. Parse throws if
    /// any token is left unread.
    /// </summary>
    internal static class Wql
    {
        internal static Func<CimInstance, bool> Parse(string where)
        {
            List<string> tokens = Tokens(where);
            int position = 0;
            Func<CimInstance, bool> condition = Or(tokens, ref position);
            if (position != tokens.Count)
                throw new InvalidOperationException("Invalid query near: " + tokens[position]);
            return condition;
        }

        private static Func<CimInstance, bool> Or(List<string> tokens, ref int position)
        {
            Func<CimInstance, bool> left = And(tokens, ref position);
            while (Next(tokens, position, "OR"))
            {
                position++;
                Func<CimInstance, bool> first = left, second = And(tokens, ref position);
                left = i => first(i) || second(i);
            }
            return left;
        }

        private static Func<CimInstance, bool> And(List<string> tokens, ref int position)
        {
            Func<CimInstance, bool> left = Condition(tokens, ref position);
            while (Next(tokens, position, "AND"))
            {
                position++;
                Func<CimInstance, bool> first = left, second = Condition(tokens, ref position);
                left = i => first(i) && second(i);
            }
            return left;
        }

        private static Func<CimInstance, bool> Condition(List<string> tokens, ref int position)
        {
            if (Next(tokens, position, "("))
            {
                position++;
                Func<CimInstance, bool> group = Or(tokens, ref position);
                if (!Next(tokens, position++, ")"))
                    throw new InvalidOperationException("Invalid query: ) expected");
                return group;
            }
            if (position + 3 > tokens.Count)
                throw new InvalidOperationException("Invalid query: condition expected");
            string property = tokens[position], op = tokens[position + 1].ToUpperInvariant(), value = tokens[position + 2];
            position += 3;
            if (!value.StartsWith("'"))
                throw new InvalidOperationException("Invalid query: value expected after " + property);
            value = value.Substring(1);

            Func<string, bool> test;
            // Every value is compared as text here, unlike WMI, which compares numeric properties
            // as numbers. Operators that WQL accepts, such as <, >, IS and NOT, are rejected with
            // an exception in this stub.
            if (op == "=")
                test = text => text.Equals(value, StringComparison.OrdinalIgnoreCase);
            else if (op == "!=" || op == "<>")
                test = text => !text.Equals(value, StringComparison.OrdinalIgnoreCase);
            else if (op == "LIKE")
            {
                // Regex.Escape makes square brackets match literally here, whereas WQL LIKE treats
                // [ ] as a character set.
                Regex pattern = new Regex("^" + Regex.Escape(value).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                test = text => pattern.IsMatch(text);
            }
            else
                throw new InvalidOperationException("Invalid query: unknown operator " + op);

            return instance =>
            {
                CimProperty found = instance.CimInstanceProperties[property];
                if (found == null)
                    throw new InvalidOperationException("Invalid query: " + instance.CimSystemProperties.ClassName + " has no property " + property);
                return found.Value != null && test(CimValue.Text(found.Value));
            };
        }

        private static bool Next(List<string> tokens, int position, string word)
        {
            return position < tokens.Count && tokens[position].Equals(word, StringComparison.OrdinalIgnoreCase);
        }

        // Words, operators and parentheses; a quoted value becomes ' followed by its unescaped text.
        private static List<string> Tokens(string where)
        {
            List<string> tokens = new List<string>();
            for (int i = 0; i < where.Length;)
            {
                char c = where[i];
                if (char.IsWhiteSpace(c))
                {
                    i++;
                }
                else if (c == '\'')
                {
                    StringBuilder value = new StringBuilder("'");
                    for (i++; i < where.Length && where[i] != '\''; i++)
                    {
                        if (where[i] == '\\' && i + 1 < where.Length)
                            i++;
                        value.Append(where[i]);
                    }
                    if (i++ >= where.Length)
                        throw new InvalidOperationException("Invalid query: unclosed value");
                    tokens.Add(value.ToString());
                }
                else if (c == '(' || c == ')' || c == '=')
                {
                    tokens.Add(c.ToString());
                    i++;
                }
                else if (i + 1 < where.Length && (where.Substring(i, 2) == "!=" || where.Substring(i, 2) == "<>"))
                {
                    tokens.Add(where.Substring(i, 2));
                    i += 2;
                }
                else
                {
                    int start = i;
                    while (i < where.Length && (char.IsLetterOrDigit(where[i]) || where[i] == '_'))
                        i++;
                    if (i == start)
                        throw new InvalidOperationException("Invalid query near: " + where.Substring(i));
                    tokens.Add(where.Substring(start, i - start));
                }
            }
            return tokens;
        }
    }
}
