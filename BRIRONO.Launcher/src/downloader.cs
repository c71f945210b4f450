/*
 * Downloads a URL into a caller-supplied stream on the calling thread, resuming from an offset
 * with an HTTP range request. DownloadFile raises the started event first. When the length is
 * known it raises a progress event per chunk, and it finishes with the completion event carrying
 * any error plus the cancel and remove flags. Another thread may call CancelDownload, which is
 * checked between chunks. The stream passed in is disposed when the call ends.
 */
using System;
using System.Net;
using System.IO;

namespace BRIRONO.Launcher
{
    /// <summary>
    /// One instance serves every event of a DownloadFile call, so a field set in an earlier event
    /// keeps its value in later ones.
    /// </summary>
    public class DownloadFileProgressChangedEventArgs : EventArgs
    {
        public DownloadFileProgressChangedEventArgs()
        {
        }
        public bool Canceled
        {
            get;
            set;
        }
        public Exception Error
        {
            get;
            set;
        }
        public int Progress
        {
            get; set;
        }
        public object UserState
        {
            get; set;
        }

        public bool IsRemove
        {
            get; set;
        }
    }

    public class Downloader
    {
        private bool mIsCancel = false;
        private bool mIsRuning = false;
        private int mProgress = 0;
        private string mUrl;
        private bool mIsRemove;
        private string mName;
        public string Name { get { return mName; } }

        public event EventHandler<DownloadFileProgressChangedEventArgs> DownloadProgressChangedEvent;
        public event EventHandler<DownloadFileProgressChangedEventArgs> DownloadProgressComplatedEvent;
        public event EventHandler<DownloadFileProgressChangedEventArgs> DownloadProgressStartedEvent;

        public Downloader(string name)
        {
            mName = name;
        }

        /// <summary>
        /// Only sets flags, which the read loop checks before writing the next chunk. DownloadFile
        /// clears both flags when it starts, so a cancel requested before the call has no effect.
        /// </summary>
        public void CancelDownload(bool isRemove)
        {
            mIsCancel = true;
            mIsRemove = isRemove;
        }

        private Stream mStream = null;
        public Stream Stream { get { return mStream; } }

        public void DownloadFile(Stream stream, string URL, long seekOffset, object userState)
        {
            // The stream from an earlier call is disposed here.
            if (mStream != null)
            {
                mStream.Dispose();
            }
            mStream = stream;

            mUrl = URL;
            mIsRuning = true;
            long fileOffset = seekOffset;
            mIsCancel = false;
            mIsRemove = false;
            DownloadFileProgressChangedEventArgs downArgs = new DownloadFileProgressChangedEventArgs();
            downArgs.UserState = userState;
            try
            {
                //记录开始下载情况
                downArgs.Canceled = false;
                if (DownloadProgressStartedEvent != null)
                {
                    DownloadProgressStartedEvent(this, downArgs);
                }
                //创建httprequest
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(URL);
                req.UserAgent = @"Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.0; .NET CLR 1.0.3705)";
                req.UseDefaultCredentials = true;
                if (fileOffset > 0)
                {
                    req.AddRange((int)fileOffset);//断点续传
                }
                try
                {
                    //把目标文件的指针移动到  1.目标文件长度+ 2.已下载的量
                    if (fileOffset != 0)
                    {
                        // The seek is relative to the current position, so a stream at position 0
                        // moves to the offset.
                        mStream.Seek(fileOffset, SeekOrigin.Current);
                    }
                    WebResponse res = req.GetResponse();
                    if (fileOffset > 0 && ((HttpWebResponse)res).StatusCode != HttpStatusCode.PartialContent)
                    {
                        // The server ignored the range and sends the whole file, so it replaces
                        // what the stream holds.
                        mStream.SetLength(0);
                    }
                    // The expected total is the reply length plus what the stream already holds.
                    // For example, 400 bytes held and a 600-byte reply give 1,000; after a first
                    // 100-byte chunk, bytes is 500 and progress is 50.
                    long contentLength = res.ContentLength + mStream.Length;
                    using (Stream res_stream = res.GetResponseStream())
                    {
                        long bytes = mStream.Length;
                        // Reads in 1 KB chunks. There is one progress event per chunk written when the
                        // server sends the length.
                        byte[] buffer = new byte[1024];
                        int data_Len = res_stream.Read(buffer, 0, buffer.Length);
                        while (data_Len > 0)
                        {
                            // On cancel, the chunk just read is dropped without being written.
                            if (mIsCancel)
                            {
                                downArgs.Canceled = true;
                                mIsRuning = false;
                                break;
                            }
                            bytes = data_Len + bytes;
                            mStream.Write(buffer, 0, data_Len);
                            // ContentLength is -1 when the server sends no length, and then no
                            // progress events are raised. The product is computed as a long, so
                            // large files do not overflow int.
                            if (DownloadProgressChangedEvent != null && res.ContentLength >= 0)
                            {
                                downArgs.Progress = (int)((bytes * 100) / contentLength);
                                mProgress = downArgs.Progress;
                                DownloadProgressChangedEvent(this, downArgs);
                            }
                            data_Len = res_stream.Read(buffer, 0, buffer.Length);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Transfer errors are not rethrown; the caller sees them only through Error on
                    // the completion event.
                    downArgs.Error = ex;
                }
                if (mIsCancel)
                {
                    downArgs.Canceled = true;
                }
                mIsRuning = false;
                downArgs.IsRemove = mIsRemove;
                stream.Flush();
                // The stream is disposed even after an error or cancel, so the Stream property
                // then refers to a disposed stream.
                stream.Dispose();
                if (DownloadProgressComplatedEvent != null)
                {
                    DownloadProgressComplatedEvent(this, downArgs);
                }
            }
            catch (Exception ex)
            {
                // Covers failures outside the transfer, such as an invalid URL in
                // WebRequest.Create or a throwing started handler. The completion event is raised
                // only if a handler is attached.
                mIsRuning = false;
                stream.Dispose();
                if (DownloadProgressComplatedEvent != null)
                {
                    downArgs.Error = ex;
                    DownloadProgressComplatedEvent(this, downArgs);
                }
            }
        }

        public bool IsRuning
        {
            get { return mIsRuning; }
        }


        public int Progress
        {
            get { return mProgress; }
        }

        public string Url
        {
            get { return mUrl; }
        }
    }
}
