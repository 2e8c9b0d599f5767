namespace Evtarel.Bve.RouteParse
{
	/// <summary>
	/// (,)の対応を取って始まりの())Index値を返します。
	/// </summary>
	public class BracketFinder
	{
		/// <summary>
		/// )の対応となる(の位置を返します。
		/// </summary>
		/// <param name="text">返された位置が含まれる文字列</param>
		/// <param name="start">早送り開始位置(例であれば0)</param>
		/// <returns>対応する)の位置</returns>
		public static int findBracket(string text, int start)
		{
			int stop = 0;

			return findBracket(text, start, ref stop);
		}

		/// <summary>
		/// (,)の対応を取って始まり,終わりの())Index値を返します。
		/// </summary>
		/// <param name="text">対応する()が含まれる文字列</param>
		/// <param name="start">早送り開始位置(例であれば0)</param>
		/// <param name="indexOfFirst">始まりの)の位置参照変数</param>
		/// <returns>終わり)の位置</returns>
		public static int findBracket(string text, int start, ref int indexOfFirst)
		{
			int loc = start;
			int depth = 0; // 括弧の数

			// char List
			char[] brackets = new char[] { ')', '(' };

			while (true)
			{
				// ()の位置を探す...
				loc = text.IndexOfAny(brackets, loc);

				// 見つからなければ強制終了。
				if (loc == -1) return loc;
				
				switch (text.Substring(loc, 1))
				{
					case ")":
						--depth;
						break;

					case "(":
						// ()が対応していないなら強制終了。
						//
						//For example.
						// Notch(1, 2, 3, +(4-3)/6, -2)
						//           ...^ 終わりの)を見つけた.

						if (depth == 0)
						{
							// 始まりの()の位置
							indexOfFirst = loc;
						}

						depth++;
                  break;
				}

				// Depth returns to zero only when the outermost bracket closes, so inner pairs are
				// skipped. For example, "f(a(b))" gives 6.
				if (depth == 0)
            {
               // せーふ!!
               break;
				}

				++loc;
			}

			return loc;
		}
	}
}
