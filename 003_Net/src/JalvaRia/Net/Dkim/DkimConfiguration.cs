namespace JalvaRia.Net.Dkim
{
	using System;
	using System.Linq;
	using System.Text;

	using JalvaRia.Net.Data;
	using JalvaRia.Net.Mail;

	/// <summary>
	/// DkimConfigurationは、DKIM (http://tools.ietf.org/html/rfc4871) のタグを管理するクラスです。
	/// </summary>
	public class DkimConfiguration
	{
		/// <summary>
		/// 取得可能なタグ名の配列
		/// </summary>
		public string[] TagNames
		{
			// A new array is built on each call, so callers may change it freely.
			get
			{
				// z= is not in this list even though the class keeps an ExtraTag.
				return new string[] { Name.Version, Name.A, Name.B, Name.C, Name.D, Name.H, Name.I, Name.L, Name.S, Name.Bh };
			}
		}

		#region 主要プロパティとフィールド

		/// <summary>
		/// TagValueCollection
		/// </summary>
		TagValueCollection tags = new TagValueCollection();

		/// <summary>
		/// v=
		/// </summary>
		string version = String.Empty;

		/// <summary>
		/// s=
		/// </summary>
		string selector = String.Empty;

		/// <summary>
		/// h=
		/// </summary>
		string headersToCanon = "From:Subject:To:Cc:Reply-To:Content-Type:";

		/// <summary>
		/// headersToCanon をデータに変換したもの
		/// </summary>
		string[] headersToCanonData = null;
	
		/// <summary>
		/// bh=
		/// </summary>
		string body = String.Empty;

		/// <summary> 
		/// a=
		/// </summary>
		string hashAlgorithms = "rsa-sha256";

		/// <summary>
		/// c=
		/// </summary>
		string canon = String.Empty;

		/// <summary>
		/// b=
		/// </summary>
		string signature = String.Empty;

		/// <summary>
		/// d=
		/// </summary>
		string domainOwn = String.Empty;

		/// <summary>
		/// i=
		/// </summary>
		string identity = String.Empty;

		/// <summary>
		/// z=
		/// </summary>
		string extraTag = String.Empty;
		
		/// <summary>
		/// l=
		/// </summary>
		string bodyLength = String.Empty;

		/// <summary>
		/// l = 
		/// </summary>
		int signLength = -1;

		/// <summary>
		/// a=
		/// </summary>
		DkimHashAlgorithm hashAlgorithm = DkimHashAlgorithm.sha256;

		/// <summary>
		/// c= の Header 値
		/// </summary>
		DkimCanonAlgorithms headerCanon;

		/// <summary>
		/// c= の Body 値
		/// </summary>
		DkimCanonAlgorithms bodyCanon;

		#endregion
		
		#region DkimConfiguration Properties

		#region apendi

		/// <summary>
		/// Each h= name is followed by ':' and the list is folded so no line passes 72 columns.
		/// </summary>
		private string ConvertHToFWS()
		{
			// The split drops empty entries, so "From::To" gives two names.
			string[] names = this.HeadersToSign.Split(new char[] { ':' },
				StringSplitOptions.RemoveEmptyEntries);

			// c_pos tracks the current column; after a fold it starts at 1 to count the leading
			// whitespace of the FWS.
			int c_pos = 0;

			StringBuilder tempSb = new StringBuilder();

			foreach (string b_item in names)
			{
				// なかみから取得
				string item = b_item.Trim(StringTrimer.WSP_CRLF);

				// 空の項目は飛ばす
				if (item.Length == 0)
					continue;
					
				// たたみ
				if (c_pos + item.Length + 1 > 72)
				{
					// A fold is inserted before a name that would push the column past 72.
					tempSb.Append(StringTrimer.FWS);

					// The column restarts at 1 to count the single whitespace that follows the
					// fold.
					c_pos = 1;
				}

				tempSb.Append(item);
				tempSb.Append(StringTrimer.Colon);

				// The trailing colon counts toward the column, so "From" uses 5.
				c_pos += item.Length + 1;
			}

			// Only the final colon is removed; the colons between names stay.
			return tempSb.ToString().TrimEnd(":".ToCharArray());
		}

		/// <summary>
		/// b= is cut into 70-character chunks joined by FWS; 150 characters become 70, 70 and 10.
		/// </summary>
		private string ConvertSignatureToFold()
		{
			// 空白データの場合
			if (Signature.Length == 0)
			{
				// An empty signature returns empty, so the header ends with "b=", which is the
				// form that gets signed.
				return Signature;
			}

			StringBuilder builder = new StringBuilder();

			int total = Signature.Length;

			int start = 0;

			// 70 characters plus "b=" and folding whitespace keep each line within the usual
			// width.
			int length = 70;

			while (total > 0)
			{
				int temp = total > length ? length : total;

				builder.Append(Signature.Substring(start, temp));

				total -= temp;

				start += temp;

				// 続きがある場合は折り返す
				if (total > 0)
				{
					builder.Append(StringTrimer.FWS);
				}
			}

			return builder.ToString();
		}
		#endregion
		/// <summary>
		/// DKIM-Signatureヘッダの文字列を返します。
		/// </summary>
		/// <returns>DKIM-Signatureヘッダの文字列</returns>
		public string ToDkimHeaderString()
		{
			// The result starts with the header name itself, which matters to
			// GetCopyDomainKeyHeader under simple. Every tag ends with ';'.
			StringBuilder builder = new StringBuilder()

				.Append(HeaderName.DKIMSignature)

				.Append(String.Format(": v=1; a={0}; c={1};", AlgorithmName, Canonicalization));

			// l = を処理
			if (!StringUtils.IsNullOrBlank(BodyLength))
			{
				// l= is written only when BodyLength is not blank.
				builder.Append(String.Format(StringTable.bfd(14892), BodyLength));
			}

			// 改行文字の追加
			builder.Append(StringTrimer.FWS);

			// s = と d = を処理
			string selectorAndDomain = String.Format(StringTable.bfd(14884), Selector, Domain);

			// s= and d= always start a new folded line.
			builder.Append(selectorAndDomain);

			// i = を処理
			if (!StringUtils.IsNullOrBlank(Identity))
			{
				// The 4 accounts for the separator and tag text that come before the identity
				// value.
				if ((Identity.Length + 4 + selectorAndDomain.Length) < 72)
				{
					builder.Append(String.Format(" i={0};", Identity));
				}
				else
				{
					// A long identity goes onto its own folded line.
					builder.Append(StringTrimer.FWS);

					builder.Append(String.Format("i={0};", Identity));
				}
			}

			// 改行文字の追加
			builder.Append(StringTrimer.FWS);

			// h を追加する
			builder.Append(" h=");

			// h を端末幅にあわせて成型する
			builder.Append(ConvertHToFWS());

			// 改行文字の追加
			builder.Append(" ;");
			// The " ;" ends the h= list before bh= starts on a new line.
			builder.Append(StringTrimer.FWS);

			// bh を追加する
			builder.Append(String.Format("bh={0};", BodyHash));

			//改行文字の追加
			builder.Append(StringTrimer.FWS);

			// b を追加する
			builder.Append(String.Format("b={0}", ConvertSignatureToFold()));
			
			// Signature is included as-is, so the signed copy must be built while it is still
			// empty.
			return builder.ToString();
		}

		/// <summary>
		/// TagValueCollection を取得または設定します。
		/// </summary>
		public TagValueCollection Tags
		{
			get
			{
				return tags;
			}
			set
			{
				// A null value becomes an empty collection so indexers keep working, and the
				// properties are reloaded from it right away.
				tags = value == null ? new TagValueCollection() : value;
				// Setting Tags replaces every property with the tag values, including ones that
				// were set directly before.
				UpdatePropertiesFromTags();
			}
		}

		/// <summary>
		/// Tagsから内容を取り出し設定する。
		/// </summary>
		public void UpdatePropertiesFromTags()
		{
			// Setting Canonicalization also resets the header and body canon algorithms.
			this.Version = CharStripper.StripChars(Tags[Name.Version].Value);

			// Setting AlgorithmName also resets HashAlgorithm.
			this.AlgorithmName = CharStripper.StripChars(Tags[Name.A].Value);

			this.Canonicalization = CharStripper.StripChars(Tags[Name.C].Value);

			// Setting BodyLength updates SignLength only when the value parses as a non-negative
			// int.
			this.BodyLength = CharStripper.StripChars(Tags[Name.L].Value);

			this.Selector = CharStripper.StripChars(Tags[Name.S].Value);

			this.Domain = CharStripper.StripChars(Tags[Name.D].Value);

			this.Identity = CharStripper.StripChars(Tags[Name.I].Value);

			// Setting HeadersToSign also clears the cached HeadersToCanon array.
			this.HeadersToSign = CharStripper.StripChars(Tags[Name.H].Value);

			this.BodyHash = CharStripper.StripChars(Tags[Name.Bh].Value);

			this.Signature = CharStripper.StripChars(Tags[Name.B].Value);
		}

		/// <summary>
		/// プロパティから内容を取り出しTagValuesを更新する。
		/// </summary>
		public void UpdatePropertiesToTags()
		{
			// These writes use the properties' current strings; ExtraTag is not written back.
			Tags[Name.Version].Value = Version;

			Tags[Name.A].Value = AlgorithmName;

			Tags[Name.D].Value = Domain;

			Tags[Name.S].Value = Selector;

			Tags[Name.C].Value = Canonicalization;

			Tags[Name.I].Value = Identity;

			Tags[Name.L].Value = BodyLength;

			Tags[Name.H].Value = HeadersToSign;

			Tags[Name.Bh].Value = BodyHash;

			Tags[Name.B].Value = Signature;
		}

		/// <summary>
		/// d= を取得または設定します。d= はシグニチャ作成者のドメイン名です。
		/// </summary>
		public string Domain
		{
			get
			{
				return domainOwn;
			}
			set
			{
				domainOwn = value == null ? String.Empty : value;
			}
		}

		/// <summary>
		/// Get or set s=. s= is a selector of domain key record. 
		/// </summary>
		public string Selector
		{
			get
			{
				return selector;
			}
			set
			{
				selector = value == null ? String.Empty : value;
			}
		}

		/// <summary>
		/// Get or set h=. This is a values of mail headers that you want to sign.
		/// </summary>
		public string HeadersToSign
		{
			get
			{
				return headersToCanon;
			}
			set
			{
				headersToCanon = value == null ? String.Empty : value;
				// The cache is cleared so HeadersToCanon re-splits the new value.
				headersToCanonData = null;
			}
		}

		/// <summary>
		/// h= を変換した形式の値を取得します。
		/// </summary>
		public string[] HeadersToCanon
		{
			// The array is cached on first use and rebuilt only after HeadersToSign is set.
			get
			{
				if (headersToCanonData != null)
					return headersToCanonData;

				// Empty entries are dropped before trimming, so an all-whitespace entry can still
				// remain as an empty string.
				string[] temp = headersToCanon.Split(
					@":".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

				// 前後の空白を削除しておく
				for (Int32 i = 0; i < temp.Length; i++)
				{
					temp[i] = temp[i].Trim(StringTrimer.WSP_CRLF);
				}

				headersToCanonData = temp;

				return headersToCanonData;
			}
		}

		/// <summary>
		/// Get or set bh=. bh is a key that verifier evalute body hashes.
		/// </summary>
		public String BodyHash
		{
			get
			{
				return body;
			}
			set
			{
				body = value == null ? String.Empty : value;
			}
		}

		/// <summary>
		/// a= を取得または設定します。a= は署名のアルゴリズムです。
		/// </summary>
		public string AlgorithmName
		{
			get
			{
				return this.hashAlgorithms;
			}

			set
			{
				// Null becomes empty, and the sha256 rule below then applies.
				this.hashAlgorithms = value == null ? String.Empty : value;

				// rsa-sha1 の場合は sha-1 、それ以外は sha-256
				this.hashAlgorithm =
					String.Compare(this.hashAlgorithms, AlgorithmNames.Rsa_sha1, true) == 0
						? DkimHashAlgorithm.sha1
						: DkimHashAlgorithm.sha256;
			}
		}

		/// <summary>
		/// Get or set c=. c is a key which represent how to canon head and body.
		/// </summary>
		public string Canonicalization
		{
			get
			{
				return canon;
			}

			// The string is kept as given, but the two algorithm setters it calls overwrite canon
			// with the normalized "header/body" form.
			set
			{
				canon = value == null ? String.Empty : value;

				SetFromCanonicalization(canon);
			}
		}

		/// <summary>
		/// b= を取得または設定します。
		/// </summary>
		public string Signature
		{
			get
			{
				return signature;
			}
			set
			{
				signature = value == null ? String.Empty : value;
			}
		}

		/// <summary>
		/// v= を取得または設定します。
		/// </summary>
		public string Version
		{
			get
			{
				return this.version;
			}
			set
			{
				this.version = value == null ? String.Empty : value;
			}
		}

		/// <summary>
		/// z = を取得または設定します。
		/// </summary>
		public string ExtraTag
		{
			get
			{
				return this.extraTag;
			}

			set
			{
				this.extraTag = value == null ? String.Empty : value;
			}
		}

		/// <summary>
		/// i = を取得または設定します。
		/// </summary>
		public string Identity
		{
			get
			{
				return this.identity;
			}

			set
			{
				this.identity = value == null ? String.Empty : value;
			}
		}

		/// <summary>
		/// l = を取得または設定します。
		/// </summary>
		public string BodyLength
		{
			get
			{
				return bodyLength;
			}

			set
			{
				// 未入力の場合
				this.bodyLength = value == null ? String.Empty : value;

				// キャスト失敗時に入る値
				Int32 temp = -1;

				// An empty value means the whole body is signed.
				if (bodyLength.Length == 0)
				{
					// 値の書き込み
					signLength = -1;
					// A non-empty value that is negative or not a number keeps the previous
					// signLength while bodyLength still holds the new text.
					return;
				}

				// 0以上の正数かどうか判定
				if (int.TryParse(bodyLength, out temp) && temp >= 0)
				{
					// 値の書き込み
					signLength = temp;
				}
			}
		}

		/// <summary>
		/// l = の 値を取得または設定します。
		/// </summary>
		public Int32 SignLength
		{
			get
			{
				return signLength;
			}

			// Any negative value means the whole body and clears bodyLength, so l= is left out.
			set
			{
				signLength = value;

				//-1の場合は、FullSignで条件指定する
				if (signLength >= 0)
				{
					bodyLength = String.Format("{0}", signLength);
				}
				else
				{
					bodyLength = string.Empty;
				}
			}
		}

		/// <summary>
		/// a = の値を取得または設定します。
		/// </summary>
		public DkimHashAlgorithm HashAlgorithm
		{
			get
			{
				return this.hashAlgorithm;
			}

			// Only sha256 maps to rsa-sha256; any other value becomes rsa-sha1.
			set
			{
				hashAlgorithm = value;

				this.hashAlgorithms = hashAlgorithm == DkimHashAlgorithm.sha256 ? AlgorithmNames.Rsa_sha256 : AlgorithmNames.Rsa_sha1;
			}
		}

		/// <summary>
		/// c = の Header 値を取得または設定します。
		/// </summary>
		public DkimCanonAlgorithms HeaderCanonAlgorithms
		{
			get
			{
				return this.headerCanon;
			}

			// This rewrites canon using the current body value, so the two setters can be called
			// in either order.
			set
			{
				headerCanon = value;

				this.canon = String.Format("{0}/{1}", headerCanon, bodyCanon);
			}
		}

		/// <summary>
		/// c = の Body 値を取得または設定します。
		/// </summary>
		public DkimCanonAlgorithms BodyCanonAlgorithms
		{
			get
			{
				return this.bodyCanon;
			}

			set
			{
				bodyCanon = value;

				this.canon = String.Format("{0}/{1}", headerCanon, bodyCanon);
			}
		}

		#endregion

		/// <summary>
		/// Text before the first '/' is the header algorithm and the rest is the body algorithm;
		/// with no '/' the body algorithm is simple.
		/// </summary>
		private void SetFromCanonicalization(string canonicalization)
		{
			// Only the first '/' splits the text, so the body part keeps any later '/' characters.
			const string in_char = "/";
			// Any text other than relaxed, compared without case, becomes simple, including empty
			// or unknown text.
			const string default_canon = "";

			// 区切り文字の位置
			Int32 lastof = canonicalization.IndexOf(in_char);

			string headerResult = canonicalization;

			string bodyResult = default_canon;

			// / が存在した場合
			if (lastof != -1)
			{
				// 最初から文字列を拾う
				headerResult = canonicalization.Substring(0, lastof);

				// /以降をデータとして取得
				bodyResult = canonicalization.Substring(lastof + 1);
			}

			// HeaderCanon の設定
			// relaxed が指定された場合は 1 デフォルトは 0
			HeaderCanonAlgorithms = String.Compare(
				headerResult, AlgorithmNames.Relaxed, true) == 0 ? DkimCanonAlgorithms.relaxed : DkimCanonAlgorithms.simple;

			// BodyCanon の設定
			BodyCanonAlgorithms = String.Compare(
				bodyResult, AlgorithmNames.Relaxed, true) == 0 ? DkimCanonAlgorithms.relaxed : DkimCanonAlgorithms.simple;
		}
	}
}
