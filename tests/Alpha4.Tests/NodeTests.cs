/*
 * Integration tests that start the node in-process through WebApplicationFactory, then exercise it
 * over HTTP, UDP and TCP on port 9876 and check the LocalMessages store directly. A single
 * NodeFixture is shared by every test in the class, so the store, the console capture and the
 * stopwatch persist across tests. Each test therefore seeds or searches for its own distinct
 * message ids instead of assuming an empty store. Console output is redirected into the fixture's
 * StringWriter before the host starts, which lets the history test read the node's log lines.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Alpha4.Tests;

// Starts the program once for the whole run (its ports are fixed), broadcasting to this machine only.
public class NodeFixture : IDisposable
{
    private readonly WebApplicationFactory<Program> factory;

    public HttpClient Client { get; }

    /// <summary>
    /// Started when the fixture is built; the late-hello test uses it to wait until the node has
    /// been running for at least six seconds.
    /// </summary>
    public System.Diagnostics.Stopwatch Age { get; } = System.Diagnostics.Stopwatch.StartNew();

    public StringWriter Output { get; } = new();

    public NodeFixture()
    {
        // Set before the factory builds the host so the node reads it at startup, sending
        // broadcasts to loopback, where these tests and the node itself receive them.
        Environment.SetEnvironmentVariable("BROADCAST_ADDRESS", "127.0.0.1");
        // Redirected before the host starts so that all of the node's log lines land in Output,
        // which the history test polls.
        Console.SetOut(Output);
        factory = new WebApplicationFactory<Program>();
        Client = factory.CreateClient();
    }

    public void Dispose() => factory.Dispose();
}

public class NodeTests(NodeFixture node) : IClassFixture<NodeFixture>
{
    private static readonly byte[] Hello = Encoding.ASCII.GetBytes("""{"command":"hello","peer_id":"tester"}""");

    [Fact]
    public async Task MessagesListsTheStore()
    {
        // Parse merges into the same store the endpoint serves, so the seeded entry is visible
        // over HTTP without restarting the node.
        LocalMessages.Parse("""{"status":"ok","messages":{"held":{"message":"hi","peer_id":"peer2"}}}""");

        var json = JObject.Parse(await node.Client.GetStringAsync("/messages"));

        Assert.Equal("ok", (string?)json["status"]);
        Assert.Equal("hi", (string?)json["messages"]?["held"]?["message"]);
        Assert.Equal("peer2", (string?)json["messages"]?["held"]?["peer_id"]);
    }

    [Fact]
    public void UdpHelloIsAnswered()
    {
        using var udp = new UdpClient();
        // A five-second timeout makes a missing reply fail the test instead of hanging it.
        udp.Client.ReceiveTimeout = 5000;
        udp.Send(Hello, Hello.Length, "127.0.0.1", 9876);

        var from = new IPEndPoint(IPAddress.Any, 0);
        Assert.Equal("""{"status":"ok","peer_id":"jdoe-peer1"}""", Encoding.ASCII.GetString(udp.Receive(ref from)));
    }

    [Fact]
    public async Task SentMessageIsStoredUnderItsId()
    {
        Assert.Equal(HttpStatusCode.OK, (await node.Client.PostAsync("/sendMessage?message=sent%20by%20test", null)).StatusCode);
        // A post without the message query parameter must be rejected.
        Assert.Equal(HttpStatusCode.BadRequest, (await node.Client.PostAsync("/sendMessage", null)).StatusCode);

        JProperty? stored = null;
        // The stored entry may appear after the response, so /messages is polled up to 50 times,
        // 100 ms apart (about five seconds), until an entry with the sent text shows up.
        for (var i = 0; i < 50 && stored == null; i++, await Task.Delay(100))
        {
            var json = JObject.Parse(await node.Client.GetStringAsync("/messages"));
            stored = ((JObject)json["messages"]!).Properties().FirstOrDefault(p => (string?)p.Value["message"] == "sent by test");
        }

        Assert.NotNull(stored);
        // A message sent through the endpoint must be stored under a numeric id.
        Assert.True(long.TryParse(stored.Name, out _));
        Assert.Equal("jdoe-peer1", (string?)stored.Value["peer_id"]);
    }

    [Fact]
    public async Task TcpHelloIsAnsweredWithTheHistory()
    {
        LocalMessages.Parse("""{"status":"ok","messages":{"served":{"message":"přes tcp","peer_id":"peer3"}}}""");

        using var tcp = new TcpClient();
        tcp.ReceiveTimeout = 5000;
        await tcp.ConnectAsync("127.0.0.1", 9876);
        var stream = tcp.GetStream();
        await stream.WriteAsync(Hello);

        // ReadToEndAsync completes only when the node closes the connection, so this also checks
        // that the reply is followed by a close.
        var answer = JObject.Parse(await new StreamReader(stream).ReadToEndAsync());
        Assert.Equal("přes tcp", (string?)answer["messages"]?["served"]?["message"]);
    }

    [Fact]
    public async Task LateHelloPullsHistoryOverTcp()
    {
        // At an Age of 2.5 s this sleeps 3.5 s; once the node is six seconds old, Math.Max makes
        // the delay zero.
        await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, 6 - node.Age.Elapsed.TotalSeconds)));
        // An 1100-character entry makes the history that is served over TCP long.
        LocalMessages.Value.Messages["long"] = new Messages.Message { message = new string('L', 1100), peer_id = "peer4" };
        // This baseline lets the final assertion tolerate at most three extra threads after the
        // round.
        var threads = System.Diagnostics.Process.GetCurrentProcess().Threads.Count;
        using var udp = new UdpClient();
        udp.Send(Hello, Hello.Length, "127.0.0.1", 9876);

        // The node answers its own re-broadcast, so its history is pulled from its own TCP server.
        var output = "";
        for (var i = 0; i < 50 && !output.Contains("TEST END TCP Hello"); i++, await Task.Delay(100))
        {
            // The snapshot is taken under the Console.Out lock, so no writer holding that lock is
            // appending while it is read.
            lock (Console.Out) output = node.Output.ToString();
        }

        Assert.Contains("""Received Tcp: Line 116 {"command":"hello","peer_id":"jdoe-peer1"}""", output);
        Assert.Contains("TEST END TCP Hello", output);
        Assert.DoesNotContain("ERROR TCP Hello", output);
        // Only output after the last send marker is searched, so the parse count from this round
        // must match the store's size.
        Assert.Contains($"PARSER ------ Number of messages: {LocalMessages.Value.Messages.Count}", output[output.LastIndexOf("TCP Hello Sent")..]);
        Assert.True(System.Diagnostics.Process.GetCurrentProcess().Threads.Count < threads + 4, "the round's receivers are left waiting");
    }

    [Fact]
    public async Task SwaggerDocumentsBothEndpoints()
    {
        var doc = await node.Client.GetStringAsync("/swagger/v1/swagger.json");

        Assert.Contains("\"/messages\"", doc);
        Assert.Contains("\"/sendMessage\"", doc);
    }

    [Fact]
    public void ParseMergesByIdMendsAndRejects()
    {
        LocalMessages.Parse("""{"status":"ok","messages":{"p1":{"message":"first","peer_id":"a"}}}""");
        LocalMessages.Parse("""{"status":"ok","messages":{"p1":{"message":"second","peer_id":"b"},"p2":{"message":"new","peer_id":"b"}}}""");
        // Merging keeps the existing entry for a known id and adds only new ids.
        Assert.Equal("first", LocalMessages.Value.Messages["p1"].message);
        Assert.Equal("new", LocalMessages.Value.Messages["p2"].message);

        // A truncated document still yields a result, and its complete entries are stored.
        Assert.NotNull(LocalMessages.Parse("""{"status":"ok","messages":{"p3":{"message":"cut","peer_id":"c"}"""));
        Assert.Equal("cut", LocalMessages.Value.Messages["p3"].message);

        // Two hundred concurrent parses with distinct ids must all land in the store.
        Parallel.For(0, 200, i => LocalMessages.Parse($$$$"""{"status":"ok","messages":{"at once {{{{i}}}}":{"message":"m","peer_id":"d"}}}"""));
        Assert.Equal(200, LocalMessages.Value.Messages.Keys.Count(id => id.StartsWith("at once")));

        var before = LocalMessages.Serialize();
        // Invalid JSON returns null and leaves the serialized store unchanged.
        Assert.Null(LocalMessages.Parse("not json"));
        Assert.Equal(before, LocalMessages.Serialize());
    }
}
