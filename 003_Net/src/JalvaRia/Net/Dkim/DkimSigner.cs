namespace JalvaRia.Net.Dkim
{
	using System;
	using System.Linq;
	using System.Text;
	using System.Security.Cryptography;

	using JalvaRia.Net.Data;
	using JalvaRia.Net.Mail;
	using JalvaRia.Net.Log;

	/// <summary>
	/// DkimSigner は、DKIM-Signature を設定するクラスです。
	/// </summary>
	public class DkimSigner
	{
		#region Sign - 実際の署名メソッドです。

		/// <summary>
		/// DKIMの署名を行います。署名が終わったあと、
		/// DKIM-Signatureのヘッダの文字列を返します。
		/// </summary>
		/// <param name="mailContent">
		/// メールのヘッダ部 [SMTP ENVELOPE 終了 DATA 終了文字まで]
		/// の間にヘッダをいれたボディ部[EOL → MIME_BMP → EOL →利用するボディ]までの情報
		/// </param>
		/// <param name="context">署名するときに必要となる情報です。</param>
		/// <returns>properties may change.署名したヘッダを返します。</returns>
		public string Sign(byte[] mailContent, DkimSignContext context)
		{
			// Initialize RSA signature hash.
			IRsaSignHashProvider rsaSha = null;

			// The finally block clears the provider whether signing succeeds or throws.
			try
			{
				// ログの開始
				context.LogBuilder.Write("署名の開始");

				// ドメインキー
				context.LogBuilder.Write(context.Dkim.ToDkimHeaderString());

				// 引数例外
				if (StringUtils.IsNullOrBlank(context.Dkim.Selector)
					|| StringUtils.IsNullOrBlank(context.Dkim.Domain)
					|| StringUtils.IsNullOrBlank(context.PrivateKey))
				{
					// A blank private key is rejected here too, even though the message names only
					// the domain and selector.
					throw new ArgumentException("ドメインかセレクタが入力されていません。");
				}

				// Mail information log.
				context.LogBuilder.Write(@"メールの情報(length[{0}]メール本体となる文字列部分)::", new object[] { mailContent.Length });

				// mail instance.
				MailParser parser = new MailParser();

				// BodyDataSource and Headers below are only filled after this Load call.
				parser.Load(mailContent);

				// ボディ部の先頭から算出されたハッシュ値の作成
				context.LogBuilder.Write(@"ボディのハッシュ値生成");

				// bh キーの取得
				context.Dkim.BodyHash = DkimCanonicalizer.ComputeBodyHash(
					parser.BodyDataSource,
					context.Dkim.SignLength, // l=署名対象バイト数
					context.Dkim.HashAlgorithm, // a=sha-1, sha256
					context.Dkim.BodyCanonAlgorithms); // Body

				// ボディのハッシュ値
				context.LogBuilder.Write(context.Dkim.BodyHash);

				// 署名対象データの作成開始
				context.LogBuilder.Write("DKIM署名のデータ");

				// DKIM Header の簡易正規化
				byte[] parsedValue = MakeCanonDkimHeader(
					parser.Headers.GetBytes(), context.Dkim);

				// データの表示
				context.LogBuilder.Write(Encoding.UTF8.GetString(parsedValue, 0, parsedValue.Length));

				// データの表示
				context.LogBuilder.Write("データの生成の終了");

				//------------
				// メッセージヘッダに対して署名作成
				rsaSha = new RsaSignHashPInvokeProvider();

				// HASHアルゴリズムを指定
				rsaSha.Algorithm = context.Dkim.HashAlgorithm;

				// 開始
				context.LogBuilder.Write("秘密鍵の復元開始");

				// Signature stays empty until after signing, so the signed copy of the header
				// carries an empty b=.
				rsaSha.Init(true, context.PrivateKey);

				// 開始
				context.LogBuilder.Write("ダイジェスト化開始");
				// The header bytes are given to the provider in one call, so they must be complete
				// before this point.
				rsaSha.BlockUpdate(parsedValue, 0, parsedValue.Length);

				// 終了
				context.LogBuilder.Write("ダイジェスト化終了");

				// 取得した byte[]をstring型としてHEADERに追加する
				byte[] signValue = rsaSha.GenerateSignature();

				// The provider's output is reversed before encoding; this byte order is the one
				// written into b=.
				Array.Reverse(signValue);

				// The header is rebuilt below with this signature; a second Sign call on the same
				// context would sign the old b= unless Signature is cleared first.
				context.Dkim.Signature = Convert.ToBase64String(signValue);

				//------------
				// ヘッダにDKIM-Signatureをつける。
				string resultValue = context.Dkim.ToDkimHeaderString();

				// 出来上がった b= のデータ
				context.LogBuilder.Write(resultValue);

				return resultValue;
			}
			catch (Exception ex)
			{
				// エラーの記録
				context.LogBuilder.Write(StringTable.bfd(13434), new object[] { ex.Message });
				// The error is logged before being rethrown to the caller.
				throw ex;
			}
			finally
			{
				// 署名プロバイダの解放
				if (rsaSha != null)
				{
					// Clear is called once and the reference dropped so the provider is not used
					// again.
					rsaSha.Clear();
					rsaSha = null;
				}
			}
		}
		#endregion

		#region MakeCanonDkimHeader - DKIM Header の正規化を行います。

		/// <summary>
		/// Dkim header の正規化を行います。
		/// </summary>
		/// <param name="headerData">ヘッダ部</param>
		/// <param name="dkimConfiguration">DKIMヘッダ部の設定情報</param>
		/// <returns>Dkim header の正規化部</returns>
		byte[] MakeCanonDkimHeader(byte[] headerData, DkimConfiguration dkimConfiguration)
		{
			// parsedValue に処理データ
			return ((BytesReader)DkimCanonicalizer.CanonicalizeSignedHeader(dkimConfiguration, headerData)).PeekToEnd();
		}
		#endregion MakeCanonDkimHeader
	}
}
