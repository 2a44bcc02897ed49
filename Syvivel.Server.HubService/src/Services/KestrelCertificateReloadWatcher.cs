/*
 * Watches the HTTPS certificate files configured for Kestrel and, when one changes, updates the
 * configuration file's last write time to prompt a configuration reload. Paths come from each
 * Kestrel:Endpoints child's Certificate:Path and each Kestrel:Certificates child's Path. They are
 * environment-expanded, made absolute against the content root and de-duplicated, and each one
 * gets a FileSystemWatcher plus a one-shot debounce timer. The whole set is rebuilt at start and
 * after every configuration reload, under one lock shared with the file event handlers and
 * Dispose, and a status item per path reports whether watching succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syvivel.Models;
using Syvivel.Server.Hub.Api.SignalR.ManagementHub;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;

namespace Syvivel.Server.HubService.Services
{
    /// <summary>
    /// configPath is the file touched on a certificate change; when it is null, blank or missing,
    /// no watchers are created. contentRootPath is the base for relative certificate paths.
    /// </summary>
    internal sealed class KestrelCertificateReloadWatcher(
        IConfiguration configuration,
        string? configPath,
        string contentRootPath,
        IInstanceManagementStateProvider hubStateProvider,
        ILogger<KestrelCertificateReloadWatcher> logger) : IHostedService, IDisposable
    {
        /// <summary>
        /// Guards the watcher and timer lists, the reload registration and the disposed flag across
        /// StartAsync, reload callbacks, file events and Dispose.
        /// </summary>
        private readonly object _sync = new object();
        private readonly List<FileSystemWatcher> _watchers = [];
        /// <summary>
        /// One debounce timer per watched file, kept alongside _watchers; a timer's presence here
        /// marks its watcher's events as current.
        /// </summary>
        private readonly List<Timer> _timers = [];
        private IDisposable? _reloadRegistration;
        /// <summary>
        /// Once set, RefreshWatchers and file events do nothing, so callbacks arriving after
        /// disposal have no effect.
        /// </summary>
        private bool _disposed;

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // Builds the initial watchers directly, because the registration below only calls
            // RefreshWatchers when a reload token fires.
            RefreshWatchers();

            // Registration is skipped if Dispose already ran, so a stopped watcher is not revived.
            lock (_sync)
            {
                if (!_disposed)
                {
                    // ChangeToken.OnChange fetches a fresh reload token after each firing, so
                    // every configuration reload, including one prompted by touching configPath,
                    // rebuilds the watchers.
                    _reloadRegistration = ChangeToken.OnChange(
                        () => configuration.GetReloadToken(),
                        RefreshWatchers);
                }
            }

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Dispose();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Always tears down the existing watchers first, so a path removed from configuration
        /// stops being watched. Any exception is logged instead of thrown, since this also runs as
        /// a reload callback.
        /// </summary>
        internal void RefreshWatchers()
        {
            try
            {
                lock (_sync)
                {
                    if (_disposed)
                    {
                        return;
                    }

                    DisposeWatchersLocked();

                    // Without an existing config file there is nothing to touch, so the watcher
                    // set stays empty.
                    if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath))
                    {
                        return;
                    }

                    // Example: an endpoint path certs\site.pfx with content root C:\app resolves
                    // to C:\app\certs\site.pfx; if Kestrel:Certificates lists
                    // C:\APP\certs\site.pfx too, the case-insensitive Distinct keeps a single
                    // watcher.
                    var certificatePaths = configuration.GetSection("Kestrel:Endpoints").GetChildren()
                        .Select(endpoint => endpoint.GetSection("Certificate")["Path"])
                        .Concat(configuration.GetSection("Kestrel:Certificates").GetChildren()
                            .Select(certificate => certificate["Path"]))
                        .Where(path => !string.IsNullOrWhiteSpace(path))
                        .Select(path =>
                        {
                            try
                            {
                                return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path!), contentRootPath);
                            }
                            catch (Exception exp)
                            {
                                // A path that cannot be expanded or resolved is logged and
                                // dropped, and the remaining paths are still watched.
                                logger.LogWarning(exp, "Invalid Kestrel certificate path configured: {CertificatePath}", path);
                                return null;
                            }
                        })
                        .Where(path => !string.IsNullOrWhiteSpace(path))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();

                    foreach (var certificatePath in certificatePaths)
                    {
                        ConfigureSingleWatcherLocked(certificatePath!);
                    }
                }
            }
            catch (Exception exp)
            {
                logger.LogWarning(exp, "Failed to refresh Kestrel HTTPS certificate reload watchers.");
            }
        }

        /// <summary>
        /// Called with _sync held. A path whose directory is missing gets an error status item
        /// keyed by the full path, and no watcher.
        /// </summary>
        private void ConfigureSingleWatcherLocked(string certificatePath)
        {
            var directory = Path.GetDirectoryName(certificatePath);
            var fileName = Path.GetFileName(certificatePath);

            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileName) || !Directory.Exists(directory))
            {
                hubStateProvider.AddOrUpdateSystemStatusItem(new ActionStep(
                    "kestrel-cert-watch-" + certificatePath,
                    "hub.api",
                    "Kestrel HTTPS Certificate Watch",
                    $"Certificate file watcher not configured because path directory does not exist: {certificatePath}",
                    false,
                    true));
                return;
            }

            // Created with no due time, so it fires only after a file event arms it; the callback
            // sets configPath's write time to now and swallows any failure.
            var reloadTimer = new Timer(_ =>
            {
                try
                {
                    File.SetLastWriteTimeUtc(configPath!, DateTime.UtcNow);
                }
                catch
                {
                }
            });

            void onCertificateFileEvent(object? _, FileSystemEventArgs __)
            {
                lock (_sync)
                {
                    // A handler left over from a replaced watcher set no longer finds its timer in
                    // the list and returns, so stale watchers cannot trigger a touch.
                    if (_disposed || !_timers.Contains(reloadTimer))
                    {
                        return;
                    }

                    try
                    {
                        // Each event restarts the one-second one-shot countdown, so a burst of
                        // events from one file replacement produces a single touch one second
                        // after the last event.
                        reloadTimer.Change(TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                }
            }

            FileSystemWatcher? watcher = null;

            try
            {
                // The filter is the file name alone, so only that file in that directory raises
                // events.
                watcher = new FileSystemWatcher(directory, fileName)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime
                };

                watcher.Changed += onCertificateFileEvent;
                watcher.Created += onCertificateFileEvent;
                watcher.Deleted += onCertificateFileEvent;
                // Renames go through the same handler, which ignores its arguments, so passing
                // null there has no effect.
                watcher.Renamed += (_, __) => onCertificateFileEvent(null, null!);
                watcher.Error += (_, e) => logger.LogWarning(e.GetException(), "FileSystemWatcher error for Kestrel certificate {CertificatePath}", certificatePath);
                watcher.EnableRaisingEvents = true;

                // The pair is added to the lists only after setup succeeds; on failure both are
                // disposed in the catch block instead.
                _watchers.Add(watcher);
                _timers.Add(reloadTimer);

                hubStateProvider.AddOrUpdateSystemStatusItem(new ActionStep(
                    "kestrel-cert-watch-" + certificatePath,
                    "hub.api",
                    "Kestrel HTTPS Certificate Watch",
                    $"Watching Kestrel HTTPS certificate file for reload: {certificatePath}",
                    false,
                    false));
            }
            catch (Exception exp)
            {
                try
                {
                    watcher?.Dispose();
                }
                catch
                {
                }

                try
                {
                    reloadTimer.Dispose();
                }
                catch
                {
                }

                logger.LogWarning(exp, "Could not start Kestrel HTTPS certificate file watcher for {CertificatePath}", certificatePath);

                hubStateProvider.AddOrUpdateSystemStatusItem(new ActionStep(
                    "kestrel-cert-watch-" + certificatePath,
                    "hub.api",
                    "Kestrel HTTPS Certificate Watch",
                    $"Could not watch Kestrel HTTPS certificate file {certificatePath}: {exp.Message}",
                    false,
                    true));
            }
        }

        /// <summary>
        /// Must be called with _sync held. Raising is switched off before each watcher is disposed,
        /// and disposing the timers stops any touch not yet started; clearing _timers makes
        /// handlers still in flight return early.
        /// </summary>
        private void DisposeWatchersLocked()
        {
            foreach (var watcher in _watchers)
            {
                try
                {
                    watcher.EnableRaisingEvents = false;
                    watcher.Dispose();
                }
                catch
                {
                }
            }

            _watchers.Clear();

            foreach (var timer in _timers)
            {
                try
                {
                    timer.Dispose();
                }
                catch
                {
                }
            }

            _timers.Clear();
        }

        /// <summary>
        /// Repeated calls return early. The first call sets the flag and tears down the watchers
        /// under the lock, then disposes the reload registration after the lock is released.
        /// </summary>
        public void Dispose()
        {
            IDisposable? reloadRegistration;

            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }

                _disposed = true;
                reloadRegistration = _reloadRegistration;
                _reloadRegistration = null;
                DisposeWatchersLocked();
            }

            try
            {
                reloadRegistration?.Dispose();
            }
            catch
            {
            }
        }
    }
}
