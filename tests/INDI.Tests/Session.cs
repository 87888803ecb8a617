using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using INDI;
using Xunit;

namespace INDI.Tests
{
    /// <summary>
    /// A Channel joined as the driver programs join it, on input that the test types and output
    /// that it reads message by message.
    /// </summary>
    class Session : IDisposable
    {
        private readonly BlockingCollection<int> input = new BlockingCollection<int>();
        private readonly StringWriter output = new StringWriter();
        private readonly Served channel;
        private int read;

        public Session(params string[] drivers)
        {
            channel = new Served(drivers.ToList(), output, new Input(input));
        }

        public void Send(string xml)
        {
            foreach (char ch in xml)
            {
                input.Add(ch);
            }
        }

        /// <summary>
        /// Waits for the next line that holds each part in order, and returns it.
        /// </summary>
        public string Expect(params string[] parts)
        {
            for (DateTime end = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < end; Thread.Sleep(20))
            {
                string all = text();
                for (int next; (next = all.IndexOf('\n', read)) >= 0; read = next + 1)
                {
                    string line = all.Substring(read, next - read);
                    if (holds(line, parts))
                    {
                        read = next + 1;
                        return line;
                    }
                }
            }
            throw new Xunit.Sdk.XunitException("No line with " + string.Join(" ... ", parts) + " in:\n" + text());
        }

        /// <summary>
        /// Checks that no such line comes within the given time.
        /// </summary>
        public void Absent(double seconds, params string[] parts)
        {
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            Assert.DoesNotContain(text().Substring(read).Split('\n'), line => holds(line, parts));
        }

        /// <summary>
        /// Sends one new switch, number or text vector with its members given as name and value pairs.
        /// </summary>
        public void New(string kind, string device, string property, params string[] members)
        {
            string xml = "<new" + kind + "Vector device='" + device + "' name='" + property + "'>";
            for (int index = 0; index < members.Length; index += 2)
            {
                xml += "<one" + kind + " name='" + members[index] + "'>" + members[index + 1] + "</one" + kind + ">";
            }
            Send(xml + "</new" + kind + "Vector>\n");
        }

        public void Connect(string device)
        {
            New("Switch", device, "CONNECTION", "CONNECT", "On");
            Expect("<setSwitchVector device='" + device + "' name='CONNECTION' state='Ok'");
        }

        /// <summary>
        /// Ends the input, and waits until the channel has disposed of its devices.
        /// </summary>
        public void Dispose()
        {
            input.CompleteAdding();
            channel.Ended.Wait(TimeSpan.FromSeconds(10));
        }

        private string text()
        {
            lock (output)
            {
                return output.ToString();
            }
        }

        private static bool holds(string line, string[] parts)
        {
            int at = 0;
            foreach (string part in parts)
            {
                at = line.IndexOf(part, at, StringComparison.Ordinal);
                if (at < 0)
                {
                    return false;
                }
                at += part.Length;
            }
            return true;
        }

        private class Served : Channel
        {
            public readonly ManualResetEventSlim Ended = new ManualResetEventSlim();

            public Served(List<string> drivers, TextWriter writer, TextReader reader) : base(drivers, writer, reader) { }

            public override void Dispose(bool shutdown)
            {
                base.Dispose(shutdown);
                Ended.Set();
            }
        }

        private class Input : TextReader
        {
            private readonly BlockingCollection<int> characters;

            public Input(BlockingCollection<int> characters)
            {
                this.characters = characters;
            }

            public override int Read()
            {
                int ch;
                return characters.TryTake(out ch, Timeout.Infinite) ? ch : -1;
            }
        }
    }
}
