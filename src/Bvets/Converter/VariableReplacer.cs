/*
 * Expands $ expressions in script text: $sub(n) inserts stored variable n, $rnd(a;b) a random
 * integer from a to b, and $chr(n) the character with code n. Replace scans for each '$', takes
 * the name up to the next '(' and the arguments up to its matching ')' through BracketFinder and
 * Method, and copies all other text unchanged. The argument Method shares this replacer, so nested
 * expressions expand first.
 */
using System;
using Microsoft.VisualBasic;

namespace Evtarel.Bvets.Converter
{
    public class VariableReplacer
    {
        public const int COUNT = 256;
        private string[] var = new string[COUNT];
        /// <summary>
        /// Shared by all instances and seeded with 0, so $rnd results repeat from run to run.
        /// </summary>
        public static Random Rand = new Random(0);

        public string Replace(string str)
        {
            string s = "";

            int nFrom = 0;
            while (true)
            {
                int nIndex = str.IndexOf("$", nFrom);
                if (nIndex < 0)
                {
                    s += str.Substring(nFrom);
                    break;
                }

                int nIndex1 = 0;
                int i = BracketFinder.findBracket(str, nIndex + 1, ref nIndex1);
                if (i >= 0)
                {
                    Method method = new Method(this);
                    method.MethodName = str.Substring(nIndex + 1, nIndex1 - nIndex - 1).TrimEnd().ToLower();
                    method.ParseParams(str.Substring(nIndex1 + 1, i - nIndex1 - 1));

                    s += str.Substring(nFrom, nIndex - nFrom);
                    switch (method.MethodName)
                    {
                        /*
                            $RND(@@)            指定された範囲内の乱数を返します。
                            $CHR(@)               指定された文字コードを返します。
                        */
                        case "sub":
                            // Val reads the leading number of the argument, e.g. "12abc" gives 12;
                            // an unset slot adds nothing because concatenating null adds an empty
                            // string.
                            s += var[(int)Microsoft.VisualBasic.Conversion.Val(method.Params[0])];
                            nFrom = i + 1;
                            break;
                        case "rnd":
                            int start = (int)Microsoft.VisualBasic.Conversion.Val(method.Params[0]);
                            int end = (int)Microsoft.VisualBasic.Conversion.Val(method.Params[1]);
                            // e.g. $rnd(1;6) computes Floor(NextDouble() * 6) + 1, a value from 1
                            // to 6.
                            int rand = (int)System.Math.Floor(Rand.NextDouble() * (end - start + 1)) + start;
                            s += rand.ToString();
                            nFrom = i + 1;
                            break;
                        case "chr":
                            s += ((char)(int)Conversion.Val(method.Params[0])).ToString();
                            nFrom = i + 1;
                            break;
                        default:
                            // Unknown names keep the '$' and resume scanning just after it, so the
                            // name and parentheses are copied as text.
                            s += str.Substring(nIndex, 1);
                            nFrom = nIndex + 1;
                            break;
                    }
                }
                else
                {
                    // With no parenthesis pair after it, the '$' is copied as plain text.
                    s += str.Substring(nFrom, nIndex - nFrom + 1);
                    nFrom = nIndex + 1;
                }
            }

            return s;
        }

        public string[] Variable
        {
            get { return var; }
        }
    }
}
