/*
 * Extension methods that read and write UTF-8 strings directly on any PipeStream, with the same
 * logic as PipeProtocolString. Reads gather 1 KB chunks until the pipe reports the message
 * complete. Writes run asynchronously, and any error in their callback is swallowed.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace com.peldavik.fp.Pipeline.Extensions
{
    public static class PipeExtensions
    {
        /// <summary>
        /// Shared by every call; the other end of the pipe must also use UTF-8.
        /// </summary>
        private static Encoding streamEncoding = Encoding.UTF8;

        /// <summary>
        /// 读取字符串
        /// </summary>
        /// <returns></returns>
        public static string ReadString(this PipeStream pipeStream)
        {
            byte[] readMsg = new byte[1024];
            using(MemoryStream memoryStream = new MemoryStream()) {
                do {
                    int len = pipeStream.Read(readMsg, 0, readMsg.Length);
                    memoryStream.Write(readMsg, 0, len);

                } while(!pipeStream.IsMessageComplete);
                return streamEncoding.GetString(memoryStream.ToArray());
            }
        }

        /// <summary>
        /// 写入字符串
        /// </summary>
        /// <param name="outString"></param>
        public static void WriteString(this PipeStream pipeStream, string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            // Returns at once, so the caller cannot observe when the write completes or whether it
            // failed.
            pipeStream.BeginWrite(outBuffer, 0, outBuffer.Length, AsyncSend, pipeStream);
        }

        private static void AsyncSend(IAsyncResult iar)
        {
            try {
                // Get the pipe
                PipeStream pipeStream = (PipeStream)iar.AsyncState;
                pipeStream.EndWrite(iar);
                pipeStream.Flush();
            } catch(Exception) {
                //ignore
            }
        }
    }
}
