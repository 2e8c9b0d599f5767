/*
 * Splits one script statement into a chain of Method entries, each with a name and a
 * ParameterList. Statement.Parse walks the text, cutting a lowercased name at '(', '.', ' ' or
 * '=', and hands argument text to Method.ParseParams, which splits it at top-level ';' and uses
 * BracketFinder to skip nested parentheses. Each parameter is trimmed and passed through the
 * shared VariableReplacer as it is stored, so $ expressions expand during parsing.
 */
using System;
using System.Collections.Generic;

namespace Evtarel.Bvets.Converter
{
    public class Statement : List<Method>
    {
        char[] anyOf = new char[] { '(', '.', ' ', '=' };
        private string m_statement = string.Empty;
        private VariableReplacer var;

        public string StatementString
        {
            get { return m_statement; }
        }

        public Statement(VariableReplacer vr)
        {
            var = vr;
        }

        public void Parse(string statement)
        {
            m_statement = statement;
            // Each pass takes one name from the front of the remaining text; e.g.
            // "Sound.Load(a;b)" first cuts "sound" at the dot, then "load" with parameters "a" and
            // "b", and stops because the ')' is the last character.
            while (true)
            {
                int index = statement.IndexOfAny(anyOf);
                Method method = new Method(var);

                if (index == -1)
                {
                    method.MethodName = statement.ToLower();
                    Add(method);
                    return;
                }

                method.MethodName = statement.Substring(0, index).ToLower();
                string element = statement.Substring(index);
                // A dot ends a name that has no arguments, and parsing continues with the next
                // name in the chain.
                if (element.Substring(0, 1) == ".")
                {
                    Add(method);
                    statement = element.Substring(1).TrimStart();
                    continue;
                }

                element = element.TrimStart();
                // Trailing spaces end the statement.
                if (element.Length == 0)
                {
                    if (method.MethodName != string.Empty) Add(method);
                    return;
                }

                switch (element.Substring(0, 1))
                {
                    // '=' ends the statement: any pending name is stored first, then an entry
                    // named "=" takes all text after it as parameters, e.g. "x = 5" gives "x"
                    // followed by "=" with "5".
                    case "=":
                        if (method.MethodName != string.Empty)
                        {
                            Add(method);
                            method = new Method(var);
                        }
                        method.MethodName = "=";
                        method.ParseParams(element.Substring(1));
                        Add(method);
                        return;
                    case "(":
                        index = BracketFinder.findBracket(element, 0);
                        // Without a matching ')', all text after '(' becomes the arguments and the
                        // statement ends.
                        if (index == -1)
                        {
                            method.ParseParams(element.Substring(1));
                            Add(method);
                            return;
                        }
                        method.ParseParams(element.Substring(1, index - 1));
                        Add(method);
                        if (index == (element.Length - 1))
                        {
                            return;
                        }
                        // A dot after ')' continues the chain; any other text is re-parsed behind
                        // a leading space, so it is cut with an empty name in front of it.
                        if (element.Substring(index + 1, 1) == ".")
                        {
                            statement = element.Substring(index + 2).TrimStart();
                        }
                        else
                        {
                            statement = " " + element.Substring(index + 1);
                        }
                        continue;
                    default:
                        method.ParseParams(element);
                        Add(method);
                        return;
                }
            }
        }
    }

    public class Method
    {
        private string m_name = "";
        char[] m_separators = new char[] { ';', '(' };
        private ParameterList m_params;

        public string MethodName
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public Method(VariableReplacer vr)
        {
            m_params = new ParameterList(vr);
        }

        /// <summary>
        /// Splits at ';' outside parentheses: a '(' jumps past its matching ')', so "a;f(b;c)"
        /// gives "a" and "f(b;c)". If a '(' has no match, scanning stops and the rest becomes the
        /// last parameter.
        /// </summary>
        public void ParseParams(string s)
        {
            int nFrom = 0;
            int nIndex = 0;
            while ((nIndex = s.IndexOfAny(m_separators, nIndex)) != -1)
            {
                if (s.Substring(nIndex, 1) == "(")
                {
                    int closeIndex = BracketFinder.findBracket(s, nIndex);
                    if (closeIndex == -1) break;
                    nIndex = closeIndex + 1;
                }
                else
                {
                    m_params.Add(s.Substring(nFrom, nIndex - nFrom));
                    nIndex++;
                    nFrom = nIndex;
                }
            }
            // The tail after the last separator is always added, so empty input still yields one
            // empty parameter.
            m_params.Add(s.Substring(nFrom, s.Length - nFrom));
        }

        public ParameterList Params
        {
            get { return m_params; }
        }
    }

    public class ParameterList : List<string>
    {
        private VariableReplacer var;

        public new void Add(string s)
        {
            // Every stored parameter is trimmed and has its $ expressions expanded by the
            // VariableReplacer.
            base.Add(var.Replace(s.Trim()));
        }

        public new string this[int index]
        {
            get
            {
                // An index at or past the count returns an empty string instead of throwing, so
                // callers can read optional parameters directly.
                if (index >= base.Count) return string.Empty;
                return base[index];
            }
        }
        
        public ParameterList(VariableReplacer vr)
        {
            var = vr;
        }
    }
}
