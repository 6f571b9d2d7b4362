using System;
using System.IO;

/// <summary>
/// Helper class for working with Files.
/// </summary>
internal class FileWriter
{
	#region public static void WriteFile(string filePath,bool overwrite,byte[] buffer,int offset,int count)

	/// <summary>
	/// Writes specified data to specified file.
	/// </summary>
	/// <param name="filePath">File path.</param>
	/// <param name="overwrite">If true an existing file is overwritten, otherwise the file must not exist.</param>
	/// <param name="buffer">Data to write.</param>
	public static void WriteFile(string filePath,bool overwrite,byte[] buffer,int offset = 0,int count = 0)
	{
		// Create replaces an existing file; CreateNew throws IOException if the file already
		// exists.
		using(FileStream file = new FileStream(filePath,overwrite ? FileMode.Create : FileMode.CreateNew,FileAccess.Write)){
            // A count of 0 means the whole buffer and ignores offset, so a nonzero offset with
            // count 0 throws.
            file.Write(buffer, offset, (count == 0 ? buffer.Length : count));

            file.Close();
        }
    }
    #endregion
	
    public static IAsyncResult BeginWriteFile(string filePath, bool overwrite, byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
		FileStream file = new FileStream(filePath, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write);
		int length = (count == 0 ? buffer.Length : count);
        // The stream is handed to the result and stays open until EndWriteFile closes it.
        AsyncWriteResult result = new AsyncWriteResult(file, null, callback, state);
        // The internal result from BeginWrite is kept in AsyncWriteResult when the write ends.
        file.BeginWrite(buffer, offset, length, new AsyncCallback(result.OnWriteCompleted), state);
		
		return result;
	}

	public static void EndWriteFile(AsyncWriteResult result) {
		// Waits for the write, then closes the file even when EndWrite throws; the caller must
		// call this once per BeginWriteFile.
		result.AsyncWaitHandle.WaitOne();
		result.Complete();	
	}

	/// <summary>
    /// Result of an asynchronous file write.
    /// </summary>
    public class AsyncWriteResult : IAsyncResult
    {
        public AsyncWriteResult(FileStream file, IAsyncResult result, AsyncCallback callback, object state)
        {
            this._file = file;
            this._result = result;
            this._callback = callback;
            this._Asyncstate = state;
        }

        #region public void Complete()

        /// <summary>
        /// Cleans up the resources.
        /// </summary>
        public void Complete()
        {
            try
            {
                this._file.EndWrite(this._result);
            }
            finally
            {
                if (this._file != null)
                {
                    this._file.Close();
                }
            }
        }

        #endregion

        #region public void OnWriteCompleted(IAsyncResult result)
        /// <summary>
        /// Internal async callback.
        /// </summary>
        /// <param name="result"></param>
        public void OnWriteCompleted(IAsyncResult result)
        {
            // The inner FileStream result is kept for Complete, and the user callback gets this
            // AsyncWriteResult, which it can hand to EndWriteFile.
            this._result = result;
            this._completedAsync = true;
            ((System.Threading.ManualResetEvent)this._waitHandle).Set();
            if (this._callback != null)
            {
                this._callback(this);
            }
        }

        #endregion

        #region Implementation

        private FileStream _file;
        private IAsyncResult _result;
        private AsyncCallback _callback;
        private object _Asyncstate;

        /// <summary>
        /// OnWriteCompleted sets IsCompleted and signals the wait handle when the write ends.
        /// </summary>
        public bool IsCompleted
        {
            get
            {
                return this._completedAsync;
            }
            set
            {
                this._completedAsync = value;
            }
        }

        private bool _completedAsync;

        public object AsyncState
        {
            get
            {
                return this._Asyncstate;
            }
            set
            {
                this._Asyncstate = value;
            }
        }


        public System.Threading.WaitHandle AsyncWaitHandle
        {
            get
            {
                return this._waitHandle;
            }
            set
            {
                this._waitHandle = value;
            }
        }

        private System.Threading.WaitHandle _waitHandle = new
        System.Threading.ManualResetEvent(false);

        public bool CompletedSynchronously
        {
            get
            {
                return this._completedSync;
            }
            set
            {
                this._completedSync = value;
            }
        }

        private bool _completedSync;

        #endregion Implementation
	}
}
