/*
 * A stand-in for Windows message-mode named pipes on machines that lack them: the server end
 * listens on its Unix domain socket from the moment it is built until it is closed.
 */
using System.Net.Sockets;
using System.Threading.Tasks;

namespace System.IO.Pipes
{
    public sealed class NamedPipeServerStream : PipeStream
    {
        private readonly Socket listener = NewSocket();
        private readonly string path;

        public NamedPipeServerStream(string pipeName, PipeDirection direction, int maxNumberOfServerInstances, PipeTransmissionMode transmissionMode, PipeOptions options)
        {
            path = PathOf(pipeName);
            // A socket file left by a process that ended without closing its pipe would block the name.
            File.Delete(path);
            listener.Bind(new UnixDomainSocketEndPoint(path));
            listener.Listen(maxNumberOfServerInstances);
        }

        /// <summary>
        /// Closing the pipe while it waits makes EndWaitForConnection throw. Once a client is
        /// connected the instance takes no other, so a later client waits for the next instance.
        /// </summary>
        public IAsyncResult BeginWaitForConnection(AsyncCallback callback, object state)
        {
            Task wait = Task.Factory.StartNew(_ =>
            {
                Attach(listener.Accept());
                listener.Dispose();
            }, state, TaskCreationOptions.LongRunning);
            wait.ContinueWith(t => callback?.Invoke(t));
            return wait;
        }

        public void EndWaitForConnection(IAsyncResult asyncResult) => End(asyncResult);

        /// <summary>
        /// There is no impersonation here, so the worker runs as this process.
        /// </summary>
        public void RunAsClient(PipeStreamImpersonationWorker impersonationWorker) => impersonationWorker();

        protected override void Dispose(bool disposing)
        {
            listener.Dispose();
            File.Delete(path);
            base.Dispose(disposing);
        }
    }
}
