namespace Evtarel.Bve.RouteParse
{
   using System.Collections.Generic;

   /// <summary>
	/// パラメータリスト
	/// </summary>
   public class ParameterList : List<string>
   {
      private VariableReplacer var;

      /// <summary>
      /// 指定した文字列をコレクションの末尾に追加する。
      /// </summary>
      /// <param name="s">追加する文字列</param>
      public new void Add(string s)
      {
         base.Add(this.var.Replace(s.Trim()));
      }

      /// <summary>
      /// インスタンスを初期化する。
      /// </summary>
      /// <param name="vr">VariableReplacer</param>
      public ParameterList(VariableReplacer vr)
      {
         this.var = vr;
      }

      /// <summary>
		/// 指定したインデックスの要素を取得する。
		/// </summary>
		/// <param name="index">インデックス</param>
      public new string this[int index]
      {
         get
         {
            if (index >= this.Count)
               return string.Empty;
            else
               return base[index];
         }
      }
   }
}
