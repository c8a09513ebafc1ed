/*
 * Runs peer discovery over UDP broadcast on port 9876 and exchanges message stores over TCP on the
 * same port number. SendData broadcasts a hello, starts the TCP server thread, then loops forever
 * answering and recording every UDP sender. Every five seconds it also rebroadcasts and spawns
 * receivers that answer discovery replies with a TCP hello. A hello pulls the peer's whole store
 * into LocalMessages. Discovery fills the static endpoint set, which SendTcp reads. GetInstance
 * must run before Discover, because it builds the byte payloads that SendData sends.
 */
using System.Text;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json;

namespace Alpha4;

public class TcpudpChat
{
    /// <summary>
    /// Embedded in the discovery payloads, in the TCP hello, and in the local copy of each sent
    /// message. GetInstance reads it on every call.
    /// </summary>
    public static string PeerId { get; set; } = "jdoe-peer1";

    /// <summary>
    /// IPAddress.Parse reads this on every broadcast, so the value must be a literal IP address.
    /// </summary>
    public static string BroadcastAddress { get; set; } = Environment.GetEnvironmentVariable("BROADCAST_ADDRESS") ?? "172.31.255.255";

    public UdpClient udpServer { get; set; } = new UdpClient();

    /// <summary>
    /// Sends the hello broadcasts and is also read by waitForBroadcastResponses. Peers reply to the
    /// sender's port, so discovery replies arrive on this socket.
    /// </summary>
    public UdpClient udpBroadcast { get; set; } = new UdpClient();

    /// <summary>
    /// Bound to port 9876 when the instance is built, which is where every peer's hello broadcast
    /// lands.
    /// </summary>
    public UdpClient udpListener { get; set; } = new UdpClient(9876);

    /// <summary>
    /// Overwritten by each Receive through ref; the initial IPAddress.Any value only fixes the
    /// address family.
    /// </summary>
    public IPEndPoint remoteIpEndPoint = new IPEndPoint(IPAddress.Any, 9876);

    private static byte[] discoveryResponse;
    private static byte[] discoveryBroadcast;


    private static TcpudpChat singletonInstance = null;

    /// <summary>
    /// Creates the instance on the first call only, but rebuilds both discovery payloads on every
    /// call, so they follow the current PeerId.
    /// </summary>
    public static TcpudpChat GetInstance()
    {
        if (singletonInstance == null)
        {
            singletonInstance = new TcpudpChat();
        }

        discoveryResponse = Encoding.ASCII.GetBytes("{\"status\":\"ok\",\"peer_id\":\"" + PeerId + "\"}");
        discoveryBroadcast = Encoding.ASCII.GetBytes("{\"command\":\"hello\",\"peer_id\":\"" + PeerId + "\"}");
        return singletonInstance;
    }

    /// <summary>
    /// Holds every UDP sender seen by the listener. SendTcp uses only the address of each entry and
    /// always connects to port 9876.
    /// </summary>
    private static HashSet<IPEndPoint> _ipEndPoints = [];

    public void Discover()
    {
        try
        {
            SendData();
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            throw;
        }
    }

    /// <summary>
    /// Blocks in its receive loop and does not return unless the setup steps before the loop throw.
    /// </summary>
    public void SendData()
    {
        try
        {
            // Send the discovery broadcast to our network to test for available endpoints/peers
            udpBroadcast.EnableBroadcast = true;
            udpBroadcast.Send(discoveryBroadcast, discoveryBroadcast.Length, new IPEndPoint(IPAddress.Parse(BroadcastAddress), 9876));

            //Thread for the TCP server listening to incoming hello messages
            Thread serverThread = new Thread(() => StartServer());
            // StartServer contains no await, so it runs synchronously on this thread and blocks it
            // in AcceptTcpClient for good.
            serverThread.Start();


            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();


            //Listen for incoming messages on port 9876
            while (true)
            {
                try
                {
                    Console.WriteLine("Waiting for broadcast");

                    // Any datagram arriving on 9876, hello or not, is recorded as a peer and
                    // answered.
                    var response = udpListener.Receive(ref remoteIpEndPoint);
                    _ipEndPoints.Add(remoteIpEndPoint);

                    Console.WriteLine($"Received broadcast from {remoteIpEndPoint} :");
                    Console.WriteLine(" " + Encoding.ASCII.GetString(response, 0, response.Length));


                    //response incoming discovery  | Send to requested Peer but dont wait for response via UDP
                    Console.WriteLine("send response");
                    // The reply goes to the sender's own port, so it reaches that peer's
                    // udpBroadcast socket rather than its listener.
                    udpServer.Send(discoveryResponse, discoveryResponse.Length, remoteIpEndPoint);

                    Console.WriteLine($"Found: {_ipEndPoints.Count()} Endpoints");


                    //After 5 seconds since the last broadcast: send the discovery broadcast again (query peers)
                    if (stopwatch.ElapsedMilliseconds > 5000)
                    {
                        //**Build threads for sending Tcp Hello and receiving

                        //timeout
                        var cts = new CancellationTokenSource();
                        // Cancels the consumers' pending ReceiveAsync calls five seconds after
                        // this rebroadcast.
                        cts.CancelAfter(TimeSpan.FromSeconds(5));
                        
                        Console.WriteLine("--- Sending data to broadcast ---");
                        Console.WriteLine(discoveryBroadcast + " Line 68");
                        //Send hello
                        udpBroadcast.Send(discoveryBroadcast, discoveryBroadcast.Length, new IPEndPoint(IPAddress.Parse(BroadcastAddress), 9876));


                        // Each consumer handles at most one reply, so one round follows up on at
                        // most ten peers with a TCP hello.
                        int numConsumers = 10;
                        var consumerThreads = new Thread[numConsumers];
                        for (int i = 0; i < numConsumers; i++)
                        {
                            // Each thread runs the async method only until its first await, and
                            // the rest continues on the thread pool.
                            consumerThreads[i] = new Thread(() => waitForBroadcastResponses(cts.Token));
                            consumerThreads[i].Start();
                        }

                        stopwatch.Restart();
                    }
                }
                catch (Exception e)
                {
                    // An exception in one iteration is logged and the loop goes on with the next
                    // receive.
                    Console.WriteLine($"timeout: {e}");
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine($"Error sending or receiving data: {e}");
        }
    }

    private async Task waitForBroadcastResponses(CancellationToken token)
    {
        // Throws OperationCanceledException inside the task if no reply arrives before the token
        // fires, and in that case no hello is sent.
        var received = await udpBroadcast.ReceiveAsync(token);
        var response = received.Buffer;
        var _remoteIpEndPoint = received.RemoteEndPoint;

        Console.WriteLine($"Received on Status from {_remoteIpEndPoint} : " +
                          $"{Encoding.ASCII.GetString(response, 0, response.Length)} Line 74");


        // Not awaited, so the hello runs on without this method waiting for the peer's store.
        SendHelloTcp(_remoteIpEndPoint);
    }

    //Starting tcp server in thread for hello
    public async Task StartServer()
    {
        var tcpListener = new TcpListener(IPAddress.Any, 9876);
            tcpListener.Start();
            Console.WriteLine(" TCP Server is running... Line 96");
            while (true)
            {
                // Accept a client connection
                TcpClient client = tcpListener.AcceptTcpClient();
                Console.WriteLine("----------------------- TCP Client connected...  TCP Server is running... Line 102 ");

                // Handle the client connection asynchronously
                HandleClientAsync(client);
            }
    }

    // Handling tcp client request asynchronously
    public async Task HandleClientAsync(TcpClient client)
    {
        using (NetworkStream stream = client.GetStream())
        {
            byte[] buffer = new byte[1024];
            // Reads a single chunk of up to 1024 bytes. The request is only logged, and every
            // request gets the full store back.
            int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
            
            Console.WriteLine("Waiting for TCP data... Line 113 ");
            var requestData = Encoding.ASCII.GetString(buffer, 0, bytesRead);
            Console.WriteLine("Received Tcp: Line 116 " + requestData);

            //response to incoming tcp
            try
            {
                // A null result makes GetBytes throw ArgumentNullException, which is logged and
                // rethrown.
                var messageResponse = LocalMessages.Serialize();
                
                byte[] bytes = Encoding.UTF8.GetBytes(messageResponse);
                Console.WriteLine("**********TCP data sent status ok**********");
                // Disposing the stream after this write closes the connection, which ends the
                // CopyToAsync loop on the hello sender's side.
                await stream.WriteAsync(bytes, 0, bytes.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                throw;
            } 
            
        }
    }

    // Sending tcp hello
    public async Task SendHelloTcp(IPEndPoint sendRemoteIpEndPoint)
    {
        Console.WriteLine($"{sendRemoteIpEndPoint.Address} {sendRemoteIpEndPoint.Port}");
        // Discovery replies come from the peer's ephemeral UDP port, so the port is reset to the
        // TCP server's 9876.
        sendRemoteIpEndPoint.Port = 9876;

        Console.WriteLine("Sending TCP Hello...");
        using TcpClient client = new TcpClient();
        try
        {
            client.Connect(sendRemoteIpEndPoint);

            using (NetworkStream stream = client.GetStream())
            {
                byte[] bytes = Encoding.ASCII.GetBytes("{\"command\":\"hello\",\"peer_id\":\"" + PeerId + "\"}");
                Console.WriteLine("#############TCP Hello Sent###########");
                await stream.WriteAsync(bytes, 0, bytes.Length);

                var received = new MemoryStream();
                // Reads until the peer closes the connection, so the whole serialized store is
                // received whatever its size.
                await stream.CopyToAsync(received);
                
                var responseData = Encoding.UTF8.GetString(received.ToArray());
                Console.WriteLine(responseData);
                // Merges the peer's messages; ids already held locally keep their existing entry.
                LocalMessages.Parse(responseData);
            }
        }
        catch (Exception e)
        {
            // Any failure here, from connect to parse, is logged, and this peer is not retried
            // until the next discovery reply.
            Console.WriteLine($"ERROR TCP Hello... {sendRemoteIpEndPoint.Address} {sendRemoteIpEndPoint.Port} ");
        }

        Console.WriteLine("TEST END TCP Hello...");
    }


    // Sending Tcp Message Requests
    public async Task SendTcp(string message)
    {
        Console.WriteLine("SendTcp");

        long timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Uses the current Unix time in milliseconds as the message id. JsonConvert.ToString
        // quotes and escapes the text, so hi "x" is sent as "hi \"x\"".
        byte[] request = Encoding.ASCII.GetBytes( "{\n" +
                                                   "  \"command\": \"new_message\",\n" +
                                                   $"  \"message_id\": \"{timestamp}\",\n" +
                                                   $"  \"message\": {JsonConvert.ToString(message)}\n" +
                                                   "}");

        Console.WriteLine("**********TCP data message privin zprava jdoe**********");

        // Iterates a copy taken at this point, so peers discovered later are not contacted in this
        // call.
        foreach (IPEndPoint ip in _ipEndPoints.ToList())
        {
            using var _client = new TcpClient();

            try
            {
                // A peer that refuses the connection is logged and skipped.
                _client.Connect(ip.Address, 9876);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                continue;
            }
            using (NetworkStream stream = _client.GetStream())
            {
                try
                {
                    await stream.WriteAsync(request, 0, request.Length);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    // A write failure is rethrown, which stops delivery to the remaining peers and
                    // skips the local record below.
                    throw;
                }

                byte[] buffer = new byte[1024];
                // Reads a single chunk of up to 1024 bytes; the reply is only logged, never
                // merged.
                int bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                
                var responseData = Encoding.ASCII.GetString(buffer, 0, bytesRead);
            
                Console.WriteLine("Received: " + responseData);
            }
        }
        // Records the sent message locally under the same timestamp id with this peer's id. If
        // that id already exists, the older entry is kept.
        LocalMessages.Parse("{\n" +
            "  \"status\": \"ok\",\n" +
                        "  \"messages\": {\n" +
                        $"    \"{timestamp}\": {{\n" +
                        $"      \"message\": {JsonConvert.ToString(message)},\n" +
                        $"      \"peer_id\": \"{PeerId}\"\n" +
                        "    }\n" +
                        "  }\n" +
                        "}");
    }
}
