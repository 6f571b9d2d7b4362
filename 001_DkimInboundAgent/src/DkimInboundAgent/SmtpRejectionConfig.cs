/*
 * Parses one configured rejection reply string into the three parts of an SMTP reply, keyed by a
 * judgement result. The constructor stores the key and passes the string to SetValue. SetValue
 * splits it on spaces, checks each part with a regular expression and falls back to defaults where
 * a part does not fit. The public properties expose the parts and turn null assignments into empty
 * strings.
 */
using System;
using System.Text.RegularExpressions;

namespace DkimInboundAgent
{
    /// <summary>
    /// SMTP拒否時の応答分の設定情報クラス
    /// </summary>
    public class SmtpRejectionConfig
    {
        /// <summary>
        /// 判定結果
        /// </summary>
        private string result = string.Empty;
        /// <summary>
        /// SMTP応答時のステータスコード
        /// </summary>
        private string statusCode = string.Empty;
        /// <summary>
        /// 拡張応答コード
        /// </summary>
        private string enhancedStatusCode = string.Empty;
        /// <summary>
        /// SMTP応答時の追加文字列
        /// </summary>
        private string responseMessage = string.Empty;

        /// <summary>
        /// 設定情報を保持するオブジェクトを作成します
        /// </summary>
        /// <param name="key">判定結果</param>
        /// <param name="value">SMTP応答分字列</param>
        public SmtpRejectionConfig(string key, string value)
        {
            result = key;
            // value must not be null, because SetValue calls IndexOf on it directly.
            SetValue(value);
        }

        /// <summary>
        /// 受け取った文字列を判別し、パースし、各プロパティに保持します
        /// </summary>
        /// <param name="value">SMTP応答分字列</param>
        private void SetValue(string value)
        {
            // 応答分を保持
            string replyMessage = value;
            // ステータスコードを保持
            string status = string.Empty;
            // 拡張ステータスコードを保持
            string enhanced = string.Empty;
            // 応答文を保持
            string response = string.Empty;
            // 応答分に空白が存在している場合、空白で文字列を分割して各パーツに代入する
            int index = replyMessage.IndexOf(' ');
            // Example: "550 5.7.1 Rejected by policy" gives status "550", enhanced "5.7.1" and
            // response "Rejected by policy". Trim(' ') drops extra spaces between the parts.
            if (index != -1)
            {
                // 空白までの文字列をステータスに入れる
                status = replyMessage.Substring(0, index);
                // ステータスから文字列を抽出してセットする
                replyMessage = replyMessage.Substring(index + 1).Trim(' ');
                // 応答分にさらに空白が含まれているか確認する
                index = replyMessage.IndexOf(' ');
                // The enhanced code and response are taken only when a second space follows. With
                // "550 5.7.1" the remainder has no space, so enhanced stays empty and later
                // becomes "5.0.0".
                if (index != -1)
                {
                    // 存在する場合は拡張ステータスとして保持する
                    enhanced = replyMessage.Substring(0, index);
                    // 存在する場合はステータスの文字列を取り出してセットする
                    replyMessage = replyMessage.Substring(index + 1).Trim(' ');
                    // 3つ目のパートは応答文として保持する
                    response = replyMessage;
                }
            }

            // ステータスコードの値を判定する(必ず3桁で返却する)
            Regex regexStatus = new Regex(@"^\d{3}$");
            // An input with no space at all leaves status empty, which also falls back to 553.
            if (!regexStatus.IsMatch(status))
            {
                // 形式に合わない場合はデフォルト値を設定する
                status = "553";
            }

            // 拡張ステータスコードの値を判定する
            Regex regexEnhanced = new Regex(string.Format(@"^[{0}]\.\d{{1,3}}\.\d{{1,3}}$", status[0]));
            if (!regexEnhanced.IsMatch(enhanced))
            {
                // 冗長表現に対応しない形式の場合はデフォルト値を設定する
                enhanced = status[0] + ".0.0";
            }

            statusCode = status;
            enhancedStatusCode = enhanced;
            responseMessage = response;
        }

        /// <summary>
        /// 判定結果を取得または設定します
        /// </summary>
        public string Result
        {
            get { return result; }
            set { result = value == null ?
                string.Empty : value; }
        }

        /// <summary>
        /// ステータスコードを取得または設定します
        /// </summary>
        public string StatusCode
        {
            get { return statusCode; }
            set { statusCode = value == null ?
                string.Empty : value; }
        }

        /// <summary>
        /// 拡張ステータスコードを取得または設定します
        /// </summary>
        public string EnhancedStatusCode
        {
            get { return enhancedStatusCode; }
            set { enhancedStatusCode = value == null ?
                string.Empty : value; }
        }

        /// <summary>
        /// 応答文を取得または設定します
        /// </summary>
        public string ResponseMessage
        {
            get { return responseMessage; }
            set { responseMessage = value == null ?
                string.Empty : value; }
        }
    }
}
