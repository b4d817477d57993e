/*
 * A stand-in for Windows message-mode named pipes on machines that lack them: the client end
 * connects to the Unix domain socket of the server of that name.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;

namespace System.IO.Pipes
{
    public sealed class NamedPipeClientStream : PipeStream
    {
        private readonly string pipeName;

        public NamedPipeClientStream(string serverName, string pipeName, PipeDirection direction, PipeOptions options)
        {
            this.pipeName = pipeName;
        }

        /// <summary>
        /// Tries until a server of that name accepts, and throws TimeoutException after timeout milliseconds.
        /// </summary>
        public void Connect(int timeout)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while(true) {
                Socket socket = NewSocket();
                try {
                    socket.Connect(new UnixDomainSocketEndPoint(PathOf(pipeName)));
                    Attach(socket);
                    return;
                } catch(SocketException) {
                    socket.Dispose();
                    if(watch.ElapsedMilliseconds >= timeout) {
                        throw new TimeoutException();
                    }
                    Thread.Sleep(10);
                }
            }
        }
    }
}
