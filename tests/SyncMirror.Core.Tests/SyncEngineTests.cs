/*
 * Runs a real SyncEngine against an FTP test root while it watches a temporary local folder, with
 * a 200 ms save debounce and a mass-deletion threshold of 3. Each engine event is logged as a
 * short string, and tests wait on that log, or on files in the server's disk folder, through a
 * 15-second polling helper whose failure message lists the logged events. The engine is stopped
 * after each test in DisposeAsync.
 */
using System.Collections.Concurrent;
using SyncMirror.Core.Engine;
using SyncMirror.Core.Models;

namespace SyncMirror.Core.Tests;

public sealed class SyncEngineTests : IAsyncDisposable
{
    /// <summary>
    /// A concurrent queue because the engine raises events off the test thread while the test reads
    /// the log.
    /// </summary>
    private readonly ConcurrentQueue<string> _log = new();
    private readonly string _local = TestServers.TempDir();
    private readonly string _disk;
    private readonly ProjectProfile _project;
    private readonly SyncEngine _engine;

    public SyncEngineTests()
    {
        var (connection, profile, disk) = TestServers.NewRoot("ftp");
        _disk = disk;
        _project = new ProjectProfile { LocalRoot = _local, RemoteRoot = profile.RemoteRoot, Connection = connection, LocalCloak = { "*.log" } };
        // A threshold of 3 means deleting the three files in the mass-deletion test trips the
        // wire.
        _engine = new SyncEngine(_project, new GlobalSettings { SaveDebounceMs = 200, MassDeletionThreshold = 3 }, profile.PlaintextSecret);
        var events = _engine.Events;
        events.StateChanged += (_, e) => _log.Enqueue($"state:{e.NewState}:{e.Message}");
        events.ItemQueued += (_, e) => _log.Enqueue($"queued:{e.Operation}:{e.RelativePath}");
        events.ItemTransferred += (_, e) => _log.Enqueue($"sent:{e.RelativePath}");
        events.ItemDeleted += (_, e) => _log.Enqueue($"deleted:{e.RelativePath}");
        events.ItemFailed += (_, e) => _log.Enqueue($"failed:{e.RelativePath}:{e.ErrorMessage}");
        events.TripwireTriggered += (_, e) => _log.Enqueue($"tripwire:{e.Active}:{e.DeleteCount}");
        events.HotListFileUpdated += (_, e) => _log.Enqueue($"hot:{e.RelativePath}:{e.Success}:{e.Transferred}");
    }

    public async ValueTask DisposeAsync() => await _engine.StopAsync();

    /// <summary>
    /// Polls every 50 ms; on timeout the assertion message includes every logged event in order.
    /// </summary>
    private async Task Eventually(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, $"timed out waiting for {what}; events: {string.Join(" | ", _log)}");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Matches one whole entry exactly, e.g. "sent:index.html".
    /// </summary>
    private Task Logged(string entry) => Eventually(() => _log.Contains(entry), entry);

    private void WriteLocal(string relative, string text)
    {
        var full = Path.Combine(_local, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, text);
    }

    /// <summary>
    /// Maps into the disk folder behind the server root, so server state is read directly.
    /// </summary>
    private string Remote(string relative) => Path.Combine(_disk, relative);

    /// <summary>
    /// Checking the state and transport here makes a failed start show at once instead of as a
    /// later timeout.
    /// </summary>
    private async Task StartIdleAsync()
    {
        await _engine.StartAsync();
        Assert.Equal(EngineState.IdleWatching, _engine.State);
        Assert.NotNull(_engine.GetTransport());
    }

    [Fact]
    public async Task Saved_created_and_renamed_files_are_uploaded_and_deleted_ones_deleted()
    {
        await StartIdleAsync();
        WriteLocal("index.html", "v1");
        await Logged("sent:index.html");
        Assert.Equal("v1", File.ReadAllText(Remote("index.html")));

        WriteLocal("index.html", "v2");
        // The tree is built outside and moved in, so the nested file appears in a single move, and
        // assets/img/a.css must still reach the server.
        var outside = TestServers.TempDir();
        Directory.CreateDirectory(Path.Combine(outside, "tree", "img"));
        File.WriteAllText(Path.Combine(outside, "tree", "img", "a.css"), "a");
        Directory.Move(Path.Combine(outside, "tree"), Path.Combine(_local, "assets"));
        await Eventually(() => File.Exists(Remote("assets/img/a.css")) && File.ReadAllText(Remote("index.html")) == "v2", "second burst");

        // A rename is expected to show as a remote delete of the old name plus an upload of the
        // new one.
        File.Move(Path.Combine(_local, "index.html"), Path.Combine(_local, "home.html"));
        await Logged("deleted:index.html");
        await Logged("sent:home.html");
        Assert.False(File.Exists(Remote("index.html")));

        // Deleting a local subfolder removes the remote folder, while home.html stays.
        Directory.Delete(Path.Combine(_local, "assets", "img"), recursive: true);
        await Eventually(() => !Directory.Exists(Remote("assets/img")), "remote subfolder deleted");
        Assert.True(File.Exists(Remote("home.html")));
        await Eventually(() => !_engine.HasActiveTransfers, "no active transfers");
    }

    [Fact]
    public async Task Cloaked_protected_and_never_synced_names_are_not_sent()
    {
        // The server cloak gains "config" before start, so config/db.php must not be sent.
        _project.ServerCloak.Add("config");
        await StartIdleAsync();
        using var stopLogging = new CancellationTokenSource();
        // Keeps appending to debug.log every 50 ms, matched by the "*.log" cloak, so change events
        // keep arriving throughout.
        var logging = Task.Run(async () =>
        {
            while (!stopLogging.IsCancellationRequested)
            {
                File.AppendAllText(Path.Combine(_local, "debug.log"), "x");
                await Task.Delay(50);
            }
        });
        // .env, the .swp file, config/db.php and .htaccess are each kept back by the engine's name
        // rules or the cloak, leaving page.html as the only name sent.
        WriteLocal(".env", "x");
        WriteLocal("edit.swp", "x");
        WriteLocal("config/db.php", "x");
        WriteLocal(".htaccess", "x");
        WriteLocal("page.html", "x");

        await Logged("sent:page.html");
        await stopLogging.CancelAsync();
        await logging;
        // The pause lets late events land before checking that only page.html was ever queued.
        await Task.Delay(500);
        Assert.Equal(["queued:Upload:page.html"], _log.Where(e => e.StartsWith("queued:")));
        // Dot-named entries on disk are ignored by this check; page.html must be the only other
        // entry.
        Assert.Equal(["page.html"], Directory.GetFileSystemEntries(_disk).Select(Path.GetFileName).Where(n => !n!.StartsWith('.')));
    }

    [Fact]
    public async Task Mass_deletion_is_held_until_confirmed_and_dropped_when_dismissed()
    {
        await StartIdleAsync();
        string[] files = ["a.txt", "b.txt", "c.txt"];
        foreach (var f in files) WriteLocal(f, f);
        foreach (var f in files) await Logged("sent:" + f);

        // Three deletions at a threshold of 3 trip the wire, and the remote files stay while it is
        // tripped.
        foreach (var f in files) File.Delete(Path.Combine(_local, f));
        await Logged("tripwire:True:3");
        Assert.Equal(EngineState.TripwireTripped, _engine.State);
        await Task.Delay(500);
        Assert.All(files, f => Assert.True(File.Exists(Remote(f))));

        // Dismissing drops the held deletions and pauses the engine; resuming does not bring them
        // back.
        _engine.DismissTripwire();
        Assert.Equal(EngineState.PausedUser, _engine.State);
        _engine.ResumeNow();
        await Task.Delay(500);
        Assert.All(files, f => Assert.True(File.Exists(Remote(f))));

        // The files are restored and sent again so a second, identical trip can be confirmed;
        // after confirming, the deletions run and the engine returns to IdleWatching.
        foreach (var f in files) WriteLocal(f, f);
        await Eventually(() => _log.Count(e => e == "sent:a.txt") == 2, "re-upload");
        foreach (var f in files) File.Delete(Path.Combine(_local, f));
        await Eventually(() => _log.Count(e => e == "tripwire:True:3") == 2, "second tripwire");
        _engine.ConfirmTripwire();
        foreach (var f in files) await Logged("deleted:" + f);
        Assert.All(files, f => Assert.False(File.Exists(Remote(f))));
        Assert.Equal(EngineState.IdleWatching, _engine.State);
    }

    [Fact]
    public async Task Paused_engine_sends_nothing_until_resumed_and_a_timed_pause_ends_by_itself()
    {
        // With sync disabled, StartAsync ends in PausedUser rather than IdleWatching.
        _project.SyncSettings.IsSyncEnabled = false;
        await _engine.StartAsync();
        Assert.Equal(EngineState.PausedUser, _engine.State);
        var held = Path.Combine(_local, "held.txt");
        // Watch events for held.txt are suppressed for a minute, and the file is queued by hand
        // with Retry.
        _engine.SuppressLocalWatch(held, TimeSpan.FromMinutes(1));
        WriteLocal("held.txt", "v1");
        _engine.Retry("held.txt");
        await Task.Delay(800);
        Assert.False(File.Exists(Remote("held.txt")));

        // Upload, delete and upload again of one path queued behind a busy (here: paused) worker.
        File.Delete(held);
        // Upload, delete and upload of one path are queued while paused; after resume the server
        // ends with "v2", checked at the end.
        _engine.Retry("held.txt");
        WriteLocal("held.txt", "v2");
        _engine.Retry("held.txt");
        _engine.ResumeNow();
        await Logged("sent:held.txt");

        // A timed pause: later.txt is absent after 500 ms yet is sent afterwards with no resume
        // call.
        _engine.Pause(TimeSpan.FromSeconds(1));
        WriteLocal("later.txt", "x");
        await Task.Delay(500);
        Assert.False(File.Exists(Remote("later.txt")));
        await Logged("sent:later.txt");
        Assert.Equal("v2", File.ReadAllText(Remote("held.txt")));
    }

    [Fact]
    public async Task Changed_hot_list_file_is_pulled_and_not_echoed_back()
    {
        // A one-second interval keeps polling of the hot file quick.
        _project.HotList.Add(new HotListItem { RelativePath = "css/site.css", IntervalSeconds = 1 });
        await StartIdleAsync();
        Directory.CreateDirectory(Remote("css"));
        File.WriteAllText(Remote("css/site.css"), "remote v1");

        // Entries read "hot:path:Success:Transferred", so True:True means the file was pulled.
        await Logged("hot:css/site.css:True:True");
        Assert.Equal("remote v1", File.ReadAllText(Path.Combine(_local, "css/site.css")));

        // The new content has a different length; the recorded LastKnownRemoteSize is checked at
        // the end.
        File.WriteAllText(Remote("css/site.css"), "remote v2, longer");
        await Eventually(() => _log.Count(e => e == "hot:css/site.css:True:True") == 2, "second pull");
        // A manual check with no remote change since the last pull reports success without a
        // transfer (True:False).
        await _engine.CheckHotListAsync("css/site.css");
        await Logged("hot:css/site.css:True:False");
        Assert.Equal("remote v2, longer", File.ReadAllText(Path.Combine(_local, "css/site.css")));
        // After a wait nothing was queued, so writing the pulled file locally did not trigger an
        // upload.
        await Task.Delay(800);
        Assert.DoesNotContain(_log, e => e.StartsWith("queued:"));
        Assert.NotNull(_project.HotList[0].LastKnownRemoteSize);
    }

    [Fact]
    public async Task Failed_start_goes_to_backoff_with_the_reason()
    {
        // A wrong secret does not make StartAsync throw; the engine moves to ReconnectingBackoff
        // with the server's reason.
        var engine = new SyncEngine(_project, new GlobalSettings(), "wrong-password");
        string? message = null;
        // ??= keeps only the first backoff message.
        engine.Events.StateChanged += (_, e) => message ??= e.NewState == EngineState.ReconnectingBackoff ? e.Message : null;

        await engine.StartAsync();

        Assert.Equal(EngineState.ReconnectingBackoff, engine.State);
        Assert.Contains("rejected the username or password", message);
        await engine.StopAsync();
        Assert.Equal(EngineState.Disconnected, engine.State);

        // A missing local root makes StartAsync throw before any transport exists.
        _project.LocalRoot = Path.Combine(_local, "missing");
        var noFolder = new SyncEngine(_project, new GlobalSettings(), "wrong-password");
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => noFolder.StartAsync());
        Assert.Null(noFolder.GetTransport());
    }
}
