/*
 * Exercises the receiver web-configuration client end to end and in parts. Query runs a one-shot
 * loopback TCP server that checks the request frame and replies with bytes built by Frame and
 * Reply. ParseResponse, ValidUrl and WebConfigJson.Parse are then checked directly against the
 * rules that make them throw or return false. Harness drives WebConfigLink with a fake query, a
 * settable clock and an instant delay, so the tests decide when each reply arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PMPlayerWPF.Tests
{
    /// <summary>
    /// The receiver's web configuration page: the framed query, its reply rules, the strict JSON
    /// reader, and the link that each device row drives.
    /// </summary>
    public class WebConfigTests
    {
        /// <summary>
        /// Sent as the expected uid by Query and ParseResponse, and echoed as serverId by Reply, so
        /// a reply matches unless a test changes one side.
        /// </summary>
        const string Uid = "AAECAwQFBgcICQoLDA0ODw==";

        /// <summary>
        /// Builds a six-byte header followed by the UTF-8 JSON; kind lets a test send a header the
        /// client must reject.
        /// </summary>
        static byte[] Frame(string json, byte kind = 20)
        {
            byte[] doc = Encoding.UTF8.GetBytes(json);
            byte[] frame = new byte[6 + doc.Length];
            // Byte 0 stays zero, and bytes 4 and 5 hold the payload length high byte first, so a
            // 300-byte body gives 1 and 44.
            frame[1] = kind; frame[2] = 2; frame[3] = 1; frame[4] = (byte)(doc.Length >> 8); frame[5] = (byte)doc.Length;
            Buffer.BlockCopy(doc, 0, frame, 6, doc.Length);
            return frame;
        }

        static string Reply(string requestId, string status = "ok", string url = "http://192.0.2.10/")
        {
            // Fields are concatenated without escaping, so callers pass only ids, statuses and
            // URLs that need none.
            return "{\"schemaVersion\":1,\"requestId\":\"" + requestId + "\",\"status\":\"" + status + "\",\"serverId\":\"" + Uid + "\",\"url\":\"" + url + "\"}";
        }

        /// <summary>
        /// Serves one query on 127.0.0.1: answer gets the request's id and gives the bytes to send
        /// back, or null to stay silent.
        /// </summary>
        static async Task<WebConfigResult> Query(Func<string, byte[]> answer, CancellationToken token = default(CancellationToken))
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint before
            // the client connects.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Task server = Task.Run(async () =>
                {
                    using (TcpClient client = await listener.AcceptTcpClientAsync())
                    {
                        NetworkStream stream = client.GetStream();
                        byte[] buffer = new byte[4096];
                        int read = 0;
                        // Reads until the header is in and the length in bytes 4 and 5 is covered;
                        // a 50-byte body needs 56 bytes read.
                        while (read < 6 || read < 6 + ((buffer[4] << 8) | buffer[5]))
                            read += await stream.ReadAsync(buffer, read, buffer.Length - read);
                        // The request header must carry 19 where replies carry 20, with the same
                        // bytes 2 and 3.
                        Assert.Equal(new byte[] { 0, 19, 2, 1 }, new[] { buffer[0], buffer[1], buffer[2], buffer[3] });
                        string request = Encoding.UTF8.GetString(buffer, 6, read - 6);
                        // The reply must echo this id, so the lowercase hex id the client
                        // generated is pulled from the request JSON.
                        byte[] reply = answer(Regex.Match(request, "\"requestId\":\"([0-9a-f]+)\"").Groups[1].Value);
                        if (reply != null) await stream.WriteAsync(reply, 0, reply.Length);
                        // Hold the connection until the client gives up or has read the reply.
                        try { await stream.ReadAsync(buffer, 0, 1); } catch (Exception) { }
                    }
                });
                // QueryOnce applies its own time limit, so a silent server still ends with a
                // timeout outcome.
                WebConfigResult result = await WebConfigClient.QueryOnce("127.0.0.1", port, Uid, token);
                // Awaiting the server task brings any failed header assertion inside it back into
                // the test.
                await server;
                return result;
            }
            finally { listener.Stop(); }
        }

        [Fact]
        public async Task AnOkReplyGivesItsUrl()
        {
            WebConfigResult result = await Query(id => Frame(Reply(id)));
            Assert.Equal("ok", result.Outcome);
            Assert.Equal("http://192.0.2.10/", result.Url);
        }

        [Fact]
        public async Task ABadHeaderOrBadJsonIsAnInvalidResponse()
        {
            // Kind 21 is not the reply kind, so a well-formed body is still rejected and the URL
            // stays empty.
            WebConfigResult header = await Query(id => Frame(Reply(id), kind: 21));
            Assert.Equal("invalid_response", header.Outcome);
            Assert.Equal("", header.Url);

            // A body cut off after the first field fails to parse and gives the same outcome as a
            // bad header.
            WebConfigResult json = await Query(id => Frame("{\"schemaVersion\":1,"));
            Assert.Equal("invalid_response", json.Outcome);
        }

        [Fact]
        public async Task SilenceTimesOutAndACancelledTokenIsCancelled()
        {
            WebConfigResult silent = await Query(id => null);
            Assert.Equal("timeout", silent.Outcome);

            using (var cancel = new CancellationTokenSource())
            {
                // Cancelling inside answer happens after the request arrives, so the token fires
                // while the client waits for a reply.
                WebConfigResult cancelled = await Query(id => { cancel.Cancel(); return null; }, cancel.Token);
                Assert.Equal("cancelled", cancelled.Outcome);
            }
        }

        static void Refused(string json, string discoveryUid = Uid)
        {
            Assert.Throws<FormatException>(() => WebConfigClient.ParseResponse(Encoding.UTF8.GetBytes(json), "r1", discoveryUid));
        }

        [Fact]
        public void AReplyMustAnswerThisRequestFromTheSameServer()
        {
            Assert.Equal("http://192.0.2.10/", WebConfigClient.ParseResponse(Encoding.UTF8.GetBytes(Reply("r1")), "r1", Uid).Url);
            Refused(Reply("r2"));
            // The reader turns 1.0 into a double, and the version is only taken as an integer.
            Refused(Reply("r1").Replace("\"schemaVersion\":1", "\"schemaVersion\":1.0"));
            // A reply whose serverId differs from the expected uid is refused even when everything
            // else matches.
            Refused(Reply("r1"), "AAAAAAAAAAAAAAAAAAAAAA==");
            // A shorter serverId that is not the expected uid is refused.
            Refused(Reply("r1").Replace(Uid, "AAEC"));
            // Renaming the url key leaves the reply without a required field.
            Refused(Reply("r1").Replace("\"url\"", "\"link\""));
            // Without a discovery uid any server is taken, and an empty serverId is allowed.
            Assert.Equal("ok", WebConfigClient.ParseResponse(Encoding.UTF8.GetBytes(Reply("r1").Replace(Uid, "")), "r1", "").Outcome);
            // Once an expected uid is given, an empty serverId no longer matches it.
            Refused(Reply("r1").Replace(Uid, ""));
        }

        [Fact]
        public void OnlyOkCarriesAUrlAndOnlyKnownStatusesAreTaken()
        {
            // A status other than ok is accepted only with an empty URL.
            Assert.Equal("unavailable", WebConfigClient.ParseResponse(Encoding.UTF8.GetBytes(Reply("r1", "unavailable", "")), "r1", Uid).Outcome);
            Refused(Reply("r1", "unavailable"));
            // An unknown status is refused even with an empty URL.
            Refused(Reply("r1", "busy", ""));
            // An ok reply is checked with ValidUrl, so a loopback address makes the whole reply
            // fail.
            Refused(Reply("r1", "ok", "http://127.0.0.1/"));
        }

        [Fact]
        public void AUrlMustBeAPlainAddressOnAnAllowedSchemeAndPort()
        {
            // The port must fit the scheme: http with none or 80, https only with an explicit 8080
            // and a trailing slash.
            Assert.True(WebConfigClient.ValidUrl("http://192.0.2.10"));
            Assert.True(WebConfigClient.ValidUrl("http://192.0.2.10:80/"));
            Assert.True(WebConfigClient.ValidUrl("https://192.0.2.10:8080/"));
            Assert.False(WebConfigClient.ValidUrl("https://192.0.2.10:8080"));
            Assert.False(WebConfigClient.ValidUrl("https://192.0.2.10/"));
            Assert.False(WebConfigClient.ValidUrl("http://192.0.2.10:8080/"));
            // Each part must be a plain decimal from 0 to 255; a leading zero or 256 is refused.
            Assert.False(WebConfigClient.ValidUrl("http://192.0.2.010/"));
            Assert.False(WebConfigClient.ValidUrl("http://192.0.2.256/"));
            // Loopback, multicast, the all-zero address and the broadcast address are refused, as
            // are host names and null.
            Assert.False(WebConfigClient.ValidUrl("http://127.0.0.1/"));
            Assert.False(WebConfigClient.ValidUrl("http://224.0.0.1/"));
            Assert.False(WebConfigClient.ValidUrl("http://0.0.0.0/"));
            Assert.False(WebConfigClient.ValidUrl("http://255.255.255.255/"));
            Assert.False(WebConfigClient.ValidUrl("http://receiver.local/"));
            Assert.False(WebConfigClient.ValidUrl(null));
        }

        static Dictionary<string, object> Json(string text)
        {
            return WebConfigJson.Parse(Encoding.UTF8.GetBytes(text));
        }

        [Fact]
        public void TheJsonReaderKeepsItsLimits()
        {
            // Seven nested arrays inside the top object pass and eight fail, which marks the depth
            // limit.
            Assert.NotNull(Json("{\"a\":" + new string('[', 7) + new string(']', 7) + "}"));
            Assert.Throws<FormatException>(() => Json("{\"a\":" + new string('[', 8) + new string(']', 8) + "}"));
            // A repeated key, a top-level array and text after the closing brace each throw.
            Assert.Throws<FormatException>(() => Json("{\"a\":1,\"a\":2}"));
            Assert.Throws<FormatException>(() => Json("[1]"));
            Assert.Throws<FormatException>(() => Json("{} x"));
            // A number too large for a double and an unpaired high surrogate escape are refused.
            Assert.Throws<FormatException>(() => Json("{\"a\":1e400}"));
            Assert.Throws<FormatException>(() => Json("{\"a\":\"\\ud800\"}"));
            // An input of 4097 bytes is refused.
            Assert.Throws<FormatException>(() => WebConfigJson.Parse(new byte[4097]));

            // Integers come back as long and fractions or exponents as double; an integer too
            // large for long becomes a double.
            Dictionary<string, object> numbers = Json("{\"i\":-12,\"d\":1.5,\"e\":2e1,\"big\":92233720368547758070,\"s\":\"\\u0041\",\"t\":true,\"n\":null}");
            Assert.Equal(-12L, numbers["i"]);
            Assert.Equal(1.5, numbers["d"]);
            Assert.Equal(20.0, numbers["e"]);
            Assert.IsType<double>(numbers["big"]);
            Assert.Equal("A", numbers["s"]);
            Assert.Equal(true, numbers["t"]);
            Assert.Null(numbers["n"]);
        }

        /// <summary>
        /// A link whose query, clock and delay the test holds.
        /// </summary>
        sealed class Harness
        {
            public long Now = 10000;
            public readonly List<string> Opened = new List<string>();
            /// <summary>
            /// Each query the link issues adds a completion source here, which the test completes
            /// to answer that query.
            /// </summary>
            public readonly ConcurrentQueue<TaskCompletionSource<WebConfigResult>> Replies = new ConcurrentQueue<TaskCompletionSource<WebConfigResult>>();
            public int Queries;
            public Action<string> Open;
            public readonly WebConfigLink Link;

            public Harness()
            {
                Open = url => Opened.Add(url);
                // The port and the no-op callback are fixed, Open is read at call time so a test
                // can replace it, the clock reads Now, and every delay completes at once.
                Link = new WebConfigLink("192.0.2.10", 6625, Uid, () => { }, url => Open(url),
                    (host, port, uid, token) =>
                    {
                        Queries++;
                        // Continuations run asynchronously so SetResult returns to the test before
                        // the link goes on.
                        var reply = new TaskCompletionSource<WebConfigResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                        Replies.Enqueue(reply);
                        return reply.Task;
                    }, () => Now, (ms, token) => Task.CompletedTask);
            }

            /// <summary>
            /// The next query's reply, once the link has issued that query.
            /// </summary>
            public async Task<TaskCompletionSource<WebConfigResult>> Next()
            {
                TaskCompletionSource<WebConfigResult> reply;
                // Polls every 10 ms for about five seconds before failing, since the link issues
                // its query from an asynchronous continuation.
                for (int i = 0; !Replies.TryDequeue(out reply); i++)
                {
                    Assert.True(i < 500, "The link issued no query.");
                    await Task.Delay(10);
                }
                return reply;
            }

            public async Task Answer(string outcome, string url = "")
            {
                (await Next()).SetResult(new WebConfigResult { Outcome = outcome, Url = url });
            }
        }

        [Fact]
        public async Task ARequestDuringAQueryJoinsItAndAFreshUrlOpensWithoutAnother()
        {
            var h = new Harness();
            Task first = h.Link.Request(false);
            Assert.True(h.Link.Busy);
            // A second request while busy returns the same task and opens no extra query.
            Assert.Same(first, h.Link.Request(true));
            await h.Answer("ok", "http://192.0.2.10/");
            await first;
            Assert.Equal(1, h.Queries);
            Assert.Equal(new[] { "http://192.0.2.10/" }, h.Opened);
            Assert.False(h.Link.Busy);

            // Two seconds after the reply the URL is reused: one more launch, no new query.
            h.Now += 2000;
            await h.Link.Request(true);
            Assert.Equal(1, h.Queries);
            Assert.Equal(2, h.Opened.Count);

            // Six seconds after the reply the URL is treated as stale, so a new query runs and
            // opens the new address.
            h.Now += 4000;
            Task stale = h.Link.Request(true);
            await h.Answer("ok", "http://192.0.2.11/");
            await stale;
            Assert.Equal(2, h.Queries);
            Assert.Equal("http://192.0.2.11/", h.Opened[2]);
        }

        [Fact]
        public async Task OnlyUnavailableTimeoutAndTransportErrorsAreTriedOnceMore()
        {
            // Each of these outcomes gets exactly one retry, and the second result becomes the
            // status.
            foreach (string outcome in new[] { "unavailable", "timeout", "transport_error" })
            {
                var h = new Harness();
                Task request = h.Link.Request(false);
                await h.Answer(outcome);
                await h.Answer(outcome);
                await request;
                Assert.Equal(2, h.Queries);
                Assert.Equal(outcome, h.Link.Status);
            }

            // invalid_response ends after the first query.
            var once = new Harness();
            Task invalid = once.Link.Request(false);
            await once.Answer("invalid_response");
            await invalid;
            Assert.Equal(1, once.Queries);
            Assert.Equal("invalid_response", once.Link.Status);
        }

        [Fact]
        public async Task CancelDropsALateResult()
        {
            var h = new Harness();
            Task request = h.Link.Request(true);
            TaskCompletionSource<WebConfigResult> late = await h.Next();
            // Cancel clears Busy at once, before the pending query has returned.
            h.Link.Cancel();
            Assert.False(h.Link.Busy);
            // The reply arrives after the cancel and must leave the status, the URL and the opened
            // list untouched.
            late.SetResult(new WebConfigResult { Outcome = "ok", Url = "http://192.0.2.10/" });
            await request;
            Assert.Equal("cancelled", h.Link.Status);
            Assert.Equal("", h.Link.Url);
            Assert.Empty(h.Opened);
        }

        [Fact]
        public async Task AFailingBrowserLaunchDropsTheUrl()
        {
            var h = new Harness();
            // A throwing launcher sets a fixed status and clears the URL, so a failed link is not
            // shown as usable.
            h.Open = url => { throw new InvalidOperationException("no browser"); };
            Task request = h.Link.Request(true);
            await h.Answer("ok", "http://192.0.2.10/");
            await request;
            Assert.Equal("browser launch failed", h.Link.Status);
            Assert.Equal("", h.Link.Url);
        }
    }
}
