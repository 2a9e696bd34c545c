// The host's part, shared by the example and the tests: what the mod loader, the engine and the
// game do around the plugin, and no more. It loads the plugin for a peer, loads levels with
// enemies, runs frames (the game's timers count down, then each peer's Update and OnGUI) and reads
// back what OnGUI drew.
using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoEnemyWatch.Example
{
    /// <summary>One player's game: its Photon client and the GameObject that holds its Plugin.</summary>
    public sealed class Peer
    {
        private readonly List<KeyCode> keys = new List<KeyCode>();

        internal Peer(LoadBalancingClient client)
        {
            Client = client;
            PhotonNetwork.NetworkingClient = client;
            Object = new GameObject("BepInEx_Manager");
            Object.AddComponent<Plugin>();
        }

        public LoadBalancingClient Client { get; }
        public GameObject Object { get; }
        /// <summary>What OnGUI drew in this peer's last frame.</summary>
        public Panel Panel { get; private set; } = new Panel(new List<GUI.Drawing>());

        /// <summary>The key goes down in this peer's next frame.</summary>
        public void Press(KeyCode key) { keys.Add(key); }

        internal void Frame()
        {
            PhotonNetwork.NetworkingClient = Client;
            Time.frameCount++;
            foreach (var key in keys) Input.Press(key);
            keys.Clear();
            Client.Service();
            Object.SendMessage("Update");
            GUI.drawn.Clear();
            Object.SendMessage("OnGUI");
            Panel = new Panel(GUI.drawn);
        }

        /// <summary>The mod loader's unload: OnDestroy runs, then the GameObject goes.</summary>
        public void Unload()
        {
            PhotonNetwork.NetworkingClient = Client;
            Object.SendMessage("OnDestroy");
            UnityEngine.Object.Destroy(Object);
            Host.Peers.Remove(this);
        }
    }

    public sealed class PanelRow
    {
        public string Name;
        public string Status;
        /// <summary>The despawn bar's fill from 0 to 1, or null where no bar is drawn.</summary>
        public float? Bar;
    }

    /// <summary>
    /// The screen read back: every label's text in order (the clock's shadow and the clock come
    /// first), and the rows, each a name label, a status label and an optional bar, whose first
    /// texture is the bar's track and whose second is its fill.
    /// </summary>
    public sealed class Panel
    {
        public readonly List<string> Labels = new List<string>();
        public readonly List<PanelRow> Rows = new List<PanelRow>();

        public Panel(List<GUI.Drawing> drawn)
        {
            PanelRow row = null;
            var track = 0f;
            foreach (var drawing in drawn)
            {
                if (drawing.text != null)
                {
                    Labels.Add(drawing.text);
                    if (Labels.Count <= 2) continue;
                    if (Labels.Count % 2 == 1) Rows.Add(row = new PanelRow { Name = drawing.text });
                    else row.Status = drawing.text;
                }
                else if (row?.Status != null)
                {
                    if (row.Bar == null) { track = drawing.rect.width; row.Bar = 0f; }
                    else row.Bar = drawing.rect.width / track;
                }
            }
        }

        public string Clock => Labels.Count > 1 ? Labels[1] : null;
    }

    public static class Host
    {
        public static readonly List<Peer> Peers = new List<Peer>();
        private static int lastViewId;

        /// <summary>The mod loader's part for one player: in the room when one is given, else single player.</summary>
        public static Peer Load(Room room = null, int actorNumber = 1)
        {
            var client = new LoadBalancingClient(actorNumber);
            room?.Join(client);
            var peer = new Peer(client);
            Peers.Add(peer);
            return peer;
        }

        /// <summary>The game loads a mission level: a new scene, a level generator that has finished.</summary>
        public static void LoadLevel(string name)
        {
            if (!RunManager.instance) new GameObject("Run Manager").AddComponent<RunManager>();
            SceneManager.LoadScene(name);
            var level = new Level { name = name };
            RunManager.instance.levels.Add(level);
            RunManager.instance.levelCurrent = level;
            new GameObject("Level Generator").AddComponent<LevelGenerator>().Generated = true;
        }

        /// <summary>An enemy that has finished setup: despawned with its respawn countdown, or alive with its despawn timer and pause.</summary>
        public static EnemyParent AddEnemy(string enemyName, bool spawned, float timer, float pause = 0f)
        {
            var gameObject = new GameObject("Enemy - " + enemyName + "(Clone)");
            var parent = gameObject.AddComponent<EnemyParent>();
            parent.Enemy = gameObject.AddComponent<Enemy>();
            parent.Enemy.Health = gameObject.AddComponent<EnemyHealth>();
            gameObject.AddComponent<PhotonView>().ViewID = ++lastViewId;
            parent.enemyName = enemyName;
            parent.Spawned = spawned;
            if (spawned) parent.SpawnedTimer = timer;
            else parent.DespawnedTimer = timer;
            parent.spawnedTimerPauseTimer = pause;
            parent.SetupDone = true;
            return parent;
        }

        /// <summary>Frames of step seconds: time passes, the game's timers count down, then each peer runs Update and OnGUI.</summary>
        public static void Run(float seconds, float step = 0.1f)
        {
            for (var frame = 0; frame < Math.Round(seconds / step); frame++)
            {
                Time.unscaledTime += step;
                Time.deltaTime = step * Time.timeScale;
                PhotonNetwork.Time += step;
                foreach (var enemy in UnityEngine.Object.FindObjectsOfType<EnemyParent>(true))
                {
                    if (!enemy.Spawned) enemy.DespawnedTimer = Math.Max(0f, enemy.DespawnedTimer - Time.deltaTime);
                    else if (enemy.spawnedTimerPauseTimer > 0f) enemy.spawnedTimerPauseTimer = Math.Max(0f, enemy.spawnedTimerPauseTimer - Time.deltaTime);
                    else if (!enemy.playerClose) enemy.SpawnedTimer = Math.Max(0f, enemy.SpawnedTimer - Time.deltaTime);
                }
                foreach (var peer in Peers.ToArray()) peer.Frame();
            }
        }
    }
}
