/*
 * Finds the closing parenthesis that balances the first opening one at or after a start index,
 * scanning with IndexOfAny and a depth counter; the ref overload also reports where that opening
 * parenthesis was.
 */
using System;

namespace Evtarel.Bvets.Converter
{
    public class BracketFinder
    {
        public static int findBracket(string text, int start)
        {
            int stop = 0;
            return findBracket(text, start, ref stop);
        }

        public static int findBracket(string text, int start, ref int indexOfFirst)
        {
            int ret = start;
            int depth = 0;
            char[] brackets = new char[] { ')', '(' };
            while (true)
            {
                ret = text.IndexOfAny(brackets, ret);
                if (ret == -1) return ret;
                switch (text.Substring(ret, 1))
                {
                    case ")":
                        depth--;
                        break;
                    case "(":
                        if (depth == 0) indexOfFirst = ret;
                        depth++;
                        break;
                }
                // The loop stops once depth is back to zero, e.g. "f(a(b))" from 0 sets
                // indexOfFirst to 1 and returns 6; with no balancing parenthesis the result is -1.
                if (depth == 0) break;
                ret++;
            }
            return ret;
        }
    }
}
