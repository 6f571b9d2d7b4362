/*
 * Collects log text per managed thread and appends it to a daily file. CurrentLog gives each
 * thread its own ThreadLogBuffer from a dictionary keyed by ManagedThreadId, creating it on first
 * use. PersistLog or PersistCurrentLog writes that buffer's bytes to the file and drops the entry,
 * while RemoveLog and RemoveCurrentLog drop it without writing. LogMessage bypasses the buffers
 * and appends one stamped entry at once. Every public member takes the shared lockObj, so
 * dictionary changes and file writes from different threads do not overlap.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using System.Reflection;

internal class LogManager
{
    private static Dictionary<int, ThreadLogBuffer> logDic = new Dictionary<int, ThreadLogBuffer>();
    private static object lockObj = new Object();

    /// <summary>
    /// This instance is only used to find the assembly for filePath and is never added to logDic.
    /// It must be declared above filePath because static field initializers run in textual order.
    /// </summary>
    private static ThreadLogBuffer defaultLogAccessor = new ThreadLogBuffer(0);
    private static string filePath = Assembly.GetAssembly(defaultLogAccessor.GetType()).Location;

    public static ThreadLogBuffer CurrentLog
    {
        get
        {
            lock (lockObj)
            {
                ThreadLogBuffer result = null;
                int threadId = Thread.CurrentThread.ManagedThreadId;
                // A buffer stays registered until it is persisted or removed, so later calls on
                // the same thread keep appending to it.
                if (logDic.ContainsKey(threadId))
                {
                    result = logDic[threadId];
                }
                else
                {
                    result = new ThreadLogBuffer(threadId);
                    logDic[threadId] = result;
                }

                return result;
            }
        }
    }

    // 各ハンドラの終了処理で呼び出す
    public static void PersistLog(ThreadLogBuffer logAccessor)
    {
        lock (lockObj)
        {
            WriteLogAndDeleteLog(logAccessor);
        }
    }

    /// <summary>
    /// Callers must already hold lockObj, because this method and WriteBytes take no lock of their
    /// own.
    /// </summary>
    private static void WriteLogAndDeleteLog(ThreadLogBuffer logAccessor)
    {
        // 内容確認用のログを出力する
        WriteBytes(logAccessor.Bytes);

        DeleteLogAccessor(logAccessor);
    }

    // Newで閉じ忘れられたインスタンス等を消す用
    public static void PersistCurrentLog()
    {
        lock (lockObj)
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;
            if (logDic.ContainsKey(threadId))
            {
                WriteLogAndDeleteLog(logDic[threadId]);
            }
        }
    }

    public static void RemoveCurrentLog()
    {
        lock (lockObj)
        {
            int threadId = Thread.CurrentThread.ManagedThreadId;
            if (logDic.ContainsKey(threadId))
            {
                DeleteLogAccessor(logDic[threadId]);
            }
        }
    }

    public static void RemoveLog(ThreadLogBuffer logAccessor)
    {
        lock (lockObj)
        {
            DeleteLogAccessor(logAccessor);
        }
    }

    private static void DeleteLogAccessor(ThreadLogBuffer logAccessor)
    {
        // Removal goes by the buffer's recorded ThreadId, not by the calling thread, and removing
        // an absent key does nothing.
        logDic.Remove(logAccessor.ThreadId);
    }

    public static void LogMessage(string logText)
    {
        lock (lockObj)
        {
            try
            {
                string path = GetLogFolderPath();
                path += @"\DKIM";

                DateTime now = DateTime.Now;
                path += string.Format(
                    @"\Log_{0:0000}_{1:00}_{2:00}",
                    now.Year,
                    now.Month,
                    now.Day);
                path += ".txt";

                StringBuilder body = new StringBuilder();
                body.Append(String.Format("--- Thread ID:{0}", Thread.CurrentThread.ManagedThreadId));
                // Time fields are not zero-padded, so 9:05 prints as 9:5.
                String dateText = String.Format(
                    "    Time:{0}-{1}-{2} {3}:{4}:{5}.{6}\r\n",
                    now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond);
                body.Append(dateText);
                byte[] bodyBytes = UTF8Encoding.UTF8.GetBytes(body.ToString());
                byte[] logBytes = UTF8Encoding.UTF8.GetBytes(logText);
                // OpenOrCreate plus a seek to the end appends to the day's file. The folder is not
                // created here, so if it is missing the FileStream throws and the catch drops the
                // entry.
                using (FileStream fileStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
                {
                    fileStream.Seek(0, SeekOrigin.End);
                    fileStream.Write(bodyBytes, 0, bodyBytes.Length);
                    fileStream.Write(logBytes, 0, logBytes.Length);
                    fileStream.Close();
                }
            }
            catch
            {
                // 多重書き出しによるファイルアクセスエラー抑止のためログの例外は投げない
                // 設定ミス等のハンドルはログを書いても意味がない
                // また、例外を投げない方がQM等への負荷も抑えられる
            }
        }
    }

    private static void WriteBytes(byte[] logBytes)
    {
        try
        {
            // ログフォルダパスを取得
            string path = GetLogFolderPath();

            // DKIM用のフォルダを追加
            path += @"\DKIM";

            // 日付の文字列を追加
            DateTime now = DateTime.Now;
            // The name carries a four-digit year and a two-digit month and day, so each day gets a
            // new file under Log\DKIM.
            path += string.Format(
                @"\Log_{0:0000}_{1:00}_{2:00}",
                now.Year,
                now.Month,
                now.Day);
            path += ".txt";

            StringBuilder body = new StringBuilder();
            body.Append(String.Format("--- Thread ID:{0}", Thread.CurrentThread.ManagedThreadId));
            DateTime stampTime = DateTime.Now;
            String dateText = String.Format(
                "    Time:{0}-{1}-{2} {3}:{4}:{5}.{6}\r\n",
                stampTime.Year, stampTime.Month, stampTime.Day, stampTime.Hour, stampTime.Minute, stampTime.Second, stampTime.Millisecond);
            body.Append(dateText);
            byte[] bodyBytes = UTF8Encoding.UTF8.GetBytes(body.ToString());
            // If the constructor throws, the outer catch drops the error.
            using (FileStream fileStream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write))
            {
                fileStream.Seek(0, SeekOrigin.End);
                fileStream.Write(logBytes, 0, logBytes.Length);
                fileStream.Write(bodyBytes, 0, bodyBytes.Length);
                fileStream.Close();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Example: an assembly at ...\Agent\Bin\x.dll gives ...\Agent\Log. The "\Bin" match ignores
    /// case, and a path without a backslash keeps its full value before "\Log" is appended.
    /// </summary>
    private static string GetLogFolderPath()
    {
        string path = filePath;
        int len = path.LastIndexOf('\\');
        if (len != -1)
        {
            path = path.Substring(0, len);
        }

        string bin = @"\Bin";
        if (path.EndsWith(bin, StringComparison.OrdinalIgnoreCase))
        {
            path = path.Substring(0, path.Length - bin.Length);
        }

        path += @"\Log";

        return path;
    }
}
