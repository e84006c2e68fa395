// Stand-in for the control relay server that devices connect to; the real server is not
// available here. It only hosts the hub the client calls and lets a caller send to devices.
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();
app.MapHub<ControlRelayHub>("/control-relay");
// Sends the request body, as one string argument, to every connected device.
app.MapPost("/send/{method}", async (string method, HttpRequest request, IHubContext<ControlRelayHub> hub) =>
{
    using var reader = new StreamReader(request.Body);
    await hub.Clients.All.SendAsync(method, await reader.ReadToEndAsync());
    return Results.Ok();
});
app.Run();

public sealed class ControlRelayHub : Hub
{
    public void Ready()
    {
        // The client uses only SSE or long polling, which send the token in the Authorization header.
        var token = Context.GetHttpContext()?.Request.Headers.Authorization.ToString().Replace("Bearer ", "");
        Console.WriteLine($"Ready: connection={Context.ConnectionId} token={token}");
    }
}
