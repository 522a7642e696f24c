using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using TelvaRia.Core.Contracts;
using TelvaRia.Desktop.Messages;
using Velopack;
using Velopack.Locators;

namespace TelvaRia.Desktop.Services;

/// <summary>
/// Checks for, downloads and installs app updates from the portal. Backed by
/// Velopack: the portal tells this terminal where its release feed is, and
/// Velopack looks there for a release newer than the installed one.
///
/// Failures are reported to the view-model as a RESULT, not an exception —
/// there is always a button to press again.
/// </summary>
public class UpdateService
{
    private readonly HttpClient _http;
    private readonly LocalTerminalConfig _config;
    private readonly IMessenger _messenger;

    /// <summary>UTC time of the last completed check, so the startup check cannot run every launch.</summary>
    private DateTime? _lastCheckedAt;

    /// <summary>Minimum time between checks.</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromDays(1);

    /// <summary>Whether enough time has passed since the last check for a new one to make sense.</summary>
    public bool IsDueForCheck()
        => _lastCheckedAt is not { } last || DateTime.UtcNow - last >= CheckInterval;

    // The Velopack objects from the last check. ApplyUpdates needs the target release,
    // which only UpdateManager hands out, so they are held here until the cashier acts.
    private readonly SemaphoreSlim _gate = new(1, 1);
    private UpdateManager? _manager;
    private UpdateInfo? _available;              // a release to DOWNLOAD (not yet on disk)
    private VelopackAsset? _pendingAsset;        // a release ALREADY downloaded, waiting for a restart
    private bool _isCritical;
    private string? _releaseMessage;

    public UpdateService(HttpClient http, LocalTerminalConfig config, IMessenger messenger)
    {
        _http = http;
        _config = config;
        _messenger = messenger;
    }

    /// <summary>Whether a downloaded release is awaiting a restart — cheap, checks nothing.</summary>
    public bool HasPendingUpdate => _pendingAsset is not null;

    /// <summary>The downloaded release's version, for the UI; null when there is none.</summary>
    public string? PendingVersion => _pendingAsset?.Version?.ToString();

    /// <summary>
    /// This build's version for display, e.g. "v1.4.2", or "Dev Build" when
    /// the app is not an installed copy.
    /// </summary>
    public string CurrentVersionLabel
        => InstalledVersion is { } version ? $"v{version}" : "Dev Build";

    /// <summary>Whether this copy is installed and so can apply updates.</summary>
    public bool IsUpdatable => InstalledVersion is not null;

    /// <summary>
    /// Any error from the locator counts as not installed. The label then shows "Dev Build" and
    /// checks return NotInstalled.
    /// </summary>
    private static SemanticVersion? InstalledVersion
    {
        get
        {
            try
            {
                return VelopackLocator.IsCurrentSet ? VelopackLocator.Current.CurrentlyInstalledVersion : null;
            }
            catch
            {
                return null;
            }
        }
    }

    // ── Checking ─────────────────────────────────────────────────────────────

    /// <summary>
    /// Ask the portal for the latest release and check its feed for one newer than
    /// this build. Never installs anything.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        // Check, download and the combined call all share one gate, so the held Velopack state is
        // never changed by two calls at once.
        await _gate.WaitAsync(ct);
        try
        {
            return await CheckCoreAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Fetch the installer. Reports 0-100 through <paramref name="progress"/>. Safe to call twice —
    /// a release that is already on disk returns straight away.
    /// </summary>
    public async Task<UpdateCheckResult> DownloadAsync(IProgress<int>? progress = null, CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            return await DownloadCoreAsync(progress, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Check, and download if there is something to fetch, in one step.
    /// </summary>
    public async Task<UpdateCheckResult> CheckAndDownloadAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // The core methods are called directly because the gate is already held. Calling
            // CheckAsync or DownloadAsync here would wait on itself forever.
            var checked_ = await CheckCoreAsync(ct);
            return checked_.Outcome == UpdateCheckOutcome.UpdateAvailable
                ? await DownloadCoreAsync(null, ct)
                : checked_;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<UpdateCheckResult> CheckCoreAsync(CancellationToken ct)
    {
        // The timestamp is set before any early return. A failed, not-installed or unprovisioned
        // check still counts, so the next due check is a day away.
        _lastCheckedAt = DateTime.UtcNow;
        // A release found by an earlier check is dropped, so a download after a failed check
        // fetches nothing stale. A release already on disk stays pending.
        _available = null;

        // A portable or un-installed copy cannot apply updates. Say so plainly.
        if (!IsUpdatable)
            return new UpdateCheckResult(UpdateCheckOutcome.NotInstalled, null, 0, false, null, null);

        if (_config.TerminalApiKey is null)
            return new UpdateCheckResult(UpdateCheckOutcome.NotProvisioned, null, 0, false, null, null);

        UpdateManifestResponse? manifest;
        try
        {
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _config.TerminalApiKey);
            var url = _config.SyncApiUrl.TrimEnd('/') + "/api/updates/latest?channel=stable";
            using var response = await _http.GetAsync(url, ct);
            if (!response.IsSuccessStatusCode)
                return Failed($"The update server answered {(int)response.StatusCode}.");

            manifest = await response.Content.ReadFromJsonAsync<UpdateManifestResponse>(ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than turned into a Failed result, so the caller sees
            // that it cancelled.
            throw;
        }
        catch (Exception)
        {
            return Failed("Could not reach the update server. Check this terminal's internet connection.");
        }

        if (manifest is null)
            return Failed("The update server sent a response this terminal could not read.");

        // These are stored before the manager is created, so Ready results and messages from this
        // check carry the manifest's critical flag and message.
        _isCritical = manifest.IsCritical;
        _releaseMessage = manifest.Message;

        UpdateManager manager;
        try
        {
            manager = new UpdateManager(manifest.UpdateUrl);
        }
        catch (Exception)
        {
            return Failed("This terminal's update location is not configured correctly. Contact support.");
        }

        _manager = manager;

        // A release already fetched stops there — fetching it again would just
        // re-download bytes that are sitting on the disk.
        var pending = ReadPendingAsset(manager);
        // A release already downloaded takes priority over looking for a newer one. _available is
        // cleared, so a later download returns Ready instead of fetching.
        if (pending is not null)
        {
            _pendingAsset = pending;
            _available = null;
            _messenger.Send(new UpdateReadyMessage(_isCritical, _releaseMessage, pending.Version?.ToString()));
            return Ready(pending);
        }

        UpdateInfo? info;
        try
        {
            // No token is passed to this call, so ct cannot interrupt this step.
            info = await manager.CheckForUpdatesAsync();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return Failed("Could not read the list of available versions. Please try again later.");
        }

        // A null result means the feed has nothing newer than the installed version.
        if (info is null)
        {
            _available = null;
            return new UpdateCheckResult(UpdateCheckOutcome.UpToDate, null, 0, false, null, null);
        }

        _available = info;
        // If the feed gives no full release, the version falls back to the manifest's and the size
        // is 0.
        return new UpdateCheckResult(UpdateCheckOutcome.UpdateAvailable,
            info.TargetFullRelease?.Version?.ToString() ?? manifest.Version,
            info.TargetFullRelease?.Size ?? 0,
            _isCritical, _releaseMessage, null);
    }

    private async Task<UpdateCheckResult> DownloadCoreAsync(IProgress<int>? progress, CancellationToken ct)
    {
        // Already on disk — nothing to fetch.
        if (_pendingAsset is not null)
            return Ready(_pendingAsset);

        if (_manager is null || _available is null)
            return Failed("Check for updates first.");

        // When no progress is given, a do-nothing callback stands in, so the download call always
        // receives an action.
        Action<int> report = progress is null ? _ => { } : progress.Report;
        try
        {
            await _manager.DownloadUpdatesAsync(_available, report, ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception)
        {
            return Failed("The download did not finish. Check the connection and try again.");
        }

        // Re-read what is now waiting for a restart.
        var fetched = ReadPendingAsset(_manager);
        if (fetched is null)
            return Failed("The update downloaded but is not ready to install. Please try again.");

        _pendingAsset = fetched;
        _available = null;   // it is on disk now, there is nothing left to fetch
        _messenger.Send(new UpdateReadyMessage(_isCritical, _releaseMessage, fetched.Version?.ToString()));
        return Ready(fetched);
    }

    // ── Installing ───────────────────────────────────────────────────────────

    /// <summary>
    /// Apply the downloaded release and restart into it.
    /// </summary>
    public void RestartToApplyUpdate()
    {
        // Unless a check or download has produced a pending release, there is nothing to apply and
        // the call does nothing.
        if (_manager is null || _pendingAsset is null)
            return;

        _manager.ApplyUpdatesAndRestart(_pendingAsset, Array.Empty<string>());
    }

    /// <summary>
    /// Any error while reading the pending release is treated as "nothing pending".
    /// </summary>
    private static VelopackAsset? ReadPendingAsset(UpdateManager manager)
    {
        try
        {
            return manager.UpdatePendingRestart;
        }
        catch
        {
            return null;
        }
    }

    private UpdateCheckResult Ready(VelopackAsset asset)
        => new(UpdateCheckOutcome.ReadyToInstall, asset.Version?.ToString(), asset.Size, _isCritical, _releaseMessage, null);

    /// <summary>
    /// A failed result carries only the reason; version, size and the critical flag are blanked.
    /// </summary>
    private static UpdateCheckResult Failed(string reason)
        => new(UpdateCheckOutcome.Failed, null, 0, false, null, reason);
}
