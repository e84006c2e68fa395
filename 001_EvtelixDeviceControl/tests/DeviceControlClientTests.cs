/*
 * Runs DeviceControlClient against a real SignalR hub hosted in-process on a loopback port, and
 * against a port that refuses connections. Each test collects reported states in a concurrent
 * queue and starts RunAsync. It then polls with Until for the expected state or message, cancels,
 * and requires the run to end within ten seconds. The test features record what the hub sends,
 * count StopAsync calls, or throw from Register.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Evtelix.DeviceControl;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Xunit;

namespace Evtelix.DeviceControl.Tests;

public sealed class DeviceControlClientTests
{
    /// <summary>
    /// Hub mapped at /control-relay; it sends nothing itself, so the tests push messages through
    /// IHubContext.
    /// </summary>
    public sealed class RelayHub : Hub
    {
        /// <summary>
        /// Static, so it gathers tokens across every test in the run; assertions only check that a
        /// value is present.
        /// </summary>
        public static readonly ConcurrentQueue<string> Tokens = new();
        /// <summary>
        /// Stores the Authorization header of the HTTP request behind the calling connection; the
        /// first test expects "Bearer token-1" here.
        /// </summary>
        public void Ready() => Tokens.Enqueue(Context.GetHttpContext()!.Request.Headers.Authorization.ToString());
    }

    private sealed class SayFeature : DeviceControlFeature
    {
        public readonly ConcurrentQueue<string> Said = new();
        /// <summary>
        /// Incremented with Interlocked because the test thread reads it while the client runs.
        /// </summary>
        public int Stopped;
        public override IDisposable Register(DeviceControlConnection connection)
            => connection.On<string>("Say", text => { Said.Enqueue(text); return Task.CompletedTask; });
        public override Task StopAsync() { Interlocked.Increment(ref Stopped); return Task.CompletedTask; }
    }

    private sealed class BrokenFeature : DeviceControlFeature
    {
        /// <summary>
        /// Throws from Register so a test can see the error reported while the other feature keeps
        /// working.
        /// </summary>
        public override IDisposable Register(DeviceControlConnection connection) => throw new InvalidOperationException();
    }

    private static async Task<WebApplication> StartRelay()
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        // Port 0 lets the OS pick a free port; Url reads the bound address back after StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Services.AddSignalR();
        var app = builder.Build();
        app.MapHub<RelayHub>("/control-relay");
        await app.StartAsync();
        return app;
    }

    private static string Url(WebApplication app)
        => app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    private static DeviceConnectionOptions Options(string url)
        => new() { DeviceId = "device-1", ServerUrl = url, DeviceToken = "token-1" };

    private static async Task Until(Func<bool> condition)
    {
        // Polls up to 200 times at 50 ms, about ten seconds, then asserts, so a timeout fails with
        // the condition still false.
        for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task Connects_reports_online_runs_features_and_stops_on_cancel()
    {
        await using var app = await StartRelay();
        var states = new ConcurrentQueue<string>();
        var say = new SayFeature();
        var client = new DeviceControlClient(Options(Url(app)), states.Enqueue, null, say);
        using var stopping = new CancellationTokenSource();
        var running = client.RunAsync(stopping.Token);

        await Until(() => states.Contains("online"));
        // Connecting must be reported before online, as the first two states.
        Assert.Equal(["connecting", "online"], states.Take(2));
        Assert.Contains("Bearer token-1", RelayHub.Tokens);
        await app.Services.GetRequiredService<IHubContext<RelayHub>>().Clients.All.SendAsync("Say", "hello");
        await Until(() => say.Said.Contains("hello"));

        stopping.Cancel();
        await running.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(1, say.Stopped);
    }

    [Fact]
    public void Constructor_rejects_invalid_options_and_null_features()
    {
        Assert.Throws<ArgumentNullException>(() => new DeviceControlClient(null!, _ => { }));
        Assert.Throws<ArgumentException>(() => new DeviceControlClient(
            new DeviceConnectionOptions { DeviceId = " ", ServerUrl = "http://h", DeviceToken = "t" }, _ => { }));
        Assert.Throws<ArgumentException>(() => new DeviceControlClient(
            new DeviceConnectionOptions { DeviceId = "d", ServerUrl = "http://h", DeviceToken = "" }, _ => { }));
        Assert.Throws<ArgumentException>(() => new DeviceControlClient(Options("relay/control"), _ => { }));
        Assert.Throws<ArgumentException>(() => new DeviceControlClient(Options("ftp://h"), _ => { }));
        // The last case passes a features array holding null, which must also be rejected.
        Assert.Throws<ArgumentException>(() => new DeviceControlClient(Options("http://h"), _ => { }, null, [null!]));
    }

    [Fact]
    public async Task Refused_connection_is_reported_offline_and_retried()
    {
        // Binding to port 0 and stopping at once gives a port that is very likely closed, so
        // connecting is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var states = new ConcurrentQueue<string>();
        var client = new DeviceControlClient(Options($"http://127.0.0.1:{port}"), states.Enqueue);
        using var stopping = new CancellationTokenSource();
        var running = client.RunAsync(stopping.Token);

        // A second connecting state shows the client retried; the state between them must be the
        // offline report naming the failed stage and exception type.
        await Until(() => states.Count(s => s == "connecting") == 2);
        Assert.StartsWith("offline；阶段=建立连接；原因=HttpRequestException", states.ElementAt(1));
        stopping.Cancel();
        await running.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task Failing_registration_is_reported_and_other_features_still_run()
    {
        await using var app = await StartRelay();
        var states = new ConcurrentQueue<string>();
        var say = new SayFeature();
        var client = new DeviceControlClient(Options(Url(app)), states.Enqueue, null, new BrokenFeature(), say);
        using var stopping = new CancellationTokenSource();
        var running = client.RunAsync(stopping.Token);

        await Until(() => states.Contains("online"));
        // The broken feature's exception type must appear as a state, yet online is still reached
        // and the Say feature still receives.
        Assert.Contains("控制功能注册失败：InvalidOperationException", states);
        await app.Services.GetRequiredService<IHubContext<RelayHub>>().Clients.All.SendAsync("Say", "still here");
        await Until(() => say.Said.Contains("still here"));
        stopping.Cancel();
        await running.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void FailureCode_names_the_exception_chain()
    {
        Assert.Equal("remote_closed", DeviceControlClient.FailureCode(null));
        // Expects the outer exception, then the inner one with its SocketError name, joined by an
        // arrow.
        Assert.Equal("HttpRequestException -> SocketException:ConnectionRefused",
            DeviceControlClient.FailureCode(new HttpRequestException("x",
                new SocketException((int)SocketError.ConnectionRefused))));
        Exception deep = new TimeoutException();
        // Nine wrappers around a TimeoutException make a ten-deep chain, and the code must be cut
        // to eight names.
        for (int i = 0; i < 9; i++) deep = new InvalidOperationException("x", deep);
        Assert.Equal(8, DeviceControlClient.FailureCode(deep).Split(" -> ").Length);
    }
}
