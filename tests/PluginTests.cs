/*
 * Runs the plugin end to end through the example host. Each test loads one or more peers, sets a
 * level and enemies, and advances time with Host.Run. It then reads the panel's rows, labels and
 * clock, the settings file and the captured log. Every test gets a fresh temporary folder as its
 * current directory, so the settings file that BaseUnityPlugin places there starts out absent.
 * Console is redirected so the logger's lines can be checked. The working directory, Console,
 * Screen, the Photon client and Plugin's statics are shared by the whole process, so the assembly
 * turns off parallel tests and Dispose puts them back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using RepoEnemyWatch;
using RepoEnemyWatch.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The jobs, through Plugin as the example joins it, each in a settings folder of its own.</summary>
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// The path is relative, so it resolves inside this test's folder. The file name must match the
    /// plugin's GUID, since BaseUnityPlugin builds the path as GUID plus .cfg.
    /// </summary>
    private const string ConfigPath = "BepInEx/config/local.repo.enemywatch.cfg";
    private readonly string oldDirectory = Directory.GetCurrentDirectory();
    /// <summary>
    /// A new GUID for each test instance keeps one test's settings file from seeding another.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), "enemywatch-" + Guid.NewGuid().ToString("N"));
    private readonly TextWriter oldOut = Console.Out;
    private readonly StringWriter log = new StringWriter();

    /// <summary>
    /// The current directory must be set before any Host.Load, because the settings path is fixed
    /// when the plugin is constructed. Screen.height is reset because one test shrinks it and the
    /// value is static.
    /// </summary>
    public PluginTests()
    {
        Directory.CreateDirectory(directory);
        Directory.SetCurrentDirectory(directory);
        Console.SetOut(log);
        Screen.height = 1080;
    }

    /// <summary>
    /// Peers are unloaded first, while the folder still exists. The working directory is then
    /// restored before the folder is deleted.
    /// </summary>
    public void Dispose()
    {
        foreach (var peer in Host.Peers.ToArray()) peer.Unload();
        // A fresh static Photon client is put back so that rooms joined in this test do not carry
        // into the next.
        PhotonNetwork.NetworkingClient = new LoadBalancingClient(1);
        Console.SetOut(oldOut);
        Directory.SetCurrentDirectory(oldDirectory);
        Directory.Delete(directory, true);
    }

    private static string[] Statuses(Peer peer) { return peer.Panel.Rows.Select(row => row.Status).ToArray(); }

    [Fact]
    public void LoadingBindsTheSettingsWritesTheFileAndLogsReady()
    {
        Host.Load();
        var saved = File.ReadAllText(ConfigPath);
        // These are the defaults written on the first load. They include the flag that stops
        // old-layout settings from being migrated a second time.
        foreach (var line in new[] { "Toggle = F6", "NextPage = PageDown", "Visible = True", "Alive Monster = ЖИВЧИК", "huntsman = Дед", "MigratedEnglishSettings = True" })
            Assert.Contains(line, saved);
        Assert.Contains("Enemy Watch 0.7.3 ready.", log.ToString());
    }

    [Fact]
    public void PanelShowsEachEnemyInRowOrderDuringAMissionOnly()
    {
        var peer = Host.Load();
        Host.LoadLevel("Level - Wizard");
        Host.AddEnemy("Huntsman", false, 75f);
        Host.AddEnemy("Robe", true, 60f).Enemy.Health.dead = true;
        Host.AddEnemy("Tick", true, 40f);
        Host.AddEnemy("Bowtie", false, 8f);
        Host.Run(2.5f);
        // Rows come out with known countdowns first (shortest first), then living enemies, then
        // dead ones. The row names are display names, not the game's names.
        Assert.Equal(new[] { "Воздухан", "Дед", "Клещ", "Монашка" }, peer.Panel.Rows.Select(row => row.Name));
        // After 2.5 s, the enemies added with 8 and 75 have 5.5 and 72.5 left. These show rounded
        // up, as 00:06 and 01:13.
        Assert.Equal(new[] { "00:06", "01:13", "ЖИВЧИК", "ПОМЕР" }, Statuses(peer));
        Assert.Equal(37.5 / 39.9, peer.Panel.Rows[2].Bar.Value, 0.01);
        // The dead row has no bar.
        Assert.Null(peer.Panel.Rows[3].Bar);

        RunManager.instance.levelCurrent = new Level { name = "Lobby" };
        Host.Run(0.5f);
        // Outside a mission level the panel draws no labels at all.
        Assert.Empty(peer.Panel.Labels);
    }

    [Fact]
    public void MissionClockShowsTheElapsedTimeAndRestartsWithANewLevel()
    {
        var peer = Host.Load();
        Host.LoadLevel("Level - Wizard");
        Host.Run(65.5f);
        // 65.5 s shows as 01:05, so the clock rounds down where countdowns round up. Loading a new
        // level restarts the clock at zero.
        Assert.Equal("01:05", peer.Panel.Clock);
        Host.LoadLevel("Level - Manor");
        Host.Run(1.5f);
        Assert.Equal("00:01", peer.Panel.Clock);
    }

    [Fact]
    public void F6HidesThePanelAndSavesItAndPageDownShowsTheNextPage()
    {
        // At a height of 150 a page holds five rows. Six enemies therefore spill one row onto page
        // two: the one added with 60, shown as 01:00.
        Screen.height = 150;
        var peer = Host.Load();
        Host.LoadLevel("Level - Wizard");
        for (var i = 1; i <= 6; i++) Host.AddEnemy("Tick", false, i * 10f);
        Host.Run(0.5f);
        Assert.Equal(5, peer.Panel.Rows.Count);
        peer.Press(KeyCode.PageDown);
        Host.Run(0.1f);
        Assert.Equal(new[] { "01:00" }, Statuses(peer));

        peer.Press(KeyCode.F6);
        Host.Run(0.1f);
        Assert.Empty(peer.Panel.Labels);
        // F6 hides the panel and also writes Visible = False to the file at once, because the stub
        // saves on every set.
        Assert.Contains("Visible = False", File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void ClientShowsTheHostsCountdownsBarsDeathsAndClock()
    {
        var room = new Room();
        var host = Host.Load(room, 1);
        Host.LoadLevel("Level - Manor");
        Host.AddEnemy("Huntsman", false, 50f);
        Host.AddEnemy("Tick", true, 40f, 3f);
        Host.AddEnemy("Robe", true, 60f).Enemy.Health.dead = true;
        // The host runs 10.5 s alone before the client joins. Until its first snapshot arrives,
        // the client shows ? for the countdown and knows of no death.
        Host.Run(10.5f);
        var client = Host.Load(room, 2);
        Host.Run(0.1f);
        Assert.Equal(new[] { "?", "ЖИВЧИК", "ЖИВЧИК" }, Statuses(client));

        Host.Run(3f);
        // Three seconds later the countdown is 50 - 13.5 = 36.5, shown as 00:37. The robe now
        // shows as dead, and the clock at 13.5 s reads 00:13, matching the host.
        Assert.Equal(new[] { "00:37", "ЖИВЧИК", "ПОМЕР" }, Statuses(client));
        Assert.Equal(Statuses(host), Statuses(client));
        Assert.Equal(host.Panel.Rows[1].Bar.Value, client.Panel.Rows[1].Bar.Value, 0.01);
        Assert.Equal("00:13", client.Panel.Clock);
    }

    [Fact]
    public void ClientOfAMasterWithoutThePluginKeepsUnknownAndSendsNothing()
    {
        var room = new Room();
        // A bare client in the master slot stands for a master without the plugin. Nothing reaches
        // it, and the client's countdown stays ?.
        var master = new LoadBalancingClient(1);
        room.Join(master);
        var received = new List<EventData>();
        master.EventReceived += received.Add;
        var client = Host.Load(room, 2);
        Host.LoadLevel("Level - Manor");
        Host.AddEnemy("Huntsman", false, 50f);
        Host.Run(5f);
        master.Service();
        Assert.Empty(received);
        Assert.Equal(new[] { "?" }, Statuses(client));
    }

    [Fact]
    public void SettingsInTheOldLayoutAreMigratedOnce()
    {
        Directory.CreateDirectory("BepInEx/config");
        // This is the old layout: an English section with an empty robe name, plus two old
        // sections. The test expects the empty value to fall back to the default name and the old
        // tick name and status to carry over. It expects the huntsman to keep its default name and
        // the old sections to vanish from the file.
        File.WriteAllLines(ConfigPath, new[] { "[Enemy Names]", "robe = ", "[Имена мобов]", "tick = Клещик", "huntsman = Гитлер", "[Статусы]", "Живой моб = Бодрый" });
        var peer = Host.Load();
        Host.LoadLevel("Level - Wizard");
        Host.AddEnemy("Tick", true, 40f);
        Host.Run(0.5f);
        Assert.Equal("Клещик", peer.Panel.Rows[0].Name);
        Assert.Equal("Бодрый", peer.Panel.Rows[0].Status);
        Assert.Equal("Дед", DisplayNames.GetDisplayName("Huntsman"));
        Assert.Equal("Монашка", DisplayNames.GetDisplayName("Robe"));
        var saved = File.ReadAllText(ConfigPath);
        Assert.DoesNotContain("Имена мобов", saved);
        Assert.DoesNotContain("Статусы", saved);

        peer.Unload();
        // An old section added after the first migration is ignored on the next load, so tick
        // keeps its migrated name.
        File.AppendAllLines(ConfigPath, new[] { "[Имена мобов]", "tick = Другой" });
        Host.Load();
        Assert.Equal("Клещик", DisplayNames.GetDisplayName("Tick"));
    }

    [Fact]
    public void ClientMarksDeathsSentByTheMasterAndClearsThemOnSpawn()
    {
        var room = new Room();
        var master = new LoadBalancingClient(1);
        var other = new LoadBalancingClient(3);
        room.Join(master);
        room.Join(other);
        var client = Host.Load(room, 2);
        Host.LoadLevel("Level - Manor");
        var tick = Host.AddEnemy("Tick", true, 40f);
        // A death sent by a peer that is not the master is ignored. Only the master's DeathRPC
        // marks the row, and the master's SpawnRPC clears the mark.
        tick.Enemy.Health.DeathRPC(new Vector3(), new PhotonMessageInfo(other.LocalPlayer));
        Host.Run(0.5f);
        Assert.Equal(new[] { "ЖИВЧИК" }, Statuses(client));
        tick.Enemy.Health.DeathRPC(new Vector3(), new PhotonMessageInfo(master.LocalPlayer));
        Host.Run(0.5f);
        Assert.Equal(new[] { "ПОМЕР" }, Statuses(client));
        tick.SpawnRPC(new PhotonMessageInfo(master.LocalPlayer));
        Host.Run(0.5f);
        Assert.Equal(new[] { "ЖИВЧИК" }, Statuses(client));
    }

    /// <summary>A game whose SetupDone is no longer a bool.</summary>
    private sealed class ChangedEnemyParent : EnemyParent
    {
        /// <summary>
        /// This field hides the base field with a string. The test expects reading the state to
        /// fail, leaving only the error text on the panel and an error in the log.
        /// </summary>
        public new string SetupDone = "yes";
    }

    [Fact]
    public void AFailedReadShowsOnlyTheErrorTextAndLogsIt()
    {
        var peer = Host.Load();
        Host.LoadLevel("Level - Wizard");
        Host.AddEnemy("Tick", true, 40f);
        new GameObject("Enemy - Changed").AddComponent<ChangedEnemyParent>();
        Host.Run(0.5f);
        Assert.Equal(new[] { "Ошибка чтения состояния — см. BepInEx/LogOutput.log" }, peer.Panel.Labels);
        Assert.Contains("[Error", log.ToString());
    }

    [Fact]
    public void SceneChangeClearsDeathsAndUnloadRemovesThePatches()
    {
        var peer = Host.Load();
        Host.LoadLevel("Level - Wizard");
        var robe = Host.AddEnemy("Robe", true, 60f);
        robe.Enemy.Health.DeathRPC(new Vector3(), new PhotonMessageInfo(PhotonNetwork.LocalPlayer));
        // A local DeathRPC records a death, and loading another level empties the record. After
        // Unload the same call records nothing, which shows the patches are gone.
        Assert.NotEmpty(Plugin.Deaths);
        Host.LoadLevel("Level - Manor");
        Assert.Empty(Plugin.Deaths);
        peer.Unload();
        robe.Enemy.Health.DeathRPC(new Vector3(), new PhotonMessageInfo(PhotonNetwork.LocalPlayer));
        Assert.Empty(Plugin.Deaths);
    }
}
