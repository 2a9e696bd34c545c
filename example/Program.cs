// The start: the mod loader, the engine and the game around the plugin. It plays a level in single
// player, then a host and a client that both run the plugin in one room, and prints what the
// plugin drew at a few moments.
using System;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using RepoEnemyWatch.Example;
using UnityEngine;

internal static class Program
{
    private static void Main()
    {
        Console.WriteLine("== Single player: a small window, 5 rows a page");
        Screen.height = 150;
        var player = Host.Load();
        Host.LoadLevel("Level - Wizard");
        Host.AddEnemy("Huntsman", false, 75f);
        Host.AddEnemy("Tick", true, 40f, 5f);
        var robe = Host.AddEnemy("Robe", true, 60f);
        var bowtie = Host.AddEnemy("Bowtie", false, 8f);
        Host.AddEnemy("Animal", false, 25f).playerClose = true;
        Host.AddEnemy("Trudge", true, 20f).playerClose = true;
        Host.Run(3f);
        Print("after 3 s", player);

        robe.Enemy.Health.DeathRPC(new Vector3(0f, 0f, 0f), new PhotonMessageInfo(PhotonNetwork.LocalPlayer));
        bowtie.SpawnedTimer = 30f;
        bowtie.SpawnRPC(new PhotonMessageInfo(PhotonNetwork.LocalPlayer));
        Host.Run(7f);
        Print("after 10 s: Robe died through DeathRPC, Bowtie spawned through SpawnRPC", player);

        player.Press(KeyCode.F6);
        Host.Run(0.1f);
        Print("F6 pressed: hidden", player);
        player.Press(KeyCode.F6);
        player.Press(KeyCode.PageDown);
        Host.Run(0.1f);
        Print("F6 and PageDown pressed: shown, second page", player);
        player.Unload();

        Console.WriteLine();
        Console.WriteLine("== A host and a client, both with the plugin, in one room");
        Screen.height = 1080;
        var room = new Room();
        var host = Host.Load(room, 1);
        Host.LoadLevel("Level - Manor");
        Host.AddEnemy("Headman", false, 50f);
        Host.AddEnemy("Reaper", true, 45f, 3f);
        Host.AddEnemy("Clown", false, 130f);
        // The game marks it dead; only the host reads that, so the client learns it from the host.
        Host.AddEnemy("Peeper", true, 80f).Enemy.Health.dead = true;
        Host.Run(4f);
        var client = Host.Load(room, 2);
        Host.Run(0.2f);
        PrintBoth("the client joined at 4 s; 0.2 s later, before the host's first snapshot", host, client);
        Host.Run(3.5f);
        PrintBoth("3.5 s later: the client follows the host", host, client);
        host.Unload();
        client.Unload();
    }

    private static string[] Lines(Peer peer)
    {
        // Nothing, or the error text alone.
        if (peer.Panel.Labels.Count < 2) return peer.Panel.Labels.DefaultIfEmpty("(nothing drawn)").ToArray();
        return new[] { "clock " + peer.Panel.Clock }.Concat(peer.Panel.Rows.Select(row =>
            string.Format("{0,-14} {1,-7} {2}", row.Name, row.Status,
                row.Bar == null ? "" : "[" + new string('#', (int)Math.Round(row.Bar.Value * 10)).PadRight(10, '-') + "] " + row.Bar.Value.ToString("0.00")))).ToArray();
    }

    private static void Print(string moment, Peer peer)
    {
        Console.WriteLine("-- " + moment);
        foreach (var line in Lines(peer)) Console.WriteLine("   " + line);
    }

    private static void PrintBoth(string moment, Peer host, Peer client)
    {
        Console.WriteLine("-- " + moment);
        var left = Lines(host);
        var right = Lines(client);
        Console.WriteLine("   {0,-42}{1}", "host", "client");
        for (var i = 0; i < Math.Max(left.Length, right.Length); i++)
            Console.WriteLine("   {0,-42}{1}", i < left.Length ? left[i] : "", i < right.Length ? right[i] : "");
    }
}
