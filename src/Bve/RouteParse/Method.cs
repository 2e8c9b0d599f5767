/*
 * Represents one method of a statement: a name that Statement stores in lower case, plus a
 * ParameterList filled by ParseParams.
 */
namespace Evtarel.Bve.RouteParse
{
	/// <summary>
	/// Statementに含まれるMethodを表します。
	/// Method名、パラメータが取れます。
	/// </summary>

	public class Method
	{
		private ParameterList m_params;
		private string m_name = "";
      private char[] m_separators = new char[] { ';', '(' };

      /// <summary>
      /// インスタンスを初期化する。
      /// </summary>
      /// <param name="vr">VariableReplacer</param>
      public Method(VariableReplacer vr)
      {
         // Each parameter is trimmed and passed through this VariableReplacer as it is added.
         this.m_params = new ParameterList(vr);
      }

      /// <summary>
		/// メソッドの名前を取得、変更します。
		/// </summary>
		public string MethodName
		{
			get
			{
				return this.m_name;
			}

			set
			{
				this.m_name = value;
			}
		}

      /// <summary>
      /// Paramterの解析。
      /// </summary>
      /// <param name="s">パラメータが1つ前</param>
      public void ParseParams(string s)
      {
         // Splits s at ';' but jumps over each balanced bracket group, so 1;f(2;3);4 gives 1,
         // f(2;3) and 4. An unmatched '(' stops the scan, and the rest becomes the last parameter.
         // The final piece is always added, so an empty s yields one empty parameter.
         int prevLocation = 0;
         int location = 0;
         while (true)
         {
            location = s.IndexOfAny(this.m_separators, location);
            if (location == -1) break;
            if (s.Substring(location, 1) == "(")
            {
               int ret = BracketFinder.findBracket(s, location);
               if (ret == -1) break;
               location = ret + 1;
            }
            else
            {
               this.m_params.Add(s.Substring(prevLocation, location - prevLocation));
               location++;
               prevLocation = location;
            }
         }
         this.m_params.Add(s.Substring(prevLocation, s.Length - prevLocation));
      }

      /// <summary>
      /// パラメータのリストを所得。
      /// </summary>
      public ParameterList Params
      {
         get
         {
            return this.m_params;
         }
      }
   }
}
