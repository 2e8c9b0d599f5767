/*
 * Parses one statement into a list of Method objects, splitting at '(', '.', space and '='. Every
 * method shares one VariableReplacer. For example, a.b(1;2)=3 gives a; then b with parameters 1
 * and 2; then an = method with parameter 3.
 */
using System.Collections.Generic;

namespace Evtarel.Bve.RouteParse
{
	/// <summary>
	/// Statementを表し、Methodのコレクションを持つ。また、各Methodのパラメータなど
	/// の変数の置換ができる。Parse()で分析できる。ルート・車両ファイル解析に必須。
	/// </summary>
	public class Statement : List<Method>
	{
      private char[] anyOf = new char[] { '(', '.', ' ', '=' };
      private string m_statement = string.Empty;
      private VariableReplacer var;

      /// <summary>
      /// インスタンスを初期化する。
      /// </summary>
      /// <param name="vr">VariableReplacer</param>
      public Statement(VariableReplacer vr)
      {
         this.var = vr;
      }

      /// <summary>
      /// 元となったstatementのString.
      /// </summary>
      public string StatementString
      {
         get
         {
            return this.m_statement;
         }
      }

      /// <summary>
		/// 分析してMethodのコレクションを作成する。Lowerで設定される。
		/// </summary>
		public void Parse(string statement)
      {
         this.m_statement = statement;
			Method method;

			// Each pass takes the name up to the first separator. The text that follows decides
			// whether the loop continues on the rest or stops.
			while (true)
			{
				// 次の区切り文字を探す。
				int index = statement.IndexOfAny(this.anyOf);

				// ------------ 新たなインスタンスを生成するのはここで良い。
				method = new Method(this.var);

				// 分析
				// メソッド名(;で区切られたパラメータ1;パラメータ2...).次のメソッド名(...)
				// メソッド名= 代入値
				//
				// メソッド名 パラメータ .次のメソッド名が存在しない！

				// 区切りが見つからない。もしあるなら、終わった後.次のメソッド...を探す。
				if (index == -1)
				{
					method.MethodName = statement.ToLower();
					this.Add(method);
					break;
				}

				// 区切りが存在する。
				method.MethodName = statement.Substring(0, index).ToLower();
				string element = statement.Substring(index);
               
            
				// 単なる.区切り。パラメータ無し
				if (element.Substring(0, 1) == ".")
				{
					this.Add(method);

					statement = element.Substring(1).TrimStart();
					continue;
				}

				// (区切り
				element = element.TrimStart();
				// Trailing spaces end the statement.
				if (element.Length == 0)
				{
					if (method.MethodName != string.Empty) this.Add(method);
					return;
				}
				switch (element.Substring(0, 1))
				{
					// =代入値
					case "=":
						// The name before '=' becomes its own method, and the = method then holds
						// the assigned value as its parameters. An empty name, such as the one
						// left by the space prefix below, adds nothing.
						if (method.MethodName != string.Empty)
						{
							this.Add(method);
							method = new Method(this.var);
						}

						method.MethodName = "=";
						method.ParseParams(element.Substring(1));
						this.Add(method);
						return;

					// (パラメータ)
					case "(":

						// (が(でないか検査する。パラメータの中に(が存在する以上有り得る。)
						// 対象となるものは"(", ")"
						int loc = BracketFinder.findBracket(element, 0);

						// ()が対応していない。強制終了
						if (loc == -1)
						{
							method.ParseParams(element.Substring(1));
							this.Add(method);
                     return;
						}

						// ()間をパラメータとして解析。
						method.ParseParams(element.Substring(1, loc - 1));
						this.Add(method);

						// これ以降に格納するメソッドが無ければ終了。
						if (loc == element.Length - 1) return;

						// ()の次に.が来たら、次のメソッド名に行く。
						if (element.Substring(loc + 1, 1) == ".")
						{
							statement = element.Substring(loc + 2).TrimStart();
						}
						else
						{
                     // The added space makes the next pass find a separator at index 0, which
                     // gives an empty name. The trimmed text is then handled as '=', '(' or plain
                     // parameters; in a.b(1;2)=3 this step produces the = method.
                     statement = " " + element.Substring(loc + 1);
                  }
						continue;

					// それ以外。パラメータ無し。
					default:
						// Everything after the name and space becomes parameters, including any
						// later '.' or '('.
						method.ParseParams(element);
						this.Add(method);
						return;
				}
			}
		}
	}
}
