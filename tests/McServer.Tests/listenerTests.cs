using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// listener keeps its byte total, session numbers and accept event in static fields
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace McServer.Tests
{
    /// <summary>
    /// Runs listener.tcp on BackgroundWorkers with one shared CancellationTokenSource, as app does,
    /// and talks to it through real TcpClients on 127.0.0.1.
    /// </summary>
    public class listenerTests : IDisposable
    {
        // every label listener sets, as label code and text, in order
        static readonly List<KeyValuePair<int, string>> labels = new List<KeyValuePair<int, string>>();

        static listenerTests()
        {
            listener.UpdateLabel += (text, id) => { lock (labels) labels.Add(new KeyValuePair<int, string>(id, text)); };
        }

        readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly List<BackgroundWorker> workers = new List<BackgroundWorker>();
        // the error each finished worker ended with, null for none
        readonly ConcurrentDictionary<BackgroundWorker, Exception> ended = new ConcurrentDictionary<BackgroundWorker, Exception>();
        CancellationTokenSource cts = new CancellationTokenSource();

        public listenerTests()
        {
            Directory.CreateDirectory(folder);
            lock (labels) labels.Clear();
        }

        public void Dispose()
        {
            stop();
            Directory.Delete(folder, true);
        }

        // What app's Start button runs for server bgwid.
        BackgroundWorker start(int bgwid, string port, string size = "100KB", string path = null)
        {
            BackgroundWorker worker = new BackgroundWorker { WorkerSupportsCancellation = true };
            CancellationTokenSource source = cts;
            worker.DoWork += (s, e) => listener.tcp(bgwid, "127.0.0.1", port, path ?? folder, size, worker, e, source);
            worker.RunWorkerCompleted += (s, e) => ended[worker] = e.Error;
            workers.Add(worker);
            // started outside xunit's synchronization context, which would wait for the worker
            // to end before Dispose could stop it
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            worker.RunWorkerAsync();
            SynchronizationContext.SetSynchronizationContext(context);
            return worker;
        }

        // What app's StopListener does, then waits for every worker to end.
        void stop()
        {
            foreach (BackgroundWorker worker in workers.Where(w => w.IsBusy))
            {
                worker.CancelAsync();
            }
            cts.Cancel();
            cts = new CancellationTokenSource();
            Assert.True(waitFor(() => workers.All(ended.ContainsKey)), "a worker did not end");
        }

        static bool waitFor(Func<bool> condition)
        {
            return SpinWait.SpinUntil(() => { Thread.Sleep(20); return condition(); }, TimeSpan.FromSeconds(20));
        }

        static string[] texts(int id)
        {
            lock (labels) return labels.Where(l => l.Key == id).Select(l => l.Value).ToArray();
        }

        static string freePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port.ToString();
        }

        // Connects once the listener is up.
        static TcpClient connect(string port)
        {
            TcpClient client = null;
            Assert.True(waitFor(() =>
            {
                try { client = new TcpClient("127.0.0.1", int.Parse(port)); return true; }
                catch (SocketException) { return false; }
            }), "nothing listens on " + port);
            return client;
        }

        // Connects, writes each chunk a moment apart and closes right after the last.
        static void send(string port, params byte[][] chunks)
        {
            using (TcpClient client = connect(port))
            {
                foreach (byte[] chunk in chunks)
                {
                    Thread.Sleep(50);
                    client.GetStream().Write(chunk, 0, chunk.Length);
                }
            }
        }

        static byte[] data(int length)
        {
            byte[] bytes = new byte[length];
            new Random(length).NextBytes(bytes);
            return bytes;
        }

        // part files of this test's folder, oldest session and part first
        string[] parts()
        {
            return Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        // Waits until the session has been counted and ended and the parts hold total bytes.
        void waitForSession(int total)
        {
            Assert.True(waitFor(() => texts(11).Contains("1 active session(s)") && texts(11).Last() == "0 active session(s)"
                && parts().Sum(f => new FileInfo(f).Length) == total), "session did not end with " + total + " bytes saved");
        }

        [Fact]
        public void receive_saves_each_session_into_a_part_and_updates_the_labels()
        {
            listener.totalBytes = 0;
            string port = freePort();
            start(1, port);
            // a second server running beside it takes none of server 1's clients
            start(2, freePort());

            byte[] first = data(1000), second = data(2000), third = data(3000);
            send(port, first, second, third);
            waitForSession(6000);
            string part = Assert.Single(parts());
            Assert.Matches(new Regex(@"^server1_session\d{3}_00000000_\d{8}_\d{2}-\d{2}-\d{2}-\d{6}\.tcp$"), Path.GetFileName(part));
            Assert.Equal(first.Concat(second).Concat(third), File.ReadAllBytes(part));
            Assert.Equal("6 KB", texts(14).Last());

            // a short message followed at once by the close is still saved whole
            byte[] message = data(100);
            lock (labels) labels.Clear();
            send(port, message);
            waitForSession(6100);
            Assert.Equal(message, File.ReadAllBytes(parts()[1]));

            // two clients sending at once each get their own bytes saved; the small chunks keep
            // both sessions open until both run
            byte[][] one = Enumerable.Repeat(data(1000), 30).Append(data(3000000)).ToArray(),
                two = Enumerable.Repeat(data(1001), 30).Append(data(3000001)).ToArray();
            lock (labels) labels.Clear();
            Thread other = new Thread(() => send(port, two));
            other.Start();
            send(port, one);
            other.Join();
            waitForSession(6066131);
            Assert.Equal(new[] { one, two }.Select(c => c.SelectMany(b => b)), parts().Skip(2)
                .GroupBy(f => Regex.Match(f, @"_session(\d+)_").Value).Select(g => g.SelectMany(File.ReadAllBytes)).OrderBy(b => b.Count()));
        }

        [Fact]
        public void rollover_starts_a_new_part_when_the_size_is_reached()
        {
            string port = freePort();
            start(1, port, "100KB");

            byte[] sent = data(150000);
            send(port, sent);
            waitForSession(150000);
            string[] files = parts();
            Assert.Equal(new long[] { 102400, 47600 }, files.Select(f => new FileInfo(f).Length));
            Assert.Contains("_00000001_", files[1]);
            Assert.Equal(sent, files.SelectMany(File.ReadAllBytes));
        }

        [Fact]
        public void stop_ends_the_worker_and_a_new_start_receives_again()
        {
            string port = freePort();
            start(1, port);
            Assert.True(waitFor(() => texts(11).Any()));
            stop();
            Assert.Null(ended[workers[0]]);
            Assert.Equal("Listening stopped gracefully...", texts(12).Last());

            start(1, port);
            byte[] message = data(500);
            send(port, message);
            waitForSession(500);
            Assert.Equal(message, File.ReadAllBytes(Assert.Single(parts())));
        }

        [Fact]
        public void errors_end_the_worker_with_the_error_and_stopped_labels()
        {
            // a port already in use fails at Start
            TcpListener busy = new TcpListener(IPAddress.Loopback, 0);
            busy.Start();
            BackgroundWorker worker = start(2, ((IPEndPoint)busy.LocalEndpoint).Port.ToString());
            Assert.True(waitFor(() => ended.ContainsKey(worker)));
            busy.Stop();
            Assert.Equal(new[] { "An exception received. Check logs for details" }, texts(23));
            Assert.Equal("Listening stopped gracefully...", texts(22).Last());

            // an empty port ends the worker with the parse error, still through the stopped label
            worker = start(3, "");
            Assert.True(waitFor(() => ended.ContainsKey(worker)));
            Assert.IsType<FormatException>(ended[worker]);
            Assert.Equal(new[] { "Listening stopped gracefully..." }, texts(32));

            // a part file that cannot be written ends the session: the client is closed and uncounted
            string port = freePort();
            start(4, port, path: Path.Combine(folder, "missing"));
            using (TcpClient client = connect(port))
            {
                client.GetStream().Write(data(100), 0, 100);
                client.ReceiveTimeout = 10000;
                Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
            }
            Assert.Equal(new[] { "An exception received. Check logs for details" }, texts(43));
            Assert.True(waitFor(() => texts(41).Last() == "0 active session(s)"));
        }

        [Fact]
        public void IndexOfBytes_finds_the_first_match_and_gives_minus_one_otherwise()
        {
            // the partial match 1 2 at index 0 fails on the third byte
            Assert.Equal(2, listener.IndexOfBytes(new byte[] { 1, 2, 1, 2, 3 }, new byte[] { 1, 2, 3 }));
            Assert.Equal(1, listener.IndexOfBytes(new byte[] { 1, 1, 2 }, new byte[] { 1, 2 }));
            Assert.Equal(-1, listener.IndexOfBytes(new byte[] { 1, 2, 4 }, new byte[] { 1, 2, 3 }));
            Assert.Equal(-1, listener.IndexOfBytes(new byte[] { 1, 2, 3 }, new byte[0]));
        }
    }
}
