namespace HamClock.Core.Infrastructure;

/// <summary>
/// Globalny wyłącznik sieci = argument <c>-offline</c>. Po włączeniu każde żądanie przechodzące przez
/// <see cref="Gate"/> oraz każde wywołanie <see cref="ThrowIfOffline"/> kończy się wyjątkiem.
/// </summary>
public static class NetPolicy
{
    /// <summary>Stan globalny = parametr CLI.</summary>
    public static bool Offline{get;set;}

    /// <summary>Rzuca <see cref="IOException"/>, gdy tryb bez sieci jest włączony.</summary>
    public static void ThrowIfOffline(string what)
    {
        // IOException lets callers that already handle I/O failures treat offline mode the same
        // way.
        if(Offline) throw new IOException("tryb bez sieci (--offline): "+what);
    }

    /// <summary>
    /// Handler do potoku <c>HttpClient</c>: w trybie bez sieci każde żądanie kończy się
    /// <see cref="HttpRequestException"/>, w przeciwnym razie trafia do <paramref name="inner"/>.
    /// </summary>
    public static HttpMessageHandler Gate(HttpMessageHandler inner) => new OfflineGate(inner);

    sealed class OfflineGate(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        /// <summary>
        /// Offline is read on every request, so switching it affects already-created HttpClients. A
        /// faulted task is returned rather than thrown, matching how real network errors surface.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancellationToken)
            => Offline
                ? Task.FromException<HttpResponseMessage>(new HttpRequestException("tryb bez sieci (--offline): "+request.RequestUri?.Host))
                : base.SendAsync(request,cancellationToken);
    }
}
