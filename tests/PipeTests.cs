/*
 * Tests of the library's jobs as a program uses them, over the stand-in pipes off Windows. Each
 * test has its own pipe name; tests of one class run one at a time, so the NLog configuration of
 * one test is not changed by another.
 */
using com.peldavik.fp.Pipeline.Extensions;
using NLog;
using NLog.Targets;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using Xunit;

namespace com.peldavik.fp.Pipeline.Tests
{
    /// <summary>
    /// Drives PipeServer and PipeClient end to end through pipe names, giving each test its own
    /// name so that no test reaches another's server. Most tests register an OnPipeMessage handler
    /// that records or answers, call Listen, send with a client timeout, and call Stop before
    /// asserting on the collected lists. Responses must be called before Send for answers to be
    /// caught. One test joins the raw pipe streams directly to check WriteString and ReadString.
    /// </summary>
    public class PipeTests
    {
        /// <summary>
        /// Longer than the 1 KB read buffer, with a two-byte UTF-8 character across its end.
        /// </summary>
        private static readonly string LongText = new string('a', 1023) + "é" + new string('b', 1500);

        /// <summary>
        /// The returned list is filled by the client's OnResponse event and stays empty if no
        /// answer arrives.
        /// </summary>
        private static List<string> Responses(PipeClient client)
        {
            List<string> responses = new List<string>();
            client.OnResponse += responses.Add;
            return responses;
        }

        [Fact]
        public void ListenPassesEachMessageInOrder()
        {
            PipeServer server = new PipeServer();
            List<string> messages = new List<string>();
            server.OnPipeMessage += messages.Add;
            server.Listen("test-listen");
            PipeClient client = new PipeClient();
            client.Send("one", "test-listen", 5000);
            // A second Send to the same name must reach the same server, and the assertion expects
            // its message after the first.
            client.Send("two", "test-listen", 5000);
            server.Stop();
            Assert.Equal(new[] { "one", "two" }, messages);
        }

        [Fact]
        public void StopEndsListening()
        {
            PipeServer server = new PipeServer();
            server.Listen("test-stop");
            server.Stop();
            PipeClient client = new PipeClient();
            List<string> responses = Responses(client);
            // Once Stop has run, nothing answers on this name, so Send is expected to return after
            // its 300 ms timeout without throwing or receiving a response.
            client.Send("one", "test-stop", 300);
            Assert.Empty(responses);
        }

        [Fact]
        public void ResponseToClientAnswersTheSender()
        {
            PipeServer server = new PipeServer();
            server.OnPipeMessage += message => server.ResponseToClient("pong:" + message);
            server.Listen("test-response");
            PipeClient client = new PipeClient();
            List<string> responses = Responses(client);
            client.Send("ping", "test-response", 5000);
            client.Send("ping", "test-response", 5000);
            server.Stop();
            Assert.Equal(new[] { "pong:ping", "pong:ping" }, responses);
        }

        [Fact]
        public void SendWithNoServerReturnsAfterTimeout()
        {
            PipeClient client = new PipeClient();
            List<string> responses = Responses(client);
            Stopwatch watch = Stopwatch.StartNew();
            client.Send("one", "test-no-server", 300);
            // The connect loop gives up only once at least the timeout has passed, so 300 ms is
            // the floor, and 3000 ms leaves room for slow machines.
            Assert.InRange(watch.ElapsedMilliseconds, 300, 3000);
            Assert.Empty(responses);
        }

        [Fact]
        public void ExtensionsCarryAWholeLongMessage()
        {
            using NamedPipeServerStream server = new NamedPipeServerStream("test-extensions", PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous);
            using NamedPipeClientStream client = new NamedPipeClientStream(".", "test-extensions", PipeDirection.InOut, PipeOptions.Asynchronous);
            // Waiting starts before Connect so that EndWaitForConnection has an accept to finish,
            // and any failure of that accept is rethrown there.
            IAsyncResult wait = server.BeginWaitForConnection(null, null);
            client.Connect(5000);
            server.EndWaitForConnection(wait);
            // The text is 2525 UTF-8 bytes (1023, then 2 for é, then 1500), so a 1024-byte read
            // ends between the two bytes of é and the reader must join the pieces.
            client.WriteString(LongText);
            Assert.Equal(LongText, server.ReadString());
        }

        [Fact]
        public void HandlerExceptionIsLoggedAndListeningGoesOn()
        {
            MemoryTarget memory = new MemoryTarget { Layout = "${level}|${message}" };
            // Only Fatal entries reach the memory target, each written as level|message.
            LogManager.Setup().LoadConfiguration(c => c.ForLogger().FilterMinLevel(LogLevel.Fatal).WriteTo(memory));
            PipeServer server = new PipeServer();
            List<string> messages = new List<string>();
            server.OnPipeMessage += message =>
            {
                if(message == "bad") {
                    throw new InvalidOperationException();
                }
                messages.Add(message);
            };
            server.Listen("test-handler-throws");
            PipeClient client = new PipeClient();
            client.Send("bad", "test-handler-throws", 5000);
            client.Send("good", "test-handler-throws", 5000);
            server.Stop();
            Assert.Contains(memory.Logs, log => log.StartsWith("Fatal|") && log.Contains(nameof(HandlerExceptionIsLoggedAndListeningGoesOn)));
            // The handler throws on "bad" before adding it, so only "good" is recorded, and that
            // second message shows the server kept listening after the exception.
            Assert.Equal(new[] { "good" }, messages);
        }

        [Fact]
        public void LongMessageArrivesWholeBothWays()
        {
            PipeServer server = new PipeServer();
            List<string> messages = new List<string>();
            server.OnPipeMessage += message =>
            {
                messages.Add(message);
                // Echoing the message sends the same 2525 bytes back, so the client's read of a
                // long answer is checked as well.
                server.ResponseToClient(message);
            };
            server.Listen("test-long");
            PipeClient client = new PipeClient();
            List<string> responses = Responses(client);
            client.Send(LongText, "test-long", 5000);
            server.Stop();
            Assert.Equal(new[] { LongText }, messages);
            Assert.Equal(new[] { LongText }, responses);
        }
    }
}
