/*
 * Starts peer discovery on a separate thread, then hosts an HTTP API on port 80. GET /messages
 * returns the shared message store, and POST /sendMessage pushes a message to the known peers.
 */
using System;
using System.Threading;
using Alpha4;
using Newtonsoft.Json;

class Program
{
    static void Main(string[] args)
    {
        (new Thread(() =>
        {
            Console.WriteLine("Starting UDP Discovery");
            
            // GetInstance must come first because it builds the discovery payloads that Discover
            // sends.
            TcpudpChat chat = TcpudpChat.GetInstance();
            
            Console.WriteLine("Discovering");
            
            // Does not return in normal operation. The thread is a foreground thread, so it also
            // keeps the process alive.
            chat.Discover();
            
            
        })).Start();

        var builder = WebApplication.CreateBuilder(args);

        // Add services to the container.
        builder.Services.AddEndpointsApiExplorer();
        builder.Services.AddSwaggerGen();

        var app = builder.Build();

        // Configure the HTTP request pipeline.
        if (app.Environment.IsDevelopment())
        {
            app.UseSwagger();
            app.UseSwaggerUI();
        }

        app.UseHttpsRedirection();
        
        app.MapGet("/messages", () =>
        {
            // Returns the live shared store object as the response body.
            return LocalMessages.Value;
        })
            .WithName("messages")
            .WithOpenApi();
        
        // A simple string parameter with no binding attribute is bound from the query string.
        app.MapPost("/sendMessage", (string message) =>
            {
                TcpudpChat chat = TcpudpChat.GetInstance();
                // SendTcp is not awaited, so the caller gets 200 before any peer has been
                // contacted.
                chat.SendTcp(message);
                return Results.Ok();
            })
            .WithName("sendMessage")
            .WithOpenApi();
        

        // Listens on plain HTTP, port 80, on all interfaces.
        app.Urls.Add("http://*:80");
        
        app.Run();
    }
}
