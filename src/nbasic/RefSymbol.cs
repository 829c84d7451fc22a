/*
 * RefSymbol records one symbol reference: its name, kind, scope level, optional type, current
 * location and Const/Shared/Private flags. findName searches a list of them by name, and the
 * Serializable attribute lets BinaryFormatter write it.
 */
using System;
using System.Collections.Generic;

namespace nbasic
{
	/// <summary>
	/// シンボルの参照クラス
	/// </summary>
	[Serializable]
	public class RefSymbol
	{
		public string name;					// 名前
		public RefSymbolType symType; 
		public Type classType;				// argv / structのみ使用。Void型も有。
		public int level;					// ローカル変数 / Stuct のみ使用。。
		public int location;				// 現在位置（実行時に変化する値）
		public bool Const;					// Const設定か
		public bool Shared;					// Shared設定か。
											// * true の場合、ブロック入出時でフレームを更新しない。
											// * l2変数(Shared設定) と l1変数(非Shared設定)は名前が重複しないこと。
		public bool Private;				// プライベート設定かどうか


		/// <summary>
		/// Note the parameter order: level comes before the Type, unlike the field order.
		/// </summary>
		public RefSymbol(string name, RefSymbolType stype, int level, Type otype, int loc, bool Const, bool Shared, bool Private)
		{
			this.name = name;
			this.symType = stype;
			this.level = level;
			this.classType = otype;
			this.location = loc;
			this.Const = Const;
			this.Shared = Shared;
			this.Private = Private;
		}

		/// <summary>
		/// デバッグ出力用のメソッド
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			string scope = "";
			// Const is shown only for a non-Shared constant; a Shared constant prints an empty
			// scope.
			if (Const && !Shared)
				scope = "Const";
			return string.Format(" {5} {1} {0}  level={2} classType={3} location={4} \n", name, symType, level, classType, location, scope);
		}


		/// <summary>
		/// Linear, case-sensitive search that returns the index of the first symbol with that name,
		/// or -1 for no match or an empty list, so duplicates after the first are never found.
		/// </summary>
		public static int findName(List<RefSymbol> symbolList, string name)
		{
			int result = -1;
			for (int i = 0; i < symbolList.Count; i++)
			{
				if (symbolList[i].name == name)
				{
					result = i;
					break;
				}
			}
			return result;
		}




	}
}
