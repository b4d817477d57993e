/*
 * Sends one UTF-8 text message to a named pipe on the local machine and raises OnResponse with the
 * reply read back on the same connection. Each call opens its own client stream, connects within
 * the timeout, writes through PipeProtocolString, waits for the server to drain the pipe, then
 * reads one whole reply before closing.
 */
using com.peldavik.fp.Pipeline.Extensions;
using System;
using System.IO.Pipes;

namespace com.peldavik.fp.Pipeline
{
    /// <summary>
    /// 管道客户端
    /// </summary>
    public class PipeClient
    {
        public delegate void MessageResponseHandler(string serverResponse);

        /// <summary>
        /// 服务端回复监听
        /// </summary>
        public event MessageResponseHandler OnResponse;

        /// <summary>
        /// 发送消息到服务端
        /// </summary>
        /// <param name="sendStr"></param>
        /// <param name="pipeName"></param>
        /// <param name="timeOut"></param>
        public void Send(string sendStr, string pipeName, int timeOut = 10000)
        {
            try {
                //默认超时时间为10秒

                using NamedPipeClientStream pipeClient = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                if(!pipeClient.IsConnected) {
                    // Connect throws TimeoutException after timeOut milliseconds (10000 by
                    // default); the catch below swallows only that exception, so OnResponse is not
                    // raised.
                    pipeClient.Connect(timeOut);
                }
                // Message read mode lets ReadString use IsMessageComplete to join one whole reply.
                pipeClient.ReadMode = PipeTransmissionMode.Message;
                PipeProtocolString client = new PipeProtocolString(pipeClient);
                client.WriteString(sendStr);
                // Blocks until the server has read every written byte.
                pipeClient.WaitForPipeDrain();
                if(pipeClient.CanRead) {
                    string response = client.ReadString();
                    OnResponse?.Invoke(response);
                }
                pipeClient.Close();
            } catch(TimeoutException) {
                //ignore
            }
        }
    }
}
