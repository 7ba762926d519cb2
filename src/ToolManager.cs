using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using static MelsaRa.Shared.Lib.Base.Logging.Internals;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.Install;

namespace MelsaRa.Shared.Lib.Tools
{
  /// <summary>
  /// One host's acquisition and launch of the tools it uses.
  ///
  /// Everything shared between the tools - where they are installed, what is offered, who is using
  /// what - lives in the shared registry. The manager keeps only in-memory state: snapshots of
  /// that registry, the tools it is currently downloading or installing and the last error per tool.
  ///
  /// Thread safety: one instance serves the whole host process. <see cref="StartAsync"/> may be
  /// called from any thread and any number of them concurrently; single flight per tool id ensures
  /// concurrent update checks of the same tool join one check instead of racing.
  /// </summary>
  public sealed class ToolManager
  {
    public static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(24);
    public static readonly TimeSpan PreLaunchCheckTimeout = TimeSpan.FromSeconds(5);
    public static readonly TimeSpan SnapshotValidity = TimeSpan.FromSeconds(5);

    private readonly ToolHostContext _context;
    private readonly ToolManifestClient _feed;
    private readonly Dictionary<string, ToolDescriptor> _tools;
    /// <summary>
    /// Which tools this host process has already recorded as one of its registry clients.
    /// ConcurrentDictionary.TryAdd is the atomic claim, so exactly one caller per tool
    /// writes the record.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _clientRegistered = new();
    /// <summary>
    /// Per-tool update check in progress, single flight: each <see cref="StartAsync"/> would
    /// otherwise start its own throttled check for the same tool, and two checks of one feed
    /// can offer two different versions to the same tool.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task> _checksInFlight = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// In-memory acquisition state for a tool this process is currently servicing: downloading
    /// or installing. Never written to disk.
    /// </summary>
    private readonly ConcurrentDictionary<string, (ToolState State, Version PendingVersion)> _busy = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, ToolErrorKind> _lastError = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, ToolSnapshot> _snapshots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// 0 means no startup pass is running and 1 means one is. It is changed only through
    /// Interlocked and Volatile.
    /// </summary>
    private int _startupPassRunning;

    public event EventHandler<ToolStateChangedEventArgs> StateChanged;

    /// <summary>
    /// One tool's view of the shared registry record and the on-machine executable, gathered
    /// once and reused for <see cref="SnapshotValidity"/>. Every write this manager makes drops
    /// the snapshot.
    /// </summary>
    private sealed class ToolSnapshot
    {
      public ToolSnapshot(SharedToolState state, ResolvedTool resolved, Version installedVersion)
      {
        State = state;
        Resolved = resolved;
        InstalledVersion = installedVersion;
        TakenUtc = DateTime.UtcNow;
      }

      public SharedToolState State { get; }
      public ResolvedTool Resolved { get; }
      public Version InstalledVersion { get; }
      public DateTime TakenUtc { get; }
      public bool IsFresh => DateTime.UtcNow - TakenUtc < ToolManager.SnapshotValidity;
    }

    #region Construction

    public ToolManager(ToolHostContext context, IEnumerable<ToolDescriptor> tools)
    {
      _context = context ?? throw new ArgumentNullException(nameof(context));
      // Ids are compared case-insensitively, so ToDictionary throws on two tools whose ids differ
      // only by case.
      _tools = (tools ?? throw new ArgumentNullException(nameof(tools)))
        .ToDictionary(tool => tool.Id, StringComparer.OrdinalIgnoreCase);
      _feed = new ToolManifestClient(
        context.DownloadBaseUri,
        context.AllowedDownloadDomain,
        userAgent: LiveUpdateUserAgent.Build(context.HostId, context.HostVersion, context.HostDisplayName));
    }

    #endregion

    #region Discovery and status

    public IReadOnlyCollection<ToolDescriptor> Tools => _tools.Values;

    public ToolDescriptor GetTool(string toolId)
    {
      // Dictionary.TryGetValue throws on a null key, so a null id throws here rather than
      // returning null.
      return _tools.TryGetValue(toolId, out var tool) ? tool : null;
    }

    /// <summary>
    /// True if the tool is installed anywhere this machine can find it - registry, standalone
    /// location or the legacy product layout.
    /// </summary>
    public bool IsInstalled(string toolId)
    {
      var tool = GetTool(toolId);
      return tool != null && Snapshot(tool).Resolved != null;
    }

    /// <summary>
    /// One gathering of <see cref="ToolSnapshot"/> for the tool, reused while fresh.
    /// </summary>
    private ToolSnapshot Snapshot(ToolDescriptor tool)
    {
      // Reused while younger than SnapshotValidity. A snapshot taken at 10:00:00.000 serves reads
      // until just before 10:00:05.000.
      if (_snapshots.TryGetValue(tool.Id, out var snapshot) && snapshot.IsFresh)
        return snapshot;
      var state = SharedToolsRegistry.TryRead(tool.Id);
      // register is false, so gathering a snapshot never writes to the shared registry.
      var resolved = ResolveCore(tool, state, register: false);
      var rebuilt = new ToolSnapshot(state, resolved, resolved != null ? GetFileVersion(resolved.ExecutablePath) : null);
      _snapshots[tool.Id] = rebuilt;
      return rebuilt;
    }

    /// <summary>
    /// Drops the tool's snapshot so the next read re-gathers.
    /// </summary>
    private void Invalidate(ToolDescriptor tool)
    {
      _snapshots.TryRemove(tool.Id, out _);
    }

    public ToolStatus GetStatus(string toolId)
    {
      var tool = GetTool(toolId);
      if (tool == null)
        return new ToolStatus { State = ToolState.Unavailable };

      _lastError.TryGetValue(tool.Id, out var lastError);
      // An absent entry and the default ToolErrorKind both come back from TryGetValue as the same
      // value, so ContainsKey is what separates "no error recorded" (null) from a recorded default
      // kind.
      var errorOrNull = _lastError.ContainsKey(tool.Id) ? lastError : (ToolErrorKind?)null;

      var snapshot = Snapshot(tool);
      var resolved = snapshot.Resolved;
      var installedVersion = snapshot.InstalledVersion;

      // An in-progress download or install takes precedence over every other state, including an
      // invalid signature.
      if (_busy.TryGetValue(tool.Id, out var busy))
        return new ToolStatus
        {
          State = busy.State,
          InstalledVersion = installedVersion,
          PendingVersion = busy.PendingVersion,
          ExecutablePath = resolved?.ExecutablePath,
          LastError = errorOrNull
        };

      if (resolved == null)
        return new ToolStatus
        {
          State = !CanAcquire(tool)
            ? ToolState.Unavailable
            : (errorOrNull == ToolErrorKind.NotAvailableOnline
                || errorOrNull == ToolErrorKind.NetworkUnavailable
                || errorOrNull == ToolErrorKind.DownloadFailed
              ? ToolState.PendingOffline
              : ToolState.NotPresent),
          LastError = errorOrNull
        };

      // An invalid signature is reported before any update offer is considered.
      if (errorOrNull == ToolErrorKind.InvalidSignature)
        return new ToolStatus
        {
          State = ToolState.Invalid,
          InstalledVersion = installedVersion,
          ExecutablePath = resolved.ExecutablePath,
          LastError = errorOrNull
        };

      var pending = CanAcquire(tool) ? snapshot.State?.NewVersionAvailable : null;
      if (pending != null && installedVersion != null && pending <= installedVersion)
        pending = null;

      return new ToolStatus
      {
        State = pending != null ? ToolState.UpdateAvailable : ToolState.Ready,
        InstalledVersion = installedVersion,
        PendingVersion = pending,
        ExecutablePath = resolved.ExecutablePath,
        LastError = errorOrNull
      };
    }

    private void RaiseStateChanged(ToolDescriptor tool)
    {
      // The transition always changes what a read would gather - every caller raises after
      // writing the registry or an in-memory state.
      Invalidate(tool);
      try
      {
        // Handlers run on whichever thread raised the event, which may be a background thread from
        // the startup pass or an update check.
        StateChanged?.Invoke(this, new ToolStateChangedEventArgs(tool.Id));
      }
      catch (Exception exception)
      {
        // A UI handler throwing must not break the download or install on this thread.
        Log?.Debug("Tools: a StateChanged handler for {0} threw: {1}", tool.Id, exception.Message);
      }
    }

    private void Fail(ToolDescriptor tool, ToolErrorKind kind)
    {
      // The error is stored before the report and the event, so handlers already see it in
      // GetStatus.
      _lastError[tool.Id] = kind;
      _context.Interaction.ReportError(tool, kind);
      RaiseStateChanged(tool);
    }

    #endregion

    #region StartAsync

    /// <summary>
    /// True when this host may run the tool's acquisition - install, repair or update - right
    /// now. False when the tool has no published product id, or when <see
    /// cref="ToolHostContext.UpdatesSuppressed"/> says so. Already-installed tools still
    /// launch without consulting this.
    /// </summary>
    public bool CanAcquire(string toolId)
    {
      var tool = GetTool(toolId);
      return tool != null && CanAcquire(tool);
    }

    private bool CanAcquire(ToolDescriptor tool)
    {
      return tool.ProductId != Guid.Empty && !_context.UpdatesSuppressed();
    }

    public async Task<bool> StartAsync(string toolId)
    {
      var tool = GetTool(toolId);
      if (tool == null)
      {
        Log?.Error("Tools: unknown tool id {0}", toolId);
        return false;
      }

      var resolved = Resolve(tool, register: true);
      if (resolved == null)
        return await InstallAndLaunchAsync(tool);

      // Launching an executable that is not signed by us is how a planted file gets run, so
      // the check sits between resolution and the launch. It runs off this thread like the
      // other filesystem work in the start path.
      var executable = resolved.ExecutablePath;
      // A failed signature check does not launch the file as it is. The only remaining route to a
      // launch is the repair below.
      if (!await Task.Run(() => OOSignature.IsOurFile(executable)))
      {
        Log?.Error("Tools: {0} at {1} failed the signature gate", tool.Id, resolved.ExecutablePath);
        // The error is stored before the event is raised, so status reads show Invalid while the
        // repair prompt is up.
        _lastError[tool.Id] = ToolErrorKind.InvalidSignature;
        RaiseStateChanged(tool);
        return await RepairAndLaunchAsync(tool, resolved);
      }

      // Under a debugger the check runs unbounded so stepping through it does not time out;
      // otherwise a slow feed cannot hold up the launch for longer than PreLaunchCheckTimeout.
      var timeout = Debugger.IsAttached ? (TimeSpan?)null : PreLaunchCheckTimeout;
      // This awaits the check, which never throws. The timeout bounds the feed query and the wait
      // on another caller's check, not the registry reads around them.
      await Task.Run(() => RunThrottledCheckAsync(tool, timeout));

      // An update could have been offered by the check just above, or recorded earlier by
      // another host. Never more than one consent per launch.
      var toRun = await OfferPendingUpdateAsync(tool, resolved) ?? resolved.ExecutablePath;

      var launched = Launch(tool, toRun);
      if (launched)
      {
        // The last error is cleared only once a launch has succeeded.
        _lastError.TryRemove(tool.Id, out _);
        RaiseStateChanged(tool);
      }

      return launched;
    }

    /// <summary>
    /// The pass a host makes at startup over every tool it uses: registers this host with the
    /// shared registry for each tool found on the machine and runs its throttled update check.
    /// Never blocks startup; if this instance's pass is still running this returns immediately
    /// rather than start a second.
    /// </summary>
    public Task RunStartupPassAsync()
    {
      // Moves 0 to 1 to claim the pass. A concurrent caller gets a completed task, not the running
      // pass's task.
      if (Interlocked.CompareExchange(ref _startupPassRunning, 1, 0) != 0)
        return Task.CompletedTask;

      return Task.Run(async () =>
      {
        try
        {
          foreach (var tool in _tools.Values)
          {
            try
            {
              if (Resolve(tool, register: true) == null)
                continue; // tools not on this machine are acquired when they are started
              await RunThrottledCheckAsync(tool).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
              Log?.Debug("Tools: startup pass for {0} failed: {1}", tool.Id, exception.Message);
            }
            finally
            {
              // This runs in finally, so handlers are told about every tool, including ones
              // skipped by continue and ones whose check failed.
              RaiseStateChanged(tool);
            }
          }
        }
        finally
        {
          // Resetting to 0 lets a later call run another pass.
          Volatile.Write(ref _startupPassRunning, 0);
        }
      });
    }

    #endregion

    #region Resolution, install and update

    /// <summary>
    /// Finds the executable in order: the install path recorded in the shared registry, then
    /// the standalone locations, then the legacy product layout. A recorded path whose
    /// executable is gone is noted as a user removal. With register set, what is found is
    /// recorded in the shared registry and this host is registered as one of the tool's clients.
    /// </summary>
    public ResolvedTool Resolve(ToolDescriptor tool, bool register)
    {
      if (!register)
        return Snapshot(tool).Resolved;

      // This path may write the registry, so it reads the registry directly rather than through a
      // possibly stale snapshot, then drops the snapshot.
      var resolved = ResolveCore(tool, SharedToolsRegistry.TryRead(tool.Id), register: true);
      Invalidate(tool);
      return resolved;
    }

    private ResolvedTool ResolveCore(ToolDescriptor tool, SharedToolState state, bool register)
    {
      if (!string.IsNullOrWhiteSpace(state?.InstallPath))
      {
        var recorded = Path.Combine(state.InstallPath, tool.ExecutableFile);
        if (File.Exists(recorded))
        {
          if (register)
            EnsureClientRegistered(tool);
          return new ResolvedTool { ExecutablePath = recorded, Origin = state.Origin };
        }

        // The removal is noted only once per recorded path. Resolution then continues, and a
        // standalone or legacy copy found below replaces the recorded install.
        if (register && !state.UserRemoved)
        {
          Log?.Info("Tools: {0} was removed outside of a host uninstall - noted as user removal", tool.Id);
          SharedToolsRegistry.SetUserRemoved(tool.Id);
        }
      }

      var standalone = ToolDiscovery.FindExecutable(tool);
      if (standalone != null)
      {
        if (register)
        {
          // The standalone copy's directory becomes the recorded install path.
          SharedToolsRegistry.RegisterInstallation(tool.Id, ToolOrigin.Standalone, Path.GetDirectoryName(standalone), GetFileVersion(standalone));
          EnsureClientRegistered(tool);
        }
        return new ResolvedTool { ExecutablePath = standalone, Origin = ToolOrigin.Standalone };
      }

      // The product directory delegate is optional. Without it, or when it returns blank, the
      // legacy layout is not searched.
      var productDirectory = _context.GetProductDirectory?.Invoke();
      if (!string.IsNullOrWhiteSpace(productDirectory))
      {
        // The first existing path in LegacyRelativePaths order wins.
        foreach (var relative in tool.LegacyRelativePaths)
        {
          var candidate = Path.Combine(productDirectory, relative);
          if (File.Exists(candidate))
          {
            if (register)
            {
              SharedToolsRegistry.RegisterInstallation(tool.Id, ToolOrigin.Managed, Path.GetDirectoryName(candidate), GetFileVersion(candidate));
              EnsureClientRegistered(tool);
            }
            return new ResolvedTool { ExecutablePath = candidate, Origin = ToolOrigin.Managed };
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Asks first because installing means downloading.
    /// </summary>
    private async Task<bool> InstallAndLaunchAsync(ToolDescriptor tool)
    {
      // Without permission to acquire, the user is told and no install prompt is shown.
      if (!CanAcquire(tool))
      {
        _context.Interaction.ReportError(tool, ToolErrorKind.NotInstalled);
        return false;
      }

      if (!_context.Interaction.Confirm(tool, ToolPromptKind.Install))
        return false;

      // With requireNewerThan null, install and repair take whatever build the feed currently
      // offers, even one that is not newer.
      var installed = await DownloadAndInstallAsync(tool, installedExecutable: null, origin: ToolOrigin.Managed, requireNewerThan: null);
      return installed != null && Launch(tool, installed);
    }

    private async Task<bool> RepairAndLaunchAsync(ToolDescriptor tool, ResolvedTool resolved)
    {
      if (!CanAcquire(tool))
      {
        _context.Interaction.ReportError(tool, ToolErrorKind.InvalidSignature);
        return false;
      }

      if (!_context.Interaction.Confirm(tool, ToolPromptKind.Repair))
        return false;

      // A repair keeps the existing origin and installs over the existing executable when the
      // package style allows it.
      var repaired = await DownloadAndInstallAsync(tool, resolved.ExecutablePath, resolved.Origin, requireNewerThan: null);
      return repaired != null && Launch(tool, repaired);
    }

    /// <summary>
    /// Returns the path to launch instead, or null to launch what is installed. An update is
    /// offered when one is recorded in the shared registry, or when the installed version is
    /// below the tool's minimum and the feed has a newer build. Nothing is offered while the
    /// tool is running or when the host may not acquire it.
    /// </summary>
    private async Task<string> OfferPendingUpdateAsync(ToolDescriptor tool, ResolvedTool resolved)
    {
      if (!CanAcquire(tool))
        return null;

      var snapshot = Snapshot(tool);

      // Falls back to reading the file when the snapshot has no version.
      var installed = snapshot.InstalledVersion ?? GetFileVersion(resolved.ExecutablePath);
      if (installed == null)
        return null; // no file version - nothing to compare

      var offered = snapshot.State?.NewVersionAvailable;
      if (offered == null || offered <= installed)
      {
        if (tool.MinimumVersion == null || installed >= tool.MinimumVersion)
          return null;
        offered = OfferedVersion(await QueryFeedAsync(tool), installed);
        if (offered == null)
          return null;
      }

      // Never update out from under a live process. The recorded offer stays, so the next
      // start offers the update again.
      if (IsToolRunning(tool))
        return null;

      // A declined update launches the installed version, and the recorded offer is kept.
      if (!_context.Interaction.Confirm(tool, ToolPromptKind.Update, offered))
        return null;

      // Passing the installed version makes the download step re-read the feed and drop the offer
      // if the feed no longer has anything newer.
      return await DownloadAndInstallAsync(tool, resolved.ExecutablePath, resolved.Origin, requireNewerThan: installed);
    }

    /// <summary>
    /// Downloads the feed's current build and installs it, recording it in the shared registry.
    /// When requireNewerThan is given and the freshly fetched feed does not offer anything above
    /// it, the stale recorded offer is cleared and nothing is downloaded.
    /// </summary>
    private async Task<string> DownloadAndInstallAsync(ToolDescriptor tool, string installedExecutable, ToolOrigin origin, Version requireNewerThan)
    {
      var manifest = await QueryFeedAsync(tool);
      if (manifest == null)
      {
        Fail(tool, ToolErrorKind.NotAvailableOnline);
        return null;
      }

      var package = manifest.FindPackageForThisMachine();
      if (package == null)
      {
        // The feed has no build for this architecture at all.
        Log?.Info("Tools: {0} {1} is not published for this machine's architecture", tool.Id, manifest.Version);
        Fail(tool, ToolErrorKind.NotAvailableOnline);
        return null;
      }

      // Clearing the offer also stamps the check time, so a stale recorded offer is not
      // re-recorded until the next due check.
      if (requireNewerThan != null && !manifest.IsNewerThan(requireNewerThan))
      {
        Log?.Info("Tools: recorded update for {0} is stale - feed offers {1}", tool.Id, manifest.Version);
        SharedToolsRegistry.SetUpdateCheck(tool.Id, DateTime.UtcNow, newVersionAvailable: null);
        RaiseStateChanged(tool);
        return null;
      }

      // The busy state is set only after every early return, and the finally block always clears
      // it, so a failed precondition never leaves a tool stuck in Installing or Updating. A repair
      // passes an existing executable and so shows as Updating.
      _busy[tool.Id] = (installedExecutable == null ? ToolState.Installing : ToolState.Updating, manifest.Version);
      RaiseStateChanged(tool);
      try
      {
        var packagePath = await ToolDownloader.DownloadAsync(_feed, tool, manifest, package, _context, CancellationToken.None);
        if (packagePath == null)
        {
          Fail(tool, ToolErrorKind.DownloadFailed);
          return null;
        }

        // Only a portable package is installed over the existing executable.
        var targetExecutable = manifest.Style == ToolPackagingStyle.Portable ? installedExecutable : null;

        var installed = await ToolInstaller.InstallAsync(tool, manifest, package, packagePath, targetExecutable, _context, CancellationToken.None);
        if (installed == null)
        {
          Fail(tool, ToolErrorKind.InstallFailed);
          return null;
        }

        // Staged packages are discarded only after a successful install. On a failed download or
        // install they stay in the staging path.
        ToolManifestClient.DiscardStagedPackages(tool.ProductId, _context.EffectiveStagingPath);

        // The installation is recorded, then this host is registered as a client, then the offer
        // is cleared. The snapshot is dropped before the finally block raises the event, so
        // handlers read the new install.
        SharedToolsRegistry.RegisterInstallation(tool.Id, origin, Path.GetDirectoryName(installed), manifest.Version);
        EnsureClientRegistered(tool);
        SharedToolsRegistry.SetUpdateCheck(tool.Id, DateTime.UtcNow, newVersionAvailable: null);
        Invalidate(tool);
        _lastError.TryRemove(tool.Id, out _);
        return installed;
      }
      finally
      {
        _busy.TryRemove(tool.Id, out _);
        RaiseStateChanged(tool);
      }
    }

    #endregion

    #region Update checks and the feed

    /// <summary>
    /// Never throws: a dead feed or a malformed body must leave the start path alone.
    /// Never started twice at once for one tool: a second caller waits, bounded by its timeout,
    /// on the check already in flight rather than starting its own. A check runs at most once
    /// per <see cref="UpdateCheckInterval"/> and only records an offer; the offer is made when
    /// the tool is started.
    /// </summary>
    private async Task RunThrottledCheckAsync(ToolDescriptor tool, TimeSpan? timeout = null)
    {
      if (!CanAcquire(tool))
        return;

      // Continuations run asynchronously so that waiters woken by TrySetResult do not run inline
      // inside this method's finally block on the checking thread.
      var mine = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      // GetOrAdd is the atomic claim. Only the caller whose own task got stored runs the check,
      // and the reference comparison is what tells that caller apart from the others.
      var inFlight = _checksInFlight.GetOrAdd(tool.Id, mine.Task);
      if (!ReferenceEquals(inFlight, mine.Task))
      {
        Log?.Debug("Tools: update check for {0} already running - waiting for it", tool.Id);
        // A waiter returns once its timeout elapses even if the shared check is still running, so
        // a bounded launch never waits longer than its own bound.
        await WaitBoundedAsync(inFlight, timeout).ConfigureAwait(false);
        return;
      }

      try
      {
        try
        {
          var state = Snapshot(tool).State;
          if (!SharedToolsRegistry.IsCheckDue(state, UpdateCheckInterval))
          {
            Log?.Debug("Tools: update check for {0} not due (last check {1:u})", tool.Id, state?.LastCheckUtc);
            return;
          }

          // Null when unbounded. A using declaration on a null value is allowed and disposes
          // nothing.
          using var queryTimeout = timeout.HasValue ? new CancellationTokenSource(timeout.Value) : null;
          var manifest = await QueryFeedAsync(tool, queryTimeout?.Token ?? CancellationToken.None).ConfigureAwait(false);
          if (manifest == null)
          {
            // Tells a timeout apart from the other reasons the query returns null.
            if (queryTimeout?.IsCancellationRequested == true)
              Log?.Info("Tools: update check for {0} gave up after {1:g} - launching the installed version", tool.Id, timeout);
            return;
          }

          var installed = Snapshot(tool).InstalledVersion;
          // With no readable installed version nothing is offered, but the check still counts as
          // done.
          var offered = installed != null ? OfferedVersion(manifest, installed) : null;

          // The offer is recorded but not acted on here - the user is offered the update when
          // the tool is started.
          SharedToolsRegistry.SetUpdateCheck(tool.Id, DateTime.UtcNow, offered);
          Invalidate(tool);
          if (offered != null)
          {
            Log?.Info("Tools: update {0} for {1} recorded - offered before the launch",
              offered, tool.Id);
          }
        }
        catch (Exception exception)
        {
          // A dead feed must never stop the user launching what is installed.
          Log?.Debug("Tools: update check for {0} failed: {1}", tool.Id, exception.Message);
        }
      }
      finally
      {
        // The entry is removed before waiters are released, so a later caller starts a new check,
        // which is then throttled, instead of finding a finished one. The true result is never
        // read.
        _checksInFlight.TryRemove(tool.Id, out _);
        mine.TrySetResult(true);
      }
    }

    private static async Task WaitBoundedAsync(Task task, TimeSpan? timeout)
    {
      try
      {
        if (timeout is { } bound)
          await Task.WhenAny(task, Task.Delay(bound)).ConfigureAwait(false);
        else
          await task.ConfigureAwait(false);
      }
      catch (Exception)
      {
        // The check we would have waited on already swallows its own failures.
      }
    }

    /// <summary>
    /// Null if the tool has no product id, the feed is unreachable, the query was cancelled or
    /// the manifest is not one we can apply.
    /// </summary>
    private async Task<ToolManifest> QueryFeedAsync(ToolDescriptor tool, CancellationToken cancellationToken = default)
    {
      if (tool.ProductId == Guid.Empty)
        return null;

      ToolManifest manifest;
      try
      {
        manifest = await _feed.TryFetchManifestAsync(tool.ProductId, cancellationToken).ConfigureAwait(false);
      }
      catch (OperationCanceledException)
      {
        Log?.Debug("Tools: manifest for {0} did not arrive in time", tool.Id);
        return null;
      }

      if (manifest == null)
        return null;
      // A manifest in a style the installer cannot apply is treated like no manifest at all.
      if (!ToolInstaller.CanApply(manifest.Style))
      {
        Log?.Info("Tools: manifest for {0} uses style {1}, which this host cannot apply - ignored", tool.Id, manifest.StyleName);
        return null;
      }
      return manifest;
    }

    /// <summary>
    /// The version of an offer this machine would actually install: only when it is newer than
    /// what is installed and published for this machine's architecture; null otherwise.
    /// </summary>
    private static Version OfferedVersion(ToolManifest manifest, Version installed)
    {
      // An offer counts only when it is newer than the installed version and has a package for
      // this machine's architecture.
      if (manifest == null || !manifest.IsNewerThan(installed) || manifest.FindPackageForThisMachine() == null)
        return null;
      return manifest.Version;
    }

    private bool Launch(ToolDescriptor tool, string executablePath)
    {
      var process = ProcessManager.StartProcess(executablePath, new ProcessManager.Parameters
      {
        WorkingDirectory = Path.GetDirectoryName(executablePath) ?? Environment.CurrentDirectory
      });

      if (process == null)
      {
        Fail(tool, ToolErrorKind.LaunchFailed);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Registers this host as one of the tool's clients in the shared registry, once per process.
    /// </summary>
    private void EnsureClientRegistered(ToolDescriptor tool)
    {
      // TryAdd is the atomic claim: of concurrent first callers exactly one gets true and
      // writes the record; the rest skip the write.
      if (_clientRegistered.TryAdd(tool.Id, 0))
      {
        SharedToolsRegistry.RegisterClient(tool.Id, _context.HostId, _context.HostDisplayName, _context.HostVersion, _context.HostUserSettingsFile);
        Invalidate(tool);
      }
    }

    /// <summary>
    /// True if a process with the tool's executable name is running on this machine. Used to
    /// defer updates so an executable that is running is never overwritten. When the process
    /// list cannot be read the tool counts as not running.
    /// </summary>
    private static bool IsToolRunning(ToolDescriptor tool)
    {
      try
      {
        // Matches on the bare name, so "tool.exe" looks for processes named "tool", whoever
        // started them.
        var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(tool.ExecutableFile));
        // Each Process holds a handle, so all are disposed. Length is still valid afterwards.
        foreach (var process in processes)
          process.Dispose();
        return processes.Length > 0;
      }
      catch (Exception)
      {
        return false;
      }
    }

    /// <summary>
    /// The executable's file version as four parts. Null when the version info is unreadable or
    /// reports nothing, so UpdateAvailable never fires without a real installed version to compare.
    /// </summary>
    private static Version GetFileVersion(string executablePath)
    {
      try
      {
        var info = FileVersionInfo.GetVersionInfo(executablePath);
        var version = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        return version > new Version(0, 0, 0, 0) ? version : null;
      }
      catch (Exception)
      {
        return null;
      }
    }

    #endregion
  }
}
