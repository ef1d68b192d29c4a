/*
 * Supplies one shared SocketsHttpHandler whose connect callback resolves the host itself and, when
 * both IPv6 and IPv4 addresses exist, races two TCP connections through RaceAsync, giving IPv6 a
 * 250 ms start. RaceAsync returns the first attempt that succeeds, cancels the other through a
 * linked token source, and disposes any stream the loser still produces. OpenAsync opens each
 * socket and hands its stream to BadNet.Wrap. Reason separately turns a failure from this path
 * into a sentence for the user.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;

namespace ExplorerNative
{
    /// <summary>
    /// The shared HTTP handler. Where a host has both an IPv6 and an IPv4 address, it tries
    /// IPv6 first and starts IPv4 after a short head start, keeping whichever connects first.
    /// </summary>
    internal static class GoogleNet
    {
        internal static async Task<T> RaceAsync<T>(Func<CancellationToken, Task<T>> preferred,
            Func<CancellationToken, Task<T>> fallback, int headStartMilliseconds, CancellationToken token)
            where T : class, IDisposable
        {
            // Linking to the caller's token lets race.Cancel stop the losing attempt and the
            // head-start delay without cancelling the caller's token.
            using var race = CancellationTokenSource.CreateLinkedTokenSource(token);
            var first = preferred(race.Token);
            // Fall must be called after first is assigned, because it reads first as soon as it
            // starts.
            var second = Fall();
            Exception? failure = null;
            var pending = new[] { first, second }.ToList();
            while (pending.Count > 0)
            {
                var done = await Task.WhenAny(pending).ConfigureAwait(false);
                // Removing the finished task keeps WhenAny from returning it again on the next
                // pass.
                pending.Remove(done);
                try
                {
                    // Awaiting a faulted task rethrows its exception, which the catch below
                    // records so the loop can wait for the other attempt.
                    var won = await done.ConfigureAwait(false);
                    race.Cancel();
                    // The rest may already be connected, and no one will ever dispose what they produce.
                    foreach (var task in pending)
                        task.ContinueWith(t => t.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
                    return won;
                }
                catch (Exception ex) when (!token.IsCancellationRequested)
                {
                    // The fallback's error replaces the preferred one's. For example, if IPv6
                    // fails first and IPv4 fails later, the IPv4 error is thrown. While the
                    // caller's token is cancelled, the filter lets errors propagate at once.
                    if (failure is null || done == second) failure = ex;
                }
            }
            token.ThrowIfCancellationRequested();
            throw failure ?? new SocketException((int)SocketError.HostUnreachable);

            async Task<T> Fall()
            {
                // WhenAny doesn't throw when first faults, so a failed IPv6 attempt starts IPv4 at
                // once instead of after the full delay.
                await Task.WhenAny(first, Task.Delay(headStartMilliseconds, race.Token)).ConfigureAwait(false);
                // A cancelled race means a winner already exists or the caller gave up, so no
                // second socket is opened.
                race.Token.ThrowIfCancellationRequested();
                // When IPv6 has already connected, throwing here keeps a redundant connection from
                // being opened. The loop records this error but returns the winner.
                if (first.Status == TaskStatus.RanToCompletion)
                    throw new OperationCanceledException("the first already won");
                return await fallback(race.Token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The token ConnectAsync receives is bounded by ConnectTimeout, so DNS and both attempts
        /// share the 10 seconds.
        /// </summary>
        public static readonly SocketsHttpHandler Handler = new()
        {
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(5),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            ConnectTimeout = TimeSpan.FromSeconds(10),
            ConnectCallback = ConnectAsync,
        };

        private const int SecondFamilyDelayMilliseconds = 250;

        private static async ValueTask<Stream> ConnectAsync(
            SocketsHttpConnectionContext context, CancellationToken token)
        {
            var host = context.DnsEndPoint.Host;
            var port = context.DnsEndPoint.Port;
            var addresses = await Dns.GetHostAddressesAsync(host, token).ConfigureAwait(false);
            // Only the first address of each family, in DNS order, is ever tried.
            var ipV6 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6);
            var ipV4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            // With a single family there is nothing to race. With no addresses at all,
            // HostNotFound is thrown.
            if (ipV6 is null || ipV4 is null)
                return await OpenAsync(ipV4 ?? ipV6 ?? throw new SocketException((int)SocketError.HostNotFound),
                    port, token).ConfigureAwait(false);
            return await RaceAsync(t => OpenAsync(ipV6, port, t), t => OpenAsync(ipV4, port, t),
                SecondFamilyDelayMilliseconds, token).ConfigureAwait(false);
        }

        private static async Task<Stream> OpenAsync(IPAddress address, int port, CancellationToken token)
        {
            // NoDelay disables Nagle's algorithm, so small writes go out without waiting.
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true,
            };
            try
            {
                await socket.ConnectAsync(new IPEndPoint(address, port), token).ConfigureAwait(false);
                // ownsSocket makes the stream close the socket when it is disposed, so from here
                // the stream owns the socket.
                return BadNet.Wrap(new NetworkStream(socket, ownsSocket: true));
            }
            catch
            {
                // On failure or cancellation no stream exists yet, so the socket is closed here.
                socket.Dispose();
                throw;
            }
        }

        /// <summary>What a raw-socket failure means to someone who isn't a programmer.</summary>
        public static string Reason(Exception ex)
        {
            // Walking the inner chain finds a SocketException or AuthenticationException even when
            // HttpClient has wrapped it.
            for (var e = ex; e != null; e = e.InnerException)
            {
                if (e is SocketException s && s.SocketErrorCode == SocketError.AccessDenied)
                    return "something on this PC, usually a firewall or antivirus, is stopping Explorer Native from going online. Allow ExplorerNative.exe in it and try again";
                if (e is AuthenticationException)
                    return "the secure connection could not be set up. Check that the PC's date and time are right, and that no antivirus is scanning secure connections for this program";
            }
            // Only the outer exception's type is checked for timeouts.
            if (ex is TaskCanceledException or TimeoutException) return "no answer in time";
            var innermost = ex;
            while (innermost.InnerException != null) innermost = innermost.InnerException;
            // Trimming the final period lets the caller embed the text mid-sentence; "Connection
            // refused." becomes "Connection refused". Anything longer than 200 characters is cut.
            var reason = innermost.Message.Trim().TrimEnd('.');
            return reason.Length <= 200 ? reason : reason[..200];
        }
    }
}
