/*
 * Buffers one thread's log in memory as UTF-8 bytes, starting with a header of the thread id and
 * creation time. LogManager later writes the whole buffer out through Bytes.
 */
using System;
using System.Text;

internal class ThreadLogBuffer
{
    private int threadId;
    private System.IO.MemoryStream logMemorystream = new System.IO.MemoryStream();

    public ThreadLogBuffer(int threadId)
    {
        this.threadId = threadId;
        // ログの先頭に書き込むテキスト
        DateTime now = DateTime.Now;
        StringBuilder headerText = new StringBuilder();
        headerText.Append(String.Format("--- Thread ID:{0}", threadId));
        headerText.Append("\r\n");
        string dateText = String.Format(
            "    Time:{0}-{1}-{2} {3}:{4}:{5}.{6}\r\n",
            now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second, now.Millisecond);
        headerText.Append(dateText);
        WriteText(headerText.ToString());
    }

    public void WriteText(string appendText)
    {
        WriteBytes(UTF8Encoding.UTF8.GetBytes(appendText));
    }

    public void WriteBytes(byte[] appendBytes)
    {
        logMemorystream.Write(appendBytes, 0, appendBytes.Length);
    }

    public byte[] Bytes
    {
        // ToArray returns a new copy of everything written so far, including the header, and
        // leaves the stream open for more writes.
        get { return logMemorystream.ToArray(); }
    }

    public int ThreadId
    {
        get { return threadId; }
    }
}
