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

    public NodeFixture()
    {
        Environment.SetEnvironmentVariable("BROADCAST_ADDRESS", "127.0.0.1");
        factory = new WebApplicationFactory<Program>();
        Client = factory.CreateClient();
    }

    public void Dispose() => factory.Dispose();
}

public class NodeTests(NodeFixture node) : IClassFixture<NodeFixture>
{
    [Fact]
    public async Task MessagesListsTheStore()
    {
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
        udp.Client.ReceiveTimeout = 5000;
        var hello = Encoding.ASCII.GetBytes("""{"command":"hello","peer_id":"tester"}""");
        udp.Send(hello, hello.Length, "127.0.0.1", 9876);

        var from = new IPEndPoint(IPAddress.Any, 0);
        Assert.Equal("""{"status":"ok","peer_id":"jdoe-peer1"}""", Encoding.ASCII.GetString(udp.Receive(ref from)));
    }

    [Fact]
    public void ParseMergesByIdMendsAndRejects()
    {
        LocalMessages.Parse("""{"status":"ok","messages":{"p1":{"message":"first","peer_id":"a"}}}""");
        LocalMessages.Parse("""{"status":"ok","messages":{"p1":{"message":"second","peer_id":"b"},"p2":{"message":"new","peer_id":"b"}}}""");
        Assert.Equal("first", LocalMessages.Value.Messages["p1"].message);
        Assert.Equal("new", LocalMessages.Value.Messages["p2"].message);

        Assert.NotNull(LocalMessages.Parse("""{"status":"ok","messages":{"p3":{"message":"cut","peer_id":"c"}"""));
        Assert.Equal("cut", LocalMessages.Value.Messages["p3"].message);

        var before = LocalMessages.Serialize();
        Assert.Null(LocalMessages.Parse("not json"));
        Assert.Equal(before, LocalMessages.Serialize());
    }
}
