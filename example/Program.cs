/*
 * The library's example: "listen NAME" prints and answers each message sent to the pipe NAME until
 * Enter is pressed; "send NAME TEXT" sends TEXT to NAME and prints the answer.
 */
using System;

namespace com.peldavik.fp.Pipeline.Example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            if(args[0] == "listen") {
                PipeServer server = new PipeServer();
                server.OnPipeMessage += message =>
                {
                    Console.WriteLine(message);
                    server.ResponseToClient("received: " + message);
                };
                server.Listen(args[1]);
                Console.ReadLine();
                server.Stop();
            } else {
                PipeClient client = new PipeClient();
                client.OnResponse += Console.WriteLine;
                client.Send(args[2], args[1]);
            }
        }
    }
}
