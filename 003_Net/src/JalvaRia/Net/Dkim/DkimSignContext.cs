namespace JalvaRia.Net.Dkim
{
	using JalvaRia.Net.Log;

	/// <summary>
	/// DkimSigner.Sign で使用するコンテキスト クラスを表します。
	/// </summary>
	public class DkimSignContext
	{
		#region フィールド

		/// <summary>
		/// 秘密鍵
		/// </summary>
		string privateKey;

		#endregion フィールド

		#region コンストラクタ

		/// <summary>
		/// 新しい値でDkimSignContextクラスの新しいインスタンスを初期化する。
		/// </summary>
		/// <param name="dkim">dkimの詳細情報</param>
		/// <param name="privateKey">秘密鍵</param>
		public DkimSignContext(DkimConfiguration dkim, string privateKey)
		{
			// A null dkim is stored as given here; only the Dkim setter replaces null with a new
			// configuration.
			this.dkim = dkim;
			// The key is kept as given; PrivateKey returns empty for null, which Sign then
			// rejects.
			this.privateKey = privateKey;
		}

		#endregion コンストラクタ

		#region プロパティ


		/// <summary>
		/// ログを収集する箇所を取得します。
		/// 署名の過程をこちらに収集して、DkimSigner 側で残しておくことができます。
		/// </summary>
		public SimpleLogBuilder LogBuilder { get { return this.logBuilder; } }

		/// <summary>
		/// LogBuilder
		/// </summary>
		private SimpleLogBuilder logBuilder = new SimpleLogBuilder();

		/// <summary>
		/// DKIM のメイン情報を取得または設定します。
		/// </summary>
		public DkimConfiguration Dkim
		{
			get
			{
				return this.dkim;
			}
			set
			{
				// NULL チェック
				this.dkim = value ?? new DkimConfiguration();
			}
		}

		/// <summary>
		/// DkimConfiguration を一時的に取得します。
		/// </summary>
		DkimConfiguration dkim = new DkimConfiguration();

		/// <summary>
		/// 秘密鍵を取得または設定します。
		/// </summary>
		public string PrivateKey
		{
			// This never returns null, so callers can test for a blank key without a null check.
			get
			{
				return privateKey ?? string.Empty;
			}
			set
			{
				privateKey = value;
			}
		}

		#endregion プロパティ
	}
}
