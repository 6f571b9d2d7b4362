namespace JalvaRia.Net.Dkim
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;

	using JalvaRia.Net.Data;
	using JalvaRia.Net.Mail;

	/// <summary>
	/// ドメインキーリレイテッドヘッダの正規化を行います。
	/// </summary>
	public class DkimCanonicalizer
	{
		#region CanonicalizeBody

		/// <summary>
		/// メッセージボディの正規化を行います。
		/// </summary>
		/// <param name="canonAlgorithm">正規化方法</param>
		/// <param name="input">正規化したいボディ部</param>
		/// <returns>正規化されたボディ部</returns>
		public static byte[] CanonicalizeBody(
			DkimCanonAlgorithms canonAlgorithm, byte[] input)
		{
			// Any value other than simple, including an unset enum, takes the relaxed path, so
			// relaxed is the fallback for unknown algorithms.
			return (canonAlgorithm == DkimCanonAlgorithms.simple

				? CanonicalizeBody_Simple(input)

				: CanonicalizeBody_Relaxed(input));
		}

		/// <summary>
		/// メッセージボディの正規化(simple)を行います。
		/// </summary>
		/// <param name="input">正規化したいボディ部</param>
		/// <returns>正規化されたボディ部</returns>
		static byte[] CanonicalizeBody_Simple(byte[] input)
		{
			// Trailing CRLF runs are trimmed and exactly one CRLF is appended, so an empty body
			// becomes a single CRLF of length 2.
			BytesReader reader = new BytesReader(input);

			// 空行の削減
			reader.TrimEnd(BytesTrimer.CRLF);
			// One CRLF is added back after trimming so every non-empty body ends in exactly one
			// line break.
			reader.Append(BytesTrimer.CRLF);

			// 操作位置の初期化
			reader.Seek(0, System.IO.SeekOrigin.Begin);

			// ボディデータを取得
			return reader.PeekToEnd();
		}

		/// <summary>
		/// メッセージボディの正規化(relaxed)を行います。
		/// </summary>
		/// <param name="input">正規化したいボディ部</param>
		/// <returns>正規化されたボディ部</returns>
		static byte[] CanonicalizeBody_Relaxed(byte[] input)
		{
			// The input is split at each LF; a line ending in bare LF still gets a CRLF appended
			// after normalization.
			BytesReader targetReader = new BytesReader(input);
			BytesReader canonReader = new BytesReader();

			// 改行文字ごとにわける
			BytesReader start = targetReader.Copy();
			// start marks the beginning of the current line and target searches ahead for its LF;
			// both are copies so moving one does not move the other.
			BytesReader target = targetReader.Copy();

			// 改行コードをみつける
			while ((target = target.IndexOf(BytesTrimer.LF)) != null)
			{
				// 改行コードの次へ進める
				target++;

				// 行のデータを取得
				byte[] temp = new byte[target - start];
				// The slice includes the LF and any CR before it; CanonicalizeLine trims them off
				// as trailing whitespace.
				start.Read(temp, 0, temp.Length);

				// 行を正規化してコピー
				canonReader.Append(CanonicalizeLine(temp));

				// 改行文字付与
				canonReader.Append(BytesTrimer.CRLF);

				// 次の行の開始位置
				start = target.Copy();

				// When the last LF is the final byte there is no trailing partial line, so start
				// is cleared to skip the tail step below.
				if (start.Eof)
				{
					// Setting null here is what stops the tail block from appending an empty extra
					// line.
					start = null;
					break;
				}
			}

			// 一行のデータが存在する場合
			if (start != null)
			{
				// 前回検索した位置から改行文字が見付からなった場合は最後の行。
				byte[] temp = start.PeekToEnd();

				// 行を正規化してコピー
				canonReader.Append(CanonicalizeLine(temp));
			}

			// 空行の削減
			canonReader.TrimEnd(BytesTrimer.CRLF);
			// As in the simple form, trailing empty lines collapse to one CRLF, so "a \r\n\r\n"
			// yields "a\r\n".
			canonReader.Append(BytesTrimer.CRLF);

			// 操作位置の初期化
			canonReader.Seek(0, System.IO.SeekOrigin.Begin);

			// ボディデータを取得
			return canonReader.PeekToEnd();
		}

		/// <summary>
		/// ボディ部の行を正規化します。
		/// 行の右側の空白文字(スペース，水平タブ)を削除します。
		/// 連続する空白文字は一つのスペースに置き換えます。
		/// </summary>
		/// <param name="line">変換対処のデータ</param>
		/// <returns>正規化されたボディ部</returns>
		static byte[] CanonicalizeLine(byte[] line)
		{
			// The line is a copy of the slice, so trimming here does not affect the caller's
			// buffer.
			BytesReader reader = new BytesReader(line);

			// 行の右側の空白文字(スペース，水平タブ)を削除する。
			reader.TrimEnd(BytesTrimer.WSP_CRLF);

			// byte配列を作成
			BytesReader newReader = new BytesReader();

			// スペースが存在したかどうか
			bool isSpaces = false;

			// 行末尾の空白を消し終わった後の未変換の先頭要素まで回す
			while (!reader.Eof)
			{
				// 位置に対しての要素を取得する
				byte target = reader.Value;

				// Advance before classifying so the loop always makes progress even when the byte
				// is whitespace.
				reader++;

				// 空白文字かどうか判定する。
				if (ArrayUtils.Contains(BytesTrimer.WSP, target))
				{
					// Whitespace is only flagged, not written; one SP is emitted later, only if a
					// non-space byte follows, so "a \t b" becomes "a b".
					isSpaces = true;
				}
				else
				{
					// 直前に空白があった場合
					if (isSpaces)
					{
						// スペース文字を足す
						newReader.Append(BytesTrimer.SP);
						// Reset after emitting so a later run of whitespace produces its own
						// single space.
						isSpaces = false;
					}

					// データ追加
					newReader.Append(target);
				}
			}

			// 操作位置の初期化
			newReader.Seek(0, System.IO.SeekOrigin.Begin);

			// ボディデータを取得
			return newReader.PeekToEnd();
		}

		#endregion

		#region CanonicalizeHeader

		/// <summary>
		/// ヘッダの正規化を行います。
		/// メールのヘッダから引数で指定があるヘッダのみを取得します。
		/// 複数回指定した場合は、下から上にスキャンしていきます。
		/// 例えば From が二つ存在して FromA FromB のように並んでいたら、
		/// 最初の指定が From であると FromB に対して DKIM を行います。
		/// </summary>
		/// <param name="canonAlgorithm">正規化の方法</param>
		/// <param name="headersToCanon">正規化するヘッダの名前</param>
		/// <param name="input">メールのヘッダ部</param>
		/// <returns>正規化したいヘッダ部</returns>
		public static byte[] CanonicalizeHeader(
			DkimCanonAlgorithms canonAlgorithm,
			string[] headersToCanon,
			byte[] input)
		{
			// 入力された配列をパース
			HeaderCollection originalHeaders = new HeaderCollection(input);

			// 新しいHeaderCollectionを作成
			HeaderCollection writeHeaders = new HeaderCollection();

			// 優先順に取り出す
			foreach (string name in headersToCanon)
			{
				// 優先順に単数指定して取り出す
				// 下から上にスキャン
				Header target = originalHeaders.FindLast(a =>
					String.Compare(a.Name, name, true) == 0);

				// データが存在したら
				if (target != null)
				{
					// 新しい方に追加
					writeHeaders.Add(target);

					// ヘッダから削除する
					originalHeaders.Remove(target);
				}
			}

			// 正規化(simple)
			if (canonAlgorithm == DkimCanonAlgorithms.simple)
			{
				// Simple header form writes the selected headers as their raw bytes, in the order
				// chosen above.
				return CanonicalizeHeader_Simple(writeHeaders);
			}

			// 正規化(relaxed)
			else
			{
				// Any non-simple value uses relaxed, matching the body fallback.
				return CanonicalizeHeader_Relaxed(writeHeaders);
			}
		}

		/// <summary>
		/// 正規化(simple)を行います。
		/// </summary>
		/// <param name="headers">正規化したいヘッダの配列</param>
		/// <returns>正規化されたヘッダ部</returns>
		static byte[] CanonicalizeHeader_Simple(HeaderCollection headers)
		{
			// GetBytes で簡単にできます。
			return headers.GetBytes();
		}

		/// <summary>
		/// 正規化(relaxed)を行います。
		/// </summary>
		/// <param name="headers">正規化したいヘッダの配列</param>
		/// <returns>正規化されたヘッダ部</returns>
		static byte[] CanonicalizeHeader_Relaxed(HeaderCollection headers)
		{
			// returnする値
			BytesReader tempBytes = new BytesReader();

			// 引数部を回す
			foreach (Header header in headers)
			{
				// ヘッダ名を取得
				// ヘッダ名を小文字のみにする
				tempBytes.Append(header.Name.ToLower());
				// The lowercase name and colon are written here; CanonicalizeHeaderPart drops
				// everything up to the first colon, so the original name is not repeated.
				tempBytes.Append(@":");

				// ヘッダ部の変換
				tempBytes.Append(CanonicalizeHeaderPart(header.Bytes));

				// 改行文字を付加する
				tempBytes.Append(BytesTrimer.CRLF);
			}

			// 操作位置の初期化
			tempBytes.Seek(0, System.IO.SeekOrigin.Begin);

			// リターンする
			return tempBytes.PeekToEnd();
		}

		/// <summary>
		/// ヘッダ部の正規化を行います。
		/// 最初の「:」より後ろの値を対象とし、先頭の空白文字を削除します。
		/// ヘッダ部内における連続する空白文字の出現はひとつのスペースに置換する。
		/// 折りたたまれたスペースを削除するのではなく、置換です。
		/// </summary>
		/// <param name="input">変換する値</param>
		/// <returns>正規化されたヘッダの値。「:」が無い場合は空の配列を返します。</returns>
		static byte[] CanonicalizeHeaderPart(byte[] input)
		{
			// 分解
			BytesReader targetReader = new BytesReader(input);
			// Output holds only the value after the first colon, with whitespace runs folded.
			BytesReader canonReader = new BytesReader();

			// : の位置にチェッカーを置く
			BytesReader target = targetReader.IndexOf(BytesTrimer.Colon);

			// A header with no colon contributes an empty value rather than throwing.
			if (target == null) return new byte[0];

			// : の次へ進める
			target++;

			// 値の先頭の空白文字を削除する
			target.TrimStart(BytesTrimer.WSP);

			// スペースが存在したかどうか
			bool isspace = false;

			// 連続する空白文字をひとつのスペースに置換する
			while (!target.Eof)
			{
				// 位置に対しての要素を取得する
				byte item = target.Value;

				// Advance first so a trailing whitespace byte still ends the loop.
				target++;

				// 空白文字かどうか判定する。
				if (ArrayUtils.Contains(BytesTrimer.WSP_CRLF, item))
				{
					// CR and LF count as whitespace here, so folded continuation lines join with
					// one space, e.g. "a\r\n\tb" becomes "a b".
					isspace = true;
				}
				else
				{
					// 直前に空白があった場合
					if (isspace == true)
					{
						// スペース文字を足す
						canonReader.Append(BytesTrimer.SP);
						// Reset so the next whitespace run adds its own single space.
						isspace = false;
					}

					// データ追加
					canonReader.Append(item);
				}
			}

			// 操作位置の初期化
			canonReader.Seek(0, System.IO.SeekOrigin.Begin);

			// 先頭のスペースを消し去る
			canonReader.TrimStart(BytesTrimer.WSP);

			// Trailing whitespace is never written because spaces are only added before a
			// following non-space byte.
			return canonReader.PeekToEnd();
		}

		#endregion 

		#region CanonicalizeDkimHeader

		/// <summary>
		/// DKIM-Signature Headerを正規化します。
		/// これは b= に追加される正規化です。
		/// </summary>
		/// <param name="canonAlgorithm">正規化の方法</param>
		/// <param name="dkimHeader">DKIMヘッダ部</param>
		/// <returns>正規化されたヘッダ部</returns>
		public static byte[] CanonicalizeDkimHeader(
			DkimCanonAlgorithms canonAlgorithm, Header dkimHeader)
		{
			// b= を取得する
			string target = dkimHeader.SubTags[Name.B].Value;

			// An empty b= value would make IndexOf match at position 0, so it is rejected up front.
			if (String.IsNullOrEmpty(target))
				throw new Exception("変換する値がありません");

			// ヘッダを文字列に変換
			string source = Encoding.UTF8.GetString(dkimHeader.Bytes);

			// 値の位置を検索
			int position = source.IndexOf(target);

			// データの位置が見つかった場合
			if (position != -1)
			{
				// 文字を排除する
				string first = source.Substring(0, position).Trim();
				// Only the first occurrence of the value text is removed; the trimmed text before
				// and after it is joined with no separator.
				string end = source.Substring(position + target.Length).Trim();

				// Because both halves are trimmed, any whitespace around the removed value is also
				// lost.
				source = first + end;
			}

			// 文字列のbyte配列型変換
			byte[] remoteDkimHeader = Encoding.UTF8.GetBytes(source);

			// DKIM Verify 用にデータを作成する
			BytesReader canonReader = new BytesReader();

			// relaxed の場合すべて大文字小文字を区別しないためすべて
			if (canonAlgorithm == DkimCanonAlgorithms.relaxed)
			{
				// Under relaxed the lowercase header name and its colon are prepended, as in
				// CanonicalizeHeader_Relaxed; CanonicalizeHeaderPart keeps only the value.
				canonReader.Append(Encoding.UTF8.GetBytes(HeaderName.DKIMSignature.ToLower() + ":"));
			}

			// ドメインキーの追加
			canonReader.Append(canonAlgorithm == DkimCanonAlgorithms.simple

				? remoteDkimHeader

				: CanonicalizeHeaderPart(remoteDkimHeader));

			// 操作位置の初期化
			canonReader.Seek(0, System.IO.SeekOrigin.Begin);

			// 値を返します。
			return canonReader.PeekToEnd();
		}

		#endregion CanonicalizeDkimHeader

		#region CanonicalizeSignedHeader

		/// <summary>
		/// 署名ように、DKIMヘッダの正規化を行います。
		/// </summary>
		/// <param name="dkimConfiguration">DKIMの型情報</param>
		/// <param name="headerData">元のメールのヘッダ部</param>
		/// <returns>正規化されたデータ</returns>
		public static byte[] CanonicalizeSignedHeader(
			DkimConfiguration dkimConfiguration,
			byte[] headerData)
		{
			// The h= list is split on ':' with empty entries dropped, so a trailing colon such as
			// the default "...Content-Type:" adds no empty name.
			string[] headersToCanon = dkimConfiguration.HeadersToSign.Split(
				@":".ToCharArray(),
				StringSplitOptions.RemoveEmptyEntries);

			// 入力された配列をパース
			HeaderCollection originalHeaders = new HeaderCollection(headerData);

			// 新しい配列を作成
			HeaderCollection readHeaders = new HeaderCollection();

			// 優先順に取り出す
			foreach (string name in headersToCanon)
			{
				// 優先順に単数指定して取り出す
				// 下から上にスキャン
				Header target = originalHeaders.FindLast(a =>
					String.Compare(a.Name, name, true) == 0);

				// データが存在したら
				if (target != null)
				{
					// 新しい方に追加
					readHeaders.Add(target);

					// ヘッダから削除する
					originalHeaders.Remove(target);
				}
			}

			BytesReader headerByte =
				dkimConfiguration.HeaderCanonAlgorithms == DkimCanonAlgorithms.simple
					? CanonicalizeHeader_Simple(readHeaders)
					: CanonicalizeHeader_Relaxed(readHeaders);


			// 最後に配列にDKIM-Signatureを追加する
			// 生成した配列にDKIM-Signatureとその他をくっつけたものを返す
			headerByte.Append(
				GetCopyDomainKeyHeader(dkimConfiguration));

			// The signature header is appended last and has no trailing CRLF, so it is the final
			// bytes that get signed.
			return headerByte.PeekToEnd();
		}

		/// <summary>
		/// ドメインキー情報のコピーを返す
		/// </summary>
		/// <param name="dkimConfiguration">An dkimConfiguration</param>
		/// <returns>Return domainKey</returns>
		static byte[] GetCopyDomainKeyHeader(DkimConfiguration dkimConfiguration)
		{
			// Built from the current configuration, so Signature must still be empty at this point
			// or the old b= value would be signed too.
			byte[] domainKeyTag = Encoding.UTF8.GetBytes(dkimConfiguration.ToDkimHeaderString());

			// Under simple the header string is used as-is, with only the name that
			// ToDkimHeaderString itself writes.
			BytesReader headerByte = new BytesReader();

			// relaxed の場合は小文字のヘッダ名を付加する
			if (dkimConfiguration.HeaderCanonAlgorithms == DkimCanonAlgorithms.relaxed)
			{
				// Under relaxed the lowercase name and its colon go first, because
				// CanonicalizeHeaderPart keeps only the text after the first colon.
				headerByte.Append(
					Encoding.UTF8.GetBytes(HeaderName.DKIMSignature.ToLower() + ":"));
			}

			// Under relaxed, folding whitespace from FWS is collapsed to single spaces.
			headerByte.Append(
				dkimConfiguration.HeaderCanonAlgorithms == DkimCanonAlgorithms.simple
					? domainKeyTag
					: CanonicalizeHeaderPart(domainKeyTag));

			// 操作位置の初期化
			headerByte.Seek(0, System.IO.SeekOrigin.Begin);

			// 値を返す
			return headerByte.PeekToEnd();
		}

		#endregion

		#region コンバータ系

		/// <summary>
		/// ハッシュ方法と正規化の形式に対応する値を返す。
		/// </summary>
		/// <param name="hash">hashメソッド</param>
		/// <param name="canoni">canonの形式</param>
		/// <returns>ハッシュ方法と正規化の形式に対応する値</returns>
		static string ConvertCanonicalizationAlgorithms(
			DkimHashAlgorithm hash,
			DkimCanonAlgorithms canoni)
		{
			// Only one canon value picks the token, so a mixed header and body setting maps using
			// the body algorithm passed in.
			switch (canoni)
			{
				// simple
				case DkimCanonAlgorithms.simple:
					// Any hash other than sha1 maps to the sha256 token.
					if (hash == DkimHashAlgorithm.sha1)
						return DkimCanon.sha1_simple_simple;
					else
						return DkimCanon.sha256_simple_simple;

				// relaxed
				default:
					// Every non-simple canon maps to the relaxed tokens.
					if (hash == DkimHashAlgorithm.sha1)
						return DkimCanon.sha1_relaxed_relaxed;
					else
						return DkimCanon.sha256_relaxed_relaxed;
			}
		}

		#endregion コンバータ系

		/// <summary>
		/// ボディ部のハッシュ値を生成する。
		/// </summary>
		/// <param name="input">ドメインキーなしのアレ</param>
		/// <param name="signLength">署名対象のバイト数 (負の場合はボディ全体)</param>
		/// <param name="hashAlgorithm">ハッシュアルゴリズム : sha-1, sha-256 の2種類</param>
		/// <param name="canonAlgorithm">正規化</param>
		/// <returns>BASE64 のデータ</returns>
		public static string ComputeBodyHash(
			byte[] input,
			Int32 signLength,
			DkimHashAlgorithm hashAlgorithm,
			DkimCanonAlgorithms canonAlgorithm)
		{
			// A canonicalized empty body is just CRLF, so a length of 2 is treated as an empty
			// body below.
			byte[] data = CanonicalizeBody(canonAlgorithm, input);

			// 空のボディ、または署名対象の長さが 0 の場合
			if (data.Length == 2 || signLength == 0)
				return ConvertCanonicalizationAlgorithms(hashAlgorithm, canonAlgorithm);

			// 長さの確認
			int actualLength;

			// A negative length means the whole body; a length past the end is clamped, e.g. l=100
			// on a 40-byte body hashes 40 bytes.
			if (signLength < 0 || data.Length <= signLength)
			{
				// A body of exactly signLength bytes also hashes all of it.
				actualLength = data.Length;
			}
			else
			{
				// Only the first signLength bytes of the canonicalized body are hashed.
				actualLength = signLength;
			}

			// Hashing starts at offset 0, so l= always counts from the start of the canonicalized
			// body.
			return Convert.ToBase64String(DkimHashing.ComputeDkimHash(hashAlgorithm, data, 0, actualLength));
		}
	}
}
