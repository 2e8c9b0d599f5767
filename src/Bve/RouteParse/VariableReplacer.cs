/*
 * Expands $name(...) calls in text. $sub reads one of 256 string slots, $rnd draws from a Random
 * shared by all instances, and $chr turns a character code into text.
 */
namespace Evtarel.Bve.RouteParse
{
	/// <summary>
	/// 変数を置換したりする。
	/// </summary>
	public class VariableReplacer
	{
      /// <summary>
      /// バッファの数
      /// </summary>
      public const int COUNT = 256;
      private string[] var = new string[VariableReplacer.COUNT];
      private static System.Random random = new System.Random();

      /// <summary>
      /// Strに含まれている変数を置換して返す。
      /// </summary>
      /// <param name="str">置換前の文字列</param>
      /// <returns>置換された文字列</returns>
      public string Replace(string str)
      {
         string s = "";
         int p = 0;
         while (true)
         {
            int i = str.IndexOf("$", p);
            if (i < 0)
            {
               s += str.Substring(p);
               break;
            }
            else
            {
               int b = 0;
               // Finds the first '(' after the '$' and its matching ')'; the name is the text
               // between the '$' and that '('.
               int bi = BracketFinder.findBracket(str, i + 1, ref b);
               if (bi >= 0)
               {
                  Method m = new Method(this);
                  m.MethodName = str.Substring(i + 1, b - i - 1).TrimEnd().ToLower();
                  // The parameters are parsed by a Method bound to this replacer, so a call nested
                  // inside them, as in $sub($rnd(0;1)), is expanded before the outer call uses it.
                  m.ParseParams(str.Substring(b + 1, bi - b - 1));

                  s += str.Substring(p, i - p);

                  switch (m.MethodName)
                  {
                     case "sub":
                        // An index that is not numeric or lies outside 0 to 255 throws. An unset
                        // slot is null and adds nothing to s.
                        s += this.var[int.Parse(m.Params[0])];
                        p = bi + 1;
                        continue; // 次の$を探しに切り替え
                     case "rnd":
                        int start = int.Parse(m.Params[0]);
                        int end = int.Parse(m.Params[1]);
                        // The upper bound is passed as end + 1, so end is included. For example,
                        // $rnd(1;3) yields 1, 2 or 3.
                        int rand = random.Next(start, end + 1);

                        s += rand.ToString();
                        p = bi + 1;
                        continue;
                     case "chr":
                        // The parameter is a character code, so $chr(65) gives A.
                        s += ((char)int.Parse(m.Params[0])).ToString();
                        p = bi + 1;
                        continue;
                  }

                  // An unknown name keeps the '$' and resumes right after it, so the rest of the
                  // call is copied as plain text.
                  s += str.Substring(i, 1);
                  p = i + 1;
               }
               else
               {
                  // With no matching bracket, the text up to and including the '$' is copied
                  // unchanged.
                  s += str.Substring(p, i - p + 1);
                  p = i + 1;
               }
            }
         }
         return s;
      }

      /// <summary>
      /// 変数
      /// </summary>
      public string[] Variable
      {
         get
         {
            return this.var;
         }
      }
   }
}
