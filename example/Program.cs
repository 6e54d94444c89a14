using System;
using System.Diagnostics;

namespace Zalbevan.Example {
    public static class Program {
        /// <summary>
        /// Connects to the host through the given port file, asks for its version, sends one
        /// message and prints the events it pushes until Enter is pressed
        /// </summary>
        public static void Main(String[] args) {
            if (args.Length != 1) {
                Console.Error.WriteLine("usage: Example <port file>");
                return;
            }
            Trace.Listeners.Add(new ConsoleTraceListener());
            var connection = new ControlSurfaceConnection();
            connection.Connected += (sender, e) => Console.WriteLine("Connected");
            connection.Disconnected += (sender, e) => Console.WriteLine("Disconnected");
            connection.EventReceived += (sender, e) => Console.WriteLine($"Event: {e.Message}");
            connection.Init(args[0]);
            connection.Connect();
            Console.WriteLine($"Reply: {connection.SendAndReceive("{\"event\":\"version\"}")}");
            connection.Send("{\"event\":\"hello\"}");
            Console.WriteLine("Press Enter to quit");
            Console.ReadLine();
            connection.Dispose();
        }
    }
}
