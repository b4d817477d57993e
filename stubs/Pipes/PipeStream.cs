/*
 * A stand-in for Windows message-mode named pipes on machines that lack them: only the members
 * that the library calls. A pipe is a Unix domain socket whose path is made from the pipe name in
 * the temp folder, and each write goes out as one message: its length in four bytes, then its
 * bytes.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace System.IO.Pipes
{
    public enum PipeDirection { InOut }

    public enum PipeOptions { Asynchronous }

    public enum PipeTransmissionMode { Message }

    public delegate void PipeStreamImpersonationWorker();

    public abstract class PipeStream : Stream
    {
        private Socket socket;
        private NetworkStream stream;

        /// <summary>
        /// Bytes of the current message not read yet.
        /// </summary>
        private int unread;

        protected static Socket NewSocket() => new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);

        protected static string PathOf(string pipeName) => Path.Combine(Path.GetTempPath(), "pipe_" + pipeName);

        protected void Attach(Socket connected)
        {
            socket = connected;
            stream = new NetworkStream(connected, true);
        }

        protected static void End(IAsyncResult asyncResult) => ((Task)asyncResult).GetAwaiter().GetResult();

        public bool IsConnected => socket?.Connected == true;

        public bool IsMessageComplete => unread == 0;

        public PipeTransmissionMode ReadMode { get; set; }

        public override bool CanRead => IsConnected;

        public override bool CanWrite => IsConnected;

        public override bool CanSeek => false;

        public override long Length => throw new NotSupportedException();

        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Flush() { }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if(unread == 0) {
                byte[] header = new byte[4];
                // Once the other end has closed, what it wrote before is read, then 0.
                if(stream.ReadAtLeast(header, 4, false) < 4) {
                    return 0;
                }
                unread = BitConverter.ToInt32(header);
            }
            // A read of no bytes would wait for more data on a socket.
            if(unread == 0 || count == 0) {
                return 0;
            }
            int len = stream.Read(buffer, offset, Math.Min(count, unread));
            unread = len == 0 ? 0 : unread - len;
            return len;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(BitConverter.GetBytes(count));
            stream.Write(buffer, offset, count);
        }

        /// <summary>
        /// Sends at once in the caller's thread, as a Windows pipe copies into its buffer.
        /// </summary>
        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            Task write = new Task(_ => Write(buffer, offset, count), state);
            write.RunSynchronously();
            callback?.Invoke(write);
            return write;
        }

        public override void EndWrite(IAsyncResult asyncResult) => End(asyncResult);

        [DllImport("libc", SetLastError = true)]
        private static extern int ioctl(int fd, ulong request, out int value);

        public void WaitForPipeDrain()
        {
            // SIOCOUTQ counts what this end has sent and the other end has not read yet.
            while(ioctl((int)socket.Handle, 0x5411, out int unsent) == 0 && unsent > 0) {
                Thread.Sleep(1);
            }
        }

        protected override void Dispose(bool disposing)
        {
            stream?.Dispose();
            base.Dispose(disposing);
        }
    }
}
