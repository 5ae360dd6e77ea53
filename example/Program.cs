/*
 * Publishes each line of standard input as an ExampleMessage through a DorvolioClient of the type
 * named by the first argument, after subscribing a handler that prints and counts what arrives.
 * Once input ends, it waits up to 30 seconds for that count to reach the number sent. It returns 0
 * if the count gets there, 1 if it doesn't, and 2 when no argument is given.
 */
using System;
using System.Threading;
using Dorvolio.Core;

namespace Dorvolio.Example
{
    public class ExampleMessage
    {
        public string Text { get; set; }
    }

    /// <summary>
    /// Publishes each line of standard input through the client type named by the first argument and
    /// prints each message that its subscriber receives. Further arguments: user id and password.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Dorvolio.Example.exe <{0}> [user id] [password]", string.Join("|", Enum.GetNames(typeof(DorvolioClientType))));
                return 2;
            }

            var clientType = (DorvolioClientType)Enum.Parse(typeof(DorvolioClientType), args[0]);
            // The handler raises received, possibly on another thread, hence Interlocked and
            // Volatile.Read; published changes only on this thread.
            int published = 0, received = 0;
            using (var client = new DorvolioClient(clientType))
            {
                client.Initialize(properties =>
                {
                    if (args.Length > 1) properties.UserId = args[1];
                    if (args.Length > 2) properties.Password = args[2];
                });

                client.Subscribe<ExampleMessage>("example", message =>
                {
                    Console.WriteLine("Received: {0}", message.Text);
                    Interlocked.Increment(ref received);
                });

                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    client.Publish(new ExampleMessage { Text = line });
                    published++;
                }

                // Say 3 lines were sent and 2 have arrived after 30 seconds: it prints "Only 2 of
                // 3 messages arrived." and returns 1.
                if (!SpinWait.SpinUntil(() => Volatile.Read(ref received) >= published, TimeSpan.FromSeconds(30)))
                {
                    Console.Error.WriteLine("Only {0} of {1} messages arrived.", received, published);
                    return 1;
                }
            }
            return 0;
        }
    }
}
