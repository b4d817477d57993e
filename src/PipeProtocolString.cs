/*
 * Wraps a pipe stream to send and receive UTF-8 strings as single pipe messages. ReadString blocks
 * and gathers 1 KB chunks until the current message is complete. WriteString starts an
 * asynchronous write whose callback ends it and flushes. ResponseString works only on a server
 * stream and writes a reply while impersonating the connected client through RunAsClient.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;

namespace com.peldavik.fp.Pipeline
{
    internal class PipeProtocolString
    {
        /// <summary>
        /// Carries the reply text into the parameterless callback that RunAsClient accepts.
        /// </summary>
        private class ResponseText
        {
            private string responseMessage;
            private PipeProtocolString pipeProtocol;

            public ResponseText(PipeProtocolString pipeProtocol, string message)
            {
                this.pipeProtocol = pipeProtocol;
                this.responseMessage = message;
            }

            public void Response()
            {
                pipeProtocol.WriteString(this.responseMessage);
            }
        }

        private PipeStream pipeStream;
        private Encoding streamEncoding;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="ioStream"></param>
        public PipeProtocolString(PipeStream ioStream)
        {
            pipeStream = ioStream;
            streamEncoding = Encoding.UTF8;
        }

        /// <summary>
        /// 读取字符串
        /// </summary>
        /// <returns></returns>

        public string ReadString()
        {
            byte[] readMsg = new byte[1024];
            using(MemoryStream memoryStream = new MemoryStream()) {
                do {
                    // Each Read returns at most 1024 bytes, so longer messages take several
                    // passes; 2500 bytes arrive as 1024, 1024 and 452.
                    int len = pipeStream.Read(readMsg, 0, readMsg.Length);
                    memoryStream.Write(readMsg, 0, len);

                } while(!pipeStream.IsMessageComplete);
                // Decoding happens only after all chunks are joined, so a multi-byte UTF-8
                // character split across two chunks still decodes correctly.
                return streamEncoding.GetString(memoryStream.ToArray());
            }
        }

        /// <summary>
        /// 写入字符串
        /// </summary>
        /// <param name="outString"></param>

        public void WriteString(string outString)
        {
            byte[] outBuffer = streamEncoding.GetBytes(outString);
            // Returns before the write finishes; the pipe is passed as state so AsyncSend can end
            // the write.
            pipeStream.BeginWrite(outBuffer, 0, outBuffer.Length, AsyncSend, pipeStream);
        }

        public void ResponseString(string message)
        {
            // On a client stream the call does nothing.
            if(pipeStream is NamedPipeServerStream serverStream) {
                ResponseText responseText = new ResponseText(this, message);
                serverStream.RunAsClient(responseText.Response);
            }
        }

        private void AsyncSend(IAsyncResult iar)
        {
            try {
                // Get the pipe
                PipeStream pipeStream = (PipeStream)iar.AsyncState;
                // Errors from ending the write or flushing are swallowed, so the caller never sees
                // a failed send.
                pipeStream.EndWrite(iar);
                pipeStream.Flush();
            } catch(Exception) {
                //ignore
            }
        }
    }
}
