/*
 * Keeps a device connected to a SignalR hub at the server's control-relay path and reconnects with
 * capped exponential back-off until the stopping token fires. Each pass of RunAsync builds a new
 * connection and a per-session token, lets every feature register handlers, starts the connection,
 * then runs the registered features in the background while sending a Ready heartbeat. The session
 * token ties these parts together: the Closed event, DeviceControlConnection.Abort and the pass's
 * own cleanup all cancel it, which ends the heartbeat, the feature tasks and, through
 * SessionHttpHandler, any open event stream. Features are stopped once, after the reconnect loop
 * exits.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace Evtelix.DeviceControl;

public sealed class DeviceControlClient
{
    private readonly DeviceConnectionOptions options;
    private readonly Action<string> report;
    private readonly Func<bool> ready;
    private readonly DeviceControlFeature[] features;

    public DeviceControlClient(DeviceConnectionOptions options, Action<string> report,
        Func<bool>? ready = null, params DeviceControlFeature[] features)
    {
        if (options is null) throw new ArgumentNullException(nameof(options));
        options.Validate();
        // Only DeviceId, ServerUrl and DeviceToken are copied after validation, so later edits to
        // the caller's object are not seen by running sessions.
        this.options = new DeviceConnectionOptions
        {
            DeviceId = options.DeviceId, ServerUrl = options.ServerUrl,
            DeviceToken = options.DeviceToken,
        };
        this.report = report ?? (_ => { });
        this.ready = ready ?? (static () => true);
        // The array is cloned so later changes by the caller have no effect, and null entries are
        // rejected below.
        this.features = features is null ? [] : (DeviceControlFeature[])features.Clone();
        foreach (var feature in this.features)
        {
            if (feature is null) throw new ArgumentException("控制功能不能为空。");
        }
    }

    public async Task RunAsync(CancellationToken stopping)
    {
        var jitter = new Random();
        int attempt = 0;
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                // While the device is not ready, this polls once a second without counting an
                // attempt or applying back-off.
                if (!ready()) { await Task.Delay(1000, stopping).ConfigureAwait(false); continue; }
                // One token per connection attempt, linked to stopping and disposed at the end of
                // the pass.
                var session = CancellationTokenSource.CreateLinkedTokenSource(stopping);
                try
                {
            var builder = new HubConnectionBuilder()
                .WithUrl(options.ServerUrl.TrimEnd('/') + "/control-relay", transport =>
                {
                    transport.AccessTokenProvider = () => Task.FromResult(options.DeviceToken);
                    transport.HttpMessageHandlerFactory = handler =>
                    {
                        // Any other handler type is refused, because redirects and certificate
                        // checks can only be set on HttpClientHandler.
                        if (handler is not HttpClientHandler direct)
                            throw new InvalidOperationException("设备控制证书校验不可用。");
                        direct.AllowAutoRedirect = false;
                        direct.ServerCertificateCustomValidationCallback =
                            static (_, _, _, errors) => errors == SslPolicyErrors.None;
                        // The wrapper lets a session cancel close an open event stream.
                        return new SessionHttpHandler(handler, session.Token);
                    };
                    // WebSockets are left out; only server-sent events or long polling are used.
                    transport.Transports = HttpTransportType.ServerSentEvents | HttpTransportType.LongPolling;
                })
                .ConfigureLogging(static logging => logging.ClearProviders());
            var connection = builder.Build();
            connection.KeepAliveInterval = TimeSpan.FromSeconds(5);
            connection.ServerTimeout = TimeSpan.FromSeconds(20);
            // Reports only when nothing else has already cancelled the session, which avoids a
            // duplicate message, then cancels so the heartbeat delay throws and the pass ends.
            connection.Closed += error =>
            {
                if (!session.IsCancellationRequested)
                    Report("连接关闭：" + FailureCode(error));
                session.Cancel();
                return Task.CompletedTask;
            };
            // Reset after a successful start. If the start fails, it keeps the creation time that
            // the back-off check below relies on.
            var startedAt = DateTime.UtcNow;
            var context = new DeviceControlConnection(connection, options.DeviceId,
                ready, Report, session, stopping);
            var subscriptions = new List<IDisposable>();
            var active = new List<DeviceControlFeature>();
            var featureTasks = new List<Task>();
            var phase = "建立连接";
            try
            {
                // Registration comes before StartAsync. A feature that throws here is left out of
                // active, so its RunAsync never starts, but its StopAsync still runs at the end.
                foreach (var feature in features)
                {
                    try { subscriptions.Add(feature.Register(context)); active.Add(feature); }
                    catch (Exception error) { Report("控制功能注册失败：" + FailureCode(error)); }
                }
                Report("connecting");
                using (var startup = CancellationTokenSource.CreateLinkedTokenSource(session.Token))
                { startup.CancelAfter(TimeSpan.FromSeconds(10)); await connection.StartAsync(startup.Token).ConfigureAwait(false); }
                startedAt = DateTime.UtcNow;
                // RunFeature catches everything, so the later WhenAll over these tasks does not
                // throw.
                foreach (var feature in active) featureTasks.Add(Task.Run(() => RunFeature(feature, context)));
                phase = "就绪心跳";
                // Ends normally when ready() turns false. Cancellation during the delay throws
                // into the catch instead.
                while (context.IsReady)
                {
                    using (var acknowledge = CancellationTokenSource.CreateLinkedTokenSource(session.Token))
                    {
                        // A Ready call that takes longer than 7 s throws and ends the session.
                        acknowledge.CancelAfter(TimeSpan.FromSeconds(7));
                        await context.InvokeAsync("Ready", acknowledge.Token).ConfigureAwait(false);
                    }
                    Report("online");
                    await Task.Delay(TimeSpan.FromSeconds(5), session.Token).ConfigureAwait(false);
                }
            }
            catch (Exception error)
            {
                // A shutdown requested by the caller is not reported as offline.
                if (!stopping.IsCancellationRequested)
                    Report($"offline；阶段={phase}；原因={FailureCode(error)}");
            }
            finally
            {
                // Cancels before awaiting the feature tasks so features watching Stopping can
                // finish. Subscriptions and the connection are released only after that, and their
                // errors are ignored or reported.
                session.Cancel();
                await Task.WhenAll(featureTasks).ConfigureAwait(false);
                foreach (var subscription in subscriptions)
                {
                    try { subscription?.Dispose(); }
                    catch (Exception error) { Report("控制功能解绑失败：" + FailureCode(error)); }
                }
                try { await connection.DisposeAsync().ConfigureAwait(false); }
                catch (Exception) { }
            }
            // Back-off resets only when the session lasted 60 s after StartAsync finished. A
            // failed start leaves startedAt at creation time, so it never resets.
            if (DateTime.UtcNow - startedAt >= TimeSpan.FromSeconds(60)) attempt = 0;
                }
                finally { session.Dispose(); }
                // Post-increment: attempts 0 to 4 wait 1, 2, 4, 8 and 16 s. From attempt 5 on,
                // 2^5=32 is capped to 30 s. Up to 1 s of jitter is added. A not-ready device never
                // reaches this line.
                await Task.Delay(TimeSpan.FromSeconds(
                    Math.Min(30, Math.Pow(2, Math.Min(attempt++, 5))) + jitter.NextDouble()),
                    stopping).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested) { }
        finally
        {
            // Runs for every feature, including those whose registration failed and those of a run
            // that never connected.
            foreach (var feature in features)
            {
                try { await feature.StopAsync().ConfigureAwait(false); }
                catch (Exception error) { Report("控制功能停止失败：" + FailureCode(error)); }
            }
        }
    }

    private async Task RunFeature(DeviceControlFeature feature, DeviceControlConnection connection)
    {
        // A cancelled session is a quiet stop. Other failures are reported but do not end the
        // session.
        try { await feature.RunAsync(connection).ConfigureAwait(false); }
        catch (OperationCanceledException) when (connection.Stopping.IsCancellationRequested) { }
        catch (Exception error) { Report("控制功能后台任务失败：" + FailureCode(error)); }
    }

    private void Report(string state)
    {
        // Exceptions from the caller's callback are swallowed so reporting can never break the
        // loop.
        try { report(state); } catch (Exception) { }
    }

    /// <summary>
    /// Example: an HttpRequestException wrapping a SocketException with ConnectionRefused gives
    /// "HttpRequestException -&gt; SocketException:ConnectionRefused". A null error, as passed by
    /// Closed on a remote close, gives "remote_closed".
    /// </summary>
    public static string FailureCode(Exception? error)
    {
        if (error is null) return "remote_closed";
        var parts = new List<string>();
        // Follows at most 8 inner exceptions, so a very deep chain is cut off.
        for (int depth = 0; error is not null && depth < 8; depth++, error = error.InnerException)
        {
            string part = error.GetType().Name;
            if (error is OperationCanceledException) part += ":timeout_or_cancelled";
            if (error is System.Net.Sockets.SocketException socket)
                part += ":" + socket.SocketErrorCode;
            if (error is System.Net.WebException web) part += ":" + web.Status;
            parts.Add(part);
        }
        return string.Join(" -> ", parts);
    }

    /// <summary>
    /// Tracks the latest event-stream response and disposes it when the session token is cancelled,
    /// ending a read that would otherwise keep waiting.
    /// </summary>
    private sealed class SessionHttpHandler : DelegatingHandler
    {
        private readonly CancellationToken stopping;
        private readonly CancellationTokenRegistration cancellation;
        private HttpResponseMessage? streamResponse;

        internal SessionHttpHandler(HttpMessageHandler inner, CancellationToken stopping)
            : base(inner)
        {
            this.stopping = stopping;
            cancellation = stopping.Register(AbortStream);
        }

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (string.Equals(response.Content?.Headers.ContentType?.MediaType,
                "text/event-stream", StringComparison.OrdinalIgnoreCase))
            {
                // A newer stream replaces and disposes the previous one.
                Interlocked.Exchange(ref streamResponse, response)?.Dispose();
                // The session may have been cancelled before this response was stored, after the
                // registered callback already ran, so the stream is aborted here as well.
                if (stopping.IsCancellationRequested)
                {
                    AbortStream();
                    stopping.ThrowIfCancellationRequested();
                }
            }
            return response;
        }

        private void AbortStream()
        {
            try { Interlocked.Exchange(ref streamResponse, null)?.Dispose(); }
            catch (Exception) { }
        }

        protected override void Dispose(bool disposing)
        {
            // Unregisters first so the callback cannot run against a disposed handler.
            if (disposing) { cancellation.Dispose(); AbortStream(); }
            base.Dispose(disposing);
        }
    }
}

/// <summary>
/// Lifecycle per session: Register before the connection starts and dispose afterwards, RunAsync in
/// the background while connected. StopAsync is called once when the client stops.
/// </summary>
public abstract class DeviceControlFeature
{
    public abstract IDisposable Register(DeviceControlConnection connection);

    public virtual Task RunAsync(DeviceControlConnection connection)
        => Task.CompletedTask;

    public virtual Task StopAsync() => Task.CompletedTask;
}

/// <summary>
/// Handed to features for one session only. A new instance is built on every reconnect.
/// </summary>
public sealed class DeviceControlConnection
{
    private readonly HubConnection connection;
    private readonly CancellationTokenSource session;
    private readonly Func<bool> ready;
    private readonly Action<string> report;

    internal DeviceControlConnection(HubConnection connection, string deviceId,
        Func<bool> ready, Action<string> report, CancellationTokenSource session,
        CancellationToken lifetime)
    {
        this.connection = connection; this.session = session;
        this.ready = ready; this.report = report;
        DeviceId = deviceId; Lifetime = lifetime;
    }

    public string DeviceId { get; }
    /// <summary>
    /// Cancelled when this session ends. Lifetime is cancelled only when the whole client stops.
    /// </summary>
    public CancellationToken Stopping => session.Token;
    public CancellationToken Lifetime { get; }
    public bool IsReady => !Stopping.IsCancellationRequested && ready();
    /// <summary>
    /// Cancelling the session makes the client tear down this connection and reconnect after
    /// back-off.
    /// </summary>
    public void Abort() => session.Cancel();
    public void Report(string message) => report(message);
    public IDisposable On<T>(string method, Func<T, Task> handler)
        => connection.On(method, handler);
    public Task InvokeAsync(string method, CancellationToken cancellation,
        params object?[] arguments)
        => connection.InvokeCoreAsync(method, arguments, cancellation);
    public Task<T> InvokeAsync<T>(string method, CancellationToken cancellation,
        params object?[] arguments)
        => connection.InvokeCoreAsync<T>(method, arguments, cancellation);
}
