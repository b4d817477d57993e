/*
 * Accepts one client at a time on a named pipe, reads one message per connection and hands it to
 * OnPipeMessage subscribers on a thread pool task. Listen builds the pipe instance and starts an
 * asynchronous wait. OnRequest then reads the message, dispatches it, closes that instance, and
 * builds and waits on a fresh one, so listening continues after each message. The pipeServer field
 * is shared by these steps, Stop and ResponseToClient, and it is replaced after every request.
 * Subscriber exceptions are logged with the innermost stack trace. A failed Listen throws to its
 * caller, while a failed connection ends only itself and listening goes on until Stop.
 */
using com.peldavik.fp.Pipeline.Extensions;
using NLog;
using System;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace com.peldavik.fp.Pipeline
{
    public delegate void MessageReceivedHandler(string message);

    /// <summary>
    /// 管道服务
    /// </summary>
    public class PipeServer
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        public event MessageReceivedHandler OnPipeMessage;

        /// <summary>
        /// 管道名称
        /// </summary>
        private string _pipeName;

        private NamedPipeServerStream pipeServer;

        /// <summary>
        /// Held by Stop and by OnRequest while it replaces the pipe, so that Stop is never undone.
        /// </summary>
        private readonly object sync = new object();

        private NamedPipeServerStream BuildPipeServer(string pipeName)
        {
            // A limit of one instance per pipe name means the previous instance must be closed
            // before the next is built; message mode keeps each client write a separate message.
            return new NamedPipeServerStream(pipeName,
                                            PipeDirection.InOut,
                                            1,
                                            PipeTransmissionMode.Message,
                                            PipeOptions.Asynchronous);
        }

        /// <summary>
        /// 停止监听
        /// </summary>
        public void Stop()
        {
            // Call only after Listen, because pipeServer is unset before that.
            lock(sync) {
                pipeServer.Close();
                pipeServer = null;
            }
        }

        /// <summary>
        /// 命名管道监听
        /// </summary>
        /// <param name="pipeName"></param>
        public void Listen(string pipeName)
        {
            // Any error creating the pipe or starting the wait reaches the caller.
            _pipeName = pipeName;
            pipeServer = BuildPipeServer(pipeName);
            //开启一个异步线程监听命名管道的数据
            pipeServer.BeginWaitForConnection(iar =>
            {
                OnRequest(iar);
            }, pipeServer);
        }

        /// <summary>
        /// 消息派发
        /// </summary>
        /// <param name="message"></param>
        private Task DispatchMessage(string message)
        {
            // Subscribers run on a background task, and OnRequest waits for it, and for the
            // logging of their exception, before it rebuilds the pipe.
            return Task.Factory.StartNew(() =>
            {
                OnPipeMessage?.Invoke(message);
            }).ContinueWith(t =>
            {
                if(t.IsFaulted) {
                    Exception e = t.Exception;
                    // Unwraps nested AggregateException layers down to the first non-aggregate
                    // inner exception.
                    while(e is AggregateException && e.InnerException != null) {
                        e = e.InnerException;
                    }
                    logger.Fatal(e.StackTrace);
                }
            });
        }

        /// <summary>
        /// 向客户端发送回复信息
        /// </summary>
        /// <param name="message"></param>
        public void ResponseToClient(string message)
        {
            // Uses the instance that pipeServer holds, which OnRequest replaces only after the
            // OnPipeMessage subscribers have run, so their answer reaches the client that sent the
            // message.
            PipeProtocolString response = new PipeProtocolString(pipeServer);
            response.ResponseString(message);
        }

        private void OnRequest(IAsyncResult iar)
        {
            // Get the pipe
            try {
                NamedPipeServerStream pipeStream = (NamedPipeServerStream)iar.AsyncState;

                // End waiting for the connection
                pipeStream.EndWaitForConnection(iar);
                PipeProtocolString protocolString = new PipeProtocolString(pipeStream);
                // Blocks this callback until the client's whole message has arrived.
                string inMessage = protocolString.ReadString();
                DispatchMessage(inMessage).Wait();
                lock(sync) {
                    //close and build new pipe
                    pipeServer.Close();

                    pipeServer = null;
                    // A fresh instance is needed because the closed one cannot accept another
                    // connection.
                    pipeServer = BuildPipeServer(_pipeName);
                    pipeServer.BeginWaitForConnection(iar1 =>
                    {
                        OnRequest(iar1);
                    }, pipeServer);
                }
            } catch {
                // A failed wait or read ends only this connection, so unless Stop has run, listen
                // again; a failure there has no caller to reach.
                try {
                    lock(sync) {
                        if(pipeServer != null) {
                            pipeServer.Close();
                            Listen(_pipeName);
                        }
                    }
                } catch {
                    //ignore
                }
            }
        }
    }
}
