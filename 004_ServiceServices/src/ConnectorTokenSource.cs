/*
 * Keeps a cached access token for one resource and hands it out, asking the token service for a
 * new one, using options reloaded from the repository, once the cached token is within the renewal
 * window. Callers read the volatile field without locking, and only the renewal path enters a
 * one-slot semaphore, which it checks again once inside. The token passed to the constructor
 * carries the earliest possible expiry, so the first call always tries to renew. A failed renewal
 * keeps the old token and pushes its expiry forward so that the next attempt waits.
 */
using Application.Dtos;
using Application.RepositoryInterfaces;
using Application.ServiceInterfaces;
using Microsoft.Extensions.Logging;

namespace Service.Services;

/// <summary>
/// Supplies an access token for one target system and renews it before it expires.
/// </summary>
/// <remarks>
/// The token is checked on each call and renewed when it is within five minutes of expiring.
/// </remarks>
internal sealed class ConnectorTokenSource
{
    /// <summary>
    /// Renew when a token is this close to expiring. An access token left to expire
    /// this close to an actual call can arrive already expired.
    /// </summary>
    private static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(5);

    private readonly IM365TokenService _tokens;
    private readonly IM365StagingRepository _repo;
    private readonly string _resource;
    private readonly ILogger _log;
    /// <summary>
    /// Initial and maximum count are both 1, so at most one caller runs the renewal block at a
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Volatile so the unlocked fast-path read sees the token last written under the gate; the
    /// record is always replaced whole with `with`, never changed in place.
    /// </summary>
    private volatile TokenResult _current;

    public ConnectorTokenSource(IM365TokenService tokens, IM365StagingRepository repo,
        string resource, string initial, ILogger log)
    {
        _tokens = tokens;
        _repo = repo;
        _resource = resource;
        _log = log;
        // A MinValue expiry makes NeedsRenewal true on the first call, so the initial token is
        // returned only if that first renewal fails.
        _current = new TokenResult(initial, DateTimeOffset.MinValue);
    }

    /// <summary>True when the token is within <see cref="RenewBefore"/> of expiring.</summary>
    public static bool NeedsRenewal(TokenResult token)
        => token.ExpiresOn <= DateTimeOffset.UtcNow + RenewBefore;

    /// <summary>The current access token, renewing it first if it is close to expiring.</summary>
    /// <remarks>
    /// Renewed under <see cref="_gate"/>, so concurrent callers do not race over the cached token.
    /// A failed renewal is logged and the current token is kept for a few more minutes before
    /// the next attempt; cancellation still propagates.
    /// </remarks>
    public async Task<string> GetAsync(CancellationToken ct)
    {
        // Fast path: no waiting on the gate while the cached token is still outside the renewal
        // window.
        if (!NeedsRenewal(_current))
            return _current.AccessToken;

        // Waiting honours cancellation; if it throws, the try below is never entered, so Release
        // is not called for a slot that was never taken.
        await _gate.WaitAsync(ct);
        try
        {
            // Checked again because another caller may have renewed while this one waited.
            if (!NeedsRenewal(_current))
                return _current.AccessToken;
            try
            {
                var opts = await _repo.LoadTokenOptionsAsync(_resource, ct);
                // Example: a fresh token expiring 3 minutes from now needs renewal, so it is
                // stored as expiring in 6 minutes and NeedsRenewal stays false for about one
                // minute.
                var fresh = await _tokens.GetTokenAsync(opts, ct);

                // A token that would already need renewal is kept for a few minutes
                // before the next attempt, rather than renewed on every call.
                _current = NeedsRenewal(fresh)
                    ? fresh with { ExpiresOn = DateTimeOffset.UtcNow + RenewBefore + TimeSpan.FromMinutes(1) }
                    : fresh;
            }
            // Cancellation must propagate — swallowing it would keep a run that the
            // operator has cancelled going on renewals that can then never finish.
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this caller's token is rethrown; an
                // OperationCanceledException from another source falls to the general catch and is
                // treated as a failed renewal.
                throw;
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "The {Resource} access token could not be renewed; carrying on with the current one.", _resource);
                // Same arithmetic as above: expiry becomes now plus 6 minutes, so renewal is
                // retried after roughly one minute rather than on every call.
                _current = _current with { ExpiresOn = DateTimeOffset.UtcNow + RenewBefore + TimeSpan.FromMinutes(1) };
            }
            // May return a token that has already expired, when renewal failed.
            return _current.AccessToken;
        }
        finally
        {
            // Reached only after WaitAsync succeeded, so each Release matches one acquired slot.
            _gate.Release();
        }
    }
}
