/*
 * Shows an on-screen panel listing every set-up enemy with its despawn countdown or alive/dead
 * status, plus a level clock, refreshed every quarter second. On the master or in singleplayer,
 * timers are read by reflection from private EnemyParent fields. A modded client subscribes to the
 * master with a Photon event, and the master answers every half second with a timer snapshot and a
 * level-clock reading that the client projects forward using network time and the master's time
 * scale. The room and master pair held in syncRoom and syncMaster identifies the session, and any
 * change clears all sync state. Each Update runs the level clock, then NetworkTick, Scan and
 * SendSnapshots in that order, and OnGUI draws the ordered list that Scan built.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RepoEnemyWatch
{
    [BepInPlugin(Id, "Enemy Watch", "0.7.3")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used as both the plugin id and the Harmony id, so UnpatchSelf removes only the patches
        /// applied under this id.
        /// </summary>
        public const string Id = "local.repo.enemywatch";
        /// <summary>
        /// Config default for the alive label, and also the fallback OnGUI uses when the configured
        /// value is blank or whitespace.
        /// </summary>
        private const string DefaultAliveStatus = "ЖИВЧИК";
        private const string DeadStatus = "ПОМЕР";
        /// <summary>
        /// Custom player property key. HasMod accepts only a boxed int 2 here, so any other value
        /// counts as not having the mod.
        /// </summary>
        private const string Capability = "local.repo.enemywatch.protocol";

        /// <summary>
        /// Runs locally on every peer. On a client with fresh master data it is overwritten each
        /// frame with the projected master value.
        /// </summary>
        private readonly MissionClock levelClock = new MissionClock();
        /// <summary>
        /// Master network time stamp of the last accepted level-clock message. Negative infinity
        /// means none, so PhotonNetwork.Time minus it always exceeds Expiry and the freshness check
        /// fails.
        /// </summary>
        private double levelClockSentAt = double.NegativeInfinity;
        private double levelClockAtSend;
        private float levelClockRate;
        /// <summary>
        /// Master side: subscriber actor number mapped to the nonce from its latest subscribe
        /// message. Every snapshot to that actor is encoded with that nonce.
        /// </summary>
        private readonly Dictionary<int, string> subscribers = new Dictionary<int, string>();
        /// <summary>
        /// Client side: the latest master sample per PhotonView id. It is replaced as a whole on
        /// each accepted snapshot.
        /// </summary>
        private readonly Dictionary<int, TimerSample> remote = new Dictionary<int, TimerSample>();
        /// <summary>
        /// The "N" format gives 32 hex characters, which matches the length check the master
        /// applies to subscribe messages.
        /// </summary>
        private string nonce = Guid.NewGuid().ToString("N");
        private double remoteSentAt = double.NegativeInfinity;

        /// <summary>
        /// Called every frame unless the plugin is in the error state. When Tick reports a reset,
        /// the subscription state is dropped as well. Outside a mission the stored send stamp is
        /// cleared, so a previous level's master clock is never projected. On a client with fresh
        /// master data the local clock is re-derived every frame from the last master reading and
        /// the current network time, so it advances smoothly between half-second snapshots.
        /// </summary>
        private void UpdateLevelClock()
        {
            var inMission = InMission();
            // The LevelGenerator instance id serves as the level identity during a mission, and 0
            // is passed outside one.
            var reset = levelClock.Tick(inMission, inMission ? LevelGenerator.Instance.GetInstanceID() : 0, PhotonNetwork.CurrentRoom, Time.deltaTime);
            if (reset) ResetSync();
            if (!inMission)
            {
                levelClockSentAt = double.NegativeInfinity;
                return;
            }

            if (RemoteLevelClockFresh())
                levelClock.Synchronize(LevelClockProtocol.Project(levelClockAtSend, levelClockSentAt, PhotonNetwork.Time, levelClockRate));
        }

        /// <summary>
        /// True only on a non-master client that is still in the room and under the master recorded
        /// by NetworkTick, where that master has the mod and the last clock message is no older
        /// than TimerProtocol.Expiry.
        /// </summary>
        private bool RemoteLevelClockFresh()
        {
            return !SemiFunc.IsMasterClientOrSingleplayer() && PhotonNetwork.InRoom && ReferenceEquals(syncRoom, PhotonNetwork.CurrentRoom)
                   && PhotonNetwork.MasterClient != null && PhotonNetwork.MasterClient.ActorNumber == syncMaster && HasMod(PhotonNetwork.MasterClient)
                   && PhotonNetwork.Time - levelClockSentAt <= TimerProtocol.Expiry;
        }

        /// <summary>
        /// Returns the value shown above the panel: the projected master clock when fresh,
        /// otherwise the local clock.
        /// </summary>
        private double LevelSeconds()
        {
            return RemoteLevelClockFresh()
                ? LevelClockProtocol.Project(levelClockAtSend, levelClockSentAt, PhotonNetwork.Time, levelClockRate)
                : levelClock.Elapsed;
        }

        /// <summary>
        /// A new nonce means snapshots encoded for the old subscription no longer match this
        /// client. Zeroing helloAt and sendAt lets the next network tick subscribe or send at once
        /// instead of waiting out the 2 s or 0.5 s interval.
        /// </summary>
        private void ResetSync()
        {
            subscribers.Clear();
            remote.Clear();
            nonce = Guid.NewGuid().ToString("N");
            remoteSentAt = double.NegativeInfinity;
            levelClockSentAt = double.NegativeInfinity;
            helloAt = 0f;
            sendAt = 0f;
        }

        private static bool HasMod(Player player)
        {
            // Equals compares against a boxed int, so a stored long or string with the same digits
            // still returns false.
            return player != null && Equals(player.CustomProperties[Capability], 2);
        }

        /// <summary>
        /// The active scene name travels in subscribe and snapshot messages, so the master ignores
        /// subscriptions from a peer that is still on another scene.
        /// </summary>
        private static string SceneKey()
        {
            return SceneManager.GetActiveScene().name;
        }

        /// <summary>
        /// Runs every 0.25 s from Update. A change of room object or master actor resets all sync
        /// state before anything else happens. The local capability property is then published, and
        /// a client whose master has the mod sends a subscribe request at most every 2 s while in a
        /// mission.
        /// </summary>
        private void NetworkTick()
        {
            var room = PhotonNetwork.CurrentRoom;
            // 0 stands for no master, and the same convention is used in ReceiveEvent and
            // UpdateTimer when they compare against syncMaster.
            var masterClient = PhotonNetwork.MasterClient == null ? 0 : PhotonNetwork.MasterClient.ActorNumber;
            if (!ReferenceEquals(room, syncRoom) || masterClient != syncMaster)
            {
                ResetSync();
                syncRoom = room;
                syncMaster = masterClient;
            }

            if (!PhotonNetwork.InRoom) return;
            // The property is set only when it is missing, so it is not re-sent to the room on
            // every tick.
            if (!HasMod(PhotonNetwork.LocalPlayer))
                PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { Capability, 2 } });
            if (!InMission() || PhotonNetwork.IsMasterClient || !HasMod(PhotonNetwork.MasterClient)) return;
            if (Time.unscaledTime < helloAt) return;
            // The request is repeated every 2 unscaled seconds. This restores the subscription
            // after the master clears its table, and a repeat only overwrites the same entry.
            helloAt = Time.unscaledTime + 2f;
            // Payload layout: magic, verb, nonce, scene name. It is sent reliably to the master
            // alone.
            PhotonNetwork.RaiseEvent(TimerProtocol.EventCode,
                new object[] { TimerProtocol.Magic, "subscribe", nonce, SceneKey() },
                new RaiseEventOptions { TargetActors = new[] { masterClient } }, SendOptions.SendReliable);
        }

        /// <summary>
        /// Handles every Photon event but acts only on this plugin's code while in a room and in a
        /// mission. The master accepts only well-formed subscribe requests from modded senders.
        /// Clients route level-clock messages and timer snapshots to their decoders. Exceptions are
        /// caught and passed to the rate-limited logger so they do not propagate into Photon's
        /// event dispatch.
        /// </summary>
        private void ReceiveEvent(EventData evt)
        {
            if (evt.Code != TimerProtocol.EventCode || !PhotonNetwork.InRoom || !InMission()) return;
            try
            {
                var data = evt.CustomData as object[];
                // At least the magic value and a verb are needed before any branch indexes the
                // array.
                if (data == null || data.Length < 2 || !Equals(data[0], TimerProtocol.Magic)) return;
                if (PhotonNetwork.IsMasterClient)
                {
                    var player = PhotonNetwork.CurrentRoom.GetPlayer(evt.Sender);
                    // A valid subscribe has exactly four elements, a 32-character nonce and the
                    // master's current scene name, and its sender must advertise the mod. A repeat
                    // from the same actor replaces the stored nonce.
                    if (data.Length == 4 && Equals(data[1], "subscribe")
                        && data[2] is string value && value.Length == 32 && Equals(data[3], SceneKey()) && HasMod(player))
                        subscribers[evt.Sender] = value;
                    return;
                }

                var master = PhotonNetwork.MasterClient == null ? 0 : PhotonNetwork.MasterClient.ActorNumber;
                // Drops events that arrive after a master or room change but before NetworkTick
                // has reset the sync state.
                if (master != syncMaster || !ReferenceEquals(syncRoom, PhotonNetwork.CurrentRoom)) return;
                if (Equals(data[1], "levelclock"))
                {
                    // The previous send stamp is passed to the decoder along with the nonce,
                    // scene, sender and master. A message is applied only while the local clock is
                    // active.
                    if (levelClock.Active && LevelClockProtocol.TryDecode(data, nonce, SceneKey(), evt.Sender, master,
                            PhotonNetwork.Time, levelClockSentAt, out var clockSent, out var clockAtSend, out var rate))
                    {
                        // These three values are kept so UpdateLevelClock and LevelSeconds can
                        // re-project the clock on every frame until the next message.
                        levelClockSentAt = clockSent;
                        levelClockAtSend = clockAtSend;
                        levelClockRate = rate;
                        levelClock.Synchronize(LevelClockProtocol.Project(clockAtSend, clockSent, PhotonNetwork.Time, rate));
                    }
                    return;
                }
                if (!TimerProtocol.TryDecode(data, nonce, SceneKey(), evt.Sender, master, PhotonNetwork.Time, remoteSentAt,
                        out var sent, out var timeRate, out var samples)) return;
                // Enemies missing from the newest snapshot lose their sample, and UpdateTimer then
                // shows them as unknown.
                remote.Clear();
                foreach (var sample in samples) remote.Add(sample.ViewId, sample);
                remoteSentAt = sent;
                // The master's time scale, later used to scale elapsed network time for countdowns
                // and bars.
                remoteRate = timeRate;
            }
            catch (Exception ex) { LogNetworkError(ex); }
        }

        /// <summary>
        /// Master only, at most every 0.5 unscaled seconds, and only when someone has subscribed.
        /// Samples come from the rows ordered by this tick's Scan. Rows without a PhotonView have
        /// ViewId 0 and are skipped, because clients match samples by view id. Each subscriber gets
        /// two reliable events: the timer snapshot and the level-clock reading.
        /// </summary>
        private void SendSnapshots()
        {
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || subscribers.Count == 0
                || Time.unscaledTime < sendAt) return;
            sendAt = Time.unscaledTime + 0.5f;
            try
            {
                var samples = new List<TimerSample>();
                foreach (var row in ordered)
                    if (row.Parent && row.ViewId > 0)
                        samples.Add(new TimerSample { ViewId = row.ViewId, Remaining = row.Remaining,
                            Spawned = row.Spawned, Dead = row.Dead, ActiveRemaining = row.ActiveRemaining,
                            InitialPause = row.InitialPause, ActiveBudget = row.ActiveBudget,
                            PlayerClose = row.PlayerClose });
                // Departed or no-longer-modded subscribers are collected first and removed after
                // the loop, because a Dictionary cannot be changed while it is being enumerated.
                var stale = new List<int>();
                foreach (var pair in subscribers)
                {
                    var player = PhotonNetwork.CurrentRoom.GetPlayer(pair.Key);
                    if (player == null || !HasMod(player)) { stale.Add(pair.Key); continue; }
                    PhotonNetwork.RaiseEvent(TimerProtocol.EventCode,
                        TimerProtocol.Encode(pair.Value, SceneKey(), PhotonNetwork.Time, Time.timeScale, samples.ToArray()),
                        new RaiseEventOptions { TargetActors = new[] { pair.Key } }, SendOptions.SendReliable);
                    PhotonNetwork.RaiseEvent(TimerProtocol.EventCode,
                        LevelClockProtocol.Encode(pair.Value, SceneKey(), PhotonNetwork.Time, levelClock.Elapsed, Time.timeScale),
                        new RaiseEventOptions { TargetActors = new[] { pair.Key } }, SendOptions.SendReliable);
                }
                foreach (var actor in stale) subscribers.Remove(actor);
            }
            catch (Exception ex) { LogNetworkError(ex); }
        }

        /// <summary>
        /// Clears every derived field first, so a row that no branch fills shows as unknown. The
        /// master reads live values through reflection. A client copies the matching sample only
        /// when it comes from the recorded master, that master has the mod, and the snapshot is
        /// within Expiry.
        /// </summary>
        private void UpdateTimer(Row row)
        {
            row.TimerKnown = false;
            row.Remaining = 0f;
            row.BarKnown = false;
            row.ActiveRemaining = 0f;
            row.InitialPause = 0f;
            row.ActiveBudget = 0f;
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // The despawn countdown only applies while the enemy is despawned.
                row.TimerKnown = !row.Spawned;
                if (row.TimerKnown) row.Remaining = Mathf.Max(0f, Convert.ToSingle(Read(row.Parent, "DespawnedTimer")));
                if (row.Spawned && !row.Dead)
                {
                    row.ActiveRemaining = Mathf.Max(0f, Convert.ToSingle(Read(row.Parent, "SpawnedTimer")));
                    row.InitialPause = Mathf.Max(0f, Convert.ToSingle(Read(row.Parent, "spawnedTimerPauseTimer")));
                    row.PlayerClose = (bool)Read(row.Parent, "playerClose");
                    var instance = row.Parent.GetInstanceID();
                    // Without an entry, live stays 0 and the current remaining value decides
                    // alone.
                    LiveBudgets.TryGetValue(instance, out var live);
                    // The budget is the larger of the stored and current remaining time, and at
                    // least 1. For example, a stored 60 with 40 now remaining keeps the budget at
                    // 60, so the bar is measured against the full span rather than shrinking with
                    // it.
                    row.ActiveBudget = Mathf.Max(1f, Mathf.Max(live, DespawnProgress.Remaining(
                        row.ActiveRemaining, row.InitialPause, false, 0f)));
                    // Written back so the maximum survives into later scans.
                    LiveBudgets[instance] = row.ActiveBudget;
                    row.BarKnown = true;
                }
                return;
            }
            var master = PhotonNetwork.MasterClient == null ? 0 : PhotonNetwork.MasterClient.ActorNumber;
            if (master != syncMaster || !HasMod(PhotonNetwork.MasterClient) || PhotonNetwork.Time - remoteSentAt > TimerProtocol.Expiry || !remote.TryGetValue(row.ViewId, out var sample)) return;
            // A sample from the other spawn state belongs to a different phase of this enemy and
            // is ignored, which leaves the row unknown.
            if (row.Spawned != sample.Spawned) return;
            // Death is sticky. A sample can mark the row dead but never revive one the local
            // Deaths set already marks.
            row.Dead = row.Dead || sample.Dead;
            row.TimerKnown = !row.Spawned;
            // The despawn time left is counted down from the sampled value using the network time
            // elapsed since the master sent it and the master's time scale.
            if (row.TimerKnown) row.Remaining = TimerProtocol.Countdown(sample.Remaining, remoteSentAt, PhotonNetwork.Time, remoteRate);
            // A budget of 0 means the master had no bar data, so the bar stays unknown.
            if (row.Spawned && !row.Dead && sample.ActiveBudget > 0f)
            {
                row.ActiveRemaining = sample.ActiveRemaining;
                row.InitialPause = sample.InitialPause;
                row.PlayerClose = sample.PlayerClose;
                row.ActiveBudget = sample.ActiveBudget;
                // SampleAt and SampleRate let BarState and BarFresh age this sample later.
                row.SampleAt = remoteSentAt;
                row.SampleRate = remoteRate;
                row.BarKnown = true;
            }
        }

        /// <summary>
        /// The master is always fresh. A client additionally needs the same room and master as the
        /// sync state, a modded master, and a sample for this row no older than Expiry.
        /// </summary>
        private bool BarFresh(Row row)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer()) return true;
            return PhotonNetwork.InRoom && ReferenceEquals(syncRoom, PhotonNetwork.CurrentRoom) && PhotonNetwork.MasterClient != null
                   && PhotonNetwork.MasterClient.ActorNumber == syncMaster && HasMod(PhotonNetwork.MasterClient)
                   && PhotonNetwork.Time - row.SampleAt <= TimerProtocol.Expiry;
        }

        /// <summary>
        /// On a client, elapsed is the network seconds since the sample multiplied by the master's
        /// time scale, clamped at 0 against clock skew. For example, a sample at 100.0 read at
        /// 101.5 with rate 1 gives 1.5. On the master the values are live, so elapsed is 0.
        /// </summary>
        private static void BarState(Row row, out float active, out float pause, out bool close, out float elapsed)
        {
            active = row.ActiveRemaining;
            pause = row.InitialPause;
            close = row.PlayerClose;
            elapsed = Mathf.Max(0f, (float)(PhotonNetwork.Time - row.SampleAt)) * row.SampleRate;
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                active = Mathf.Max(0f, Convert.ToSingle(Read(row.Parent, "SpawnedTimer")));
                pause = Mathf.Max(0f, Convert.ToSingle(Read(row.Parent, "spawnedTimerPauseTimer")));
                close = (bool)Read(row.Parent, "playerClose");
                elapsed = 0f;
            }
        }

        /// <summary>
        /// Lets other code record a fresh budget for an enemy on the master or in singleplayer.
        /// Unlike UpdateTimer, it overwrites the stored value instead of keeping the maximum, so it
        /// starts a new budget from the current remaining time.
        /// </summary>
        internal static void RememberLiveBudget(EnemyParent parent)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            var active = Mathf.Max(0f, Convert.ToSingle(Read(parent, "SpawnedTimer")));
            var pause = Mathf.Max(0f, Convert.ToSingle(Read(parent, "spawnedTimerPauseTimer")));
            LiveBudgets[parent.GetInstanceID()] = Mathf.Max(1f, DespawnProgress.Remaining(active, pause, false, 0f));
        }

        private void LogNetworkError(Exception ex)
        {
            // At most one warning per 10 unscaled seconds; errors inside that window are dropped.
            if (Time.unscaledTime - lastNetworkError < 10f) return;
            lastNetworkError = Time.unscaledTime;
            Logger.LogWarning("Enemy Watch timer sync: " + ex.Message);
        }

        /// <summary>
        /// Searches the enemy component and all its children, including inactive ones, for a
        /// behaviour type name that has a configured display name. The first match in
        /// GetComponentsInChildren order wins. Otherwise it maps the raw name.
        /// </summary>
        private static string ResolveDisplayName(EnemyParent parent, string original)
        {
            var enemy = Read(parent, "Enemy");
            if (enemy is Component owner && owner)
                foreach (var behaviour in owner.GetComponentsInChildren<MonoBehaviour>(true))
                    if (behaviour
                        && DisplayNames.TryGetBehaviourName(behaviour.GetType().Name, out var behaviourName))
                        return behaviourName;
            return DisplayNames.GetDisplayName(original);
        }

        /// <summary>
        /// Reads a field by name through AccessTools.Field, so non-public fields work too. A null
        /// object yields null. A missing field throws, and in Scan that puts the plugin into the
        /// error state. Callers that cast the result to bool throw when it is null.
        /// </summary>
        internal static object Read(object obj, string name)
        {
            if (obj == null) return null;
            var field = AccessTools.Field(obj.GetType(), name);
            if (field == null) throw new MissingFieldException(obj.GetType().Name, name);
            return field.GetValue(obj);
        }

        internal static EnemyHealth Health(EnemyParent parent)
        {
            var enemy = Read(parent, "Enemy");
            // Returns null when there is no enemy object or when its Health field is not an
            // EnemyHealth.
            return enemy == null ? null : Read(enemy, "Health") as EnemyHealth;
        }

        /// <summary>
        /// rows is keyed by the EnemyParent instance id and keeps Row objects alive across scans.
        /// ordered is the display order, rebuilt on every Scan.
        /// </summary>
        private readonly Dictionary<int, Row> rows = new Dictionary<int, Row>();
        private readonly List<Row> ordered = new List<Row>();
        /// <summary>
        /// Holds instance ids of EnemyHealth objects known to be dead. It is cleared on scene
        /// change, on destroy, and when a scan finds no enemies.
        /// </summary>
        internal static readonly HashSet<int> Deaths = new HashSet<int>();
        /// <summary>
        /// Despawn-bar budgets keyed by EnemyParent instance id.
        /// </summary>
        internal static readonly Dictionary<int, float> LiveBudgets = new Dictionary<int, float>();
        /// <summary>
        /// syncRoom and syncMaster record the session the sync data belongs to, and NetworkTick
        /// updates both together.
        /// </summary>
        private Room syncRoom;
        private int syncMaster;
        private float remoteRate;
        private float helloAt;
        private float sendAt;
        private float lastNetworkError;
        private Harmony harmony;
        private ConfigEntry<KeyCode> toggle;
        private ConfigEntry<KeyCode> next;
        private ConfigEntry<KeyCode> previous;
        private ConfigEntry<bool> show;
        private ConfigEntry<string> aliveStatus;
        /// <summary>
        /// Next unscaled time at which Update may scan. Zeroing it forces an immediate scan.
        /// </summary>
        private float scanAt;
        private int page;
        private GUIStyle label;
        private GUIStyle aliveStatusLabel;
        private Font displayFont;
        private GUIStyle clockLabel;
        private Font clockFont;
        /// <summary>
        /// Once set, scanning and network work stop for good, and OnGUI draws only this text.
        /// </summary>
        private string error;
        private bool reportedError;

        /// <summary>
        /// Binds the config and migrates old settings. It then checks that every EnemyParent field
        /// this code reads exists before any patch is applied, so an incompatible game fails before
        /// anything is hooked. On failure, patches already applied are removed and the error text
        /// is set. The scene and event handlers are registered only on success.
        /// </summary>
        private void Awake()
        {
            DisplayNames.Bind(Config);
            toggle = Config.Bind("Keys", "Toggle", KeyCode.F6, "Show or hide the enemy panel.");
            next = Config.Bind("Keys", "NextPage", KeyCode.PageDown, "Next page.");
            previous = Config.Bind("Keys", "PreviousPage", KeyCode.PageUp, "Previous page.");
            show = Config.Bind("Display", "Visible", true, "Panel visible.");
            aliveStatus = Config.Bind("Statuses", "Alive Monster", DefaultAliveStatus,
                "Label shown for living monsters. Leave blank to use the default.");
            DisplayNames.MigrateSettings(Config, aliveStatus);
            try
            {
                foreach (var name in new[] { "Enemy", "Spawned", "SetupDone", "enemyName", "DespawnedTimer",
                             "SpawnedTimer", "spawnedTimerPauseTimer", "playerClose" })
                    if (AccessTools.Field(typeof(EnemyParent), name) == null)
                        throw new MissingFieldException("EnemyParent", name);
                harmony = new Harmony(Id);
                harmony.PatchAll(typeof(Plugin).Assembly);
                SceneManager.activeSceneChanged += SceneChanged;
                PhotonNetwork.NetworkingClient.EventReceived += ReceiveEvent;
                Logger.LogInfo("Enemy Watch 0.7.3 ready. F6: toggle. Living enemies sorted by despawn bar fullness, nearest respawn first. Host timer sharing unchanged.");
            }
            catch (Exception ex)
            {
                error = "Несовместимая версия игры — см. BepInEx/LogOutput.log";
                if (harmony != null) harmony.UnpatchSelf();
                Logger.LogError(ex);
            }
        }

        /// <summary>
        /// A scene change drops all per-level state, including the static sets that other code
        /// fills, and starts a fresh subscription.
        /// </summary>
        private void SceneChanged(Scene oldScene, Scene newScene)
        {
            rows.Clear();
            ordered.Clear();
            Deaths.Clear();
            page = 0;
            scanAt = 0f;
            LiveBudgets.Clear();
            levelClock.Reset();
            ResetSync();
        }

        /// <summary>
        /// Static events hold a reference to this instance, so they are unhooked here. The fonts
        /// were created at runtime and need explicit destruction.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.activeSceneChanged -= SceneChanged;
            PhotonNetwork.NetworkingClient.EventReceived -= ReceiveEvent;
            if (displayFont) Destroy(displayFont);
            if (clockFont) Destroy(clockFont);
            if (harmony != null) harmony.UnpatchSelf();
            Deaths.Clear();
            LiveBudgets.Clear();
        }

        /// <summary>
        /// Hotkeys work every frame, even in the error state. Scans are throttled to 0.25 unscaled
        /// seconds, so they keep running while the game is paused. A network failure is only
        /// logged, but any other failure leaves the plugin permanently in the error state and is
        /// logged once.
        /// </summary>
        private void Update()
        {
            if (error == null) UpdateLevelClock();
            if (Input.GetKeyDown(toggle.Value)) show.Value = !show.Value;
            // The page may run past the last page here, because OnGUI clamps it.
            if (Input.GetKeyDown(next.Value)) page++;
            if (Input.GetKeyDown(previous.Value)) page = Math.Max(0, page - 1);
            if (error != null || Time.unscaledTime < scanAt) return;
            scanAt = Time.unscaledTime + 0.25f;
            try
            {
                try { NetworkTick(); }
                catch (Exception ex) { LogNetworkError(ex); }
                if (!InMission()) { rows.Clear(); ordered.Clear(); page = 0; return; }
                Scan();
                SendSnapshots();
            }
            catch (Exception ex)
            {
                error = "Ошибка чтения состояния — см. BepInEx/LogOutput.log";
                if (!reportedError) { Logger.LogError(ex); reportedError = true; }
            }
        }

        /// <summary>
        /// Walks every EnemyParent, including inactive ones, and skips destroyed objects, invalid
        /// or unloaded scenes and enemies not yet set up. Rows are reused by instance id, and rows
        /// whose enemy was not seen this pass are removed. After the timers and sort keys are
        /// refreshed, the list is sorted with tie-breaks on name and then instance id, so equal
        /// rows keep a fixed order between scans even though List.Sort is not stable.
        /// </summary>
        private void Scan()
        {
            var seen = new HashSet<int>();
            foreach (var parent in FindObjectsOfType<EnemyParent>(true))
            {
                if (!parent || !parent.gameObject.scene.IsValid()) continue;
                if (!parent.gameObject.scene.isLoaded) continue;
                if (!(bool)Read(parent, "SetupDone")) continue;
                var id = parent.GetInstanceID();
                seen.Add(id);
                if (!rows.TryGetValue(id, out var row)) { row = new Row { Parent = parent }; rows.Add(id, row); }
                row.Spawned = (bool)Read(parent, "Spawned");
                row.Name = Read(parent, "enemyName") as string;
                // Falls back to the object name without the "(Clone)" suffix when the enemy name
                // field is empty.
                if (string.IsNullOrEmpty(row.Name)) row.Name = parent.name.Replace("(Clone)", "");
                row.Name = ResolveDisplayName(parent, row.Name);
                var photonView = parent.GetComponent<PhotonView>();
                row.ViewId = photonView ? photonView.ViewID : 0;
                var health = Health(parent);
                // && binds tighter than ||, so a row is dead if the Deaths set holds its health,
                // or if this is the master or singleplayer and the health's dead field is set.
                // Clients learn of deaths only through Deaths or snapshots.
                row.Dead = health && (Deaths.Contains(health.GetInstanceID()) || SemiFunc.IsMasterClientOrSingleplayer() && (bool)Read(health, "dead"));
            }
            var stale = new List<int>();
            foreach (var pair in rows) if (!seen.Contains(pair.Key)) stale.Add(pair.Key);
            foreach (var id in stale) rows.Remove(id);
            foreach (var item in rows.Values)
            {
                UpdateTimer(item);
                item.SortKey = new RowSortKey {
                    Spawned = item.Spawned,
                    Dead = item.Dead,
                    TimerKnown = item.TimerKnown,
                    Remaining = item.Remaining,
                    BarKnown = item.Spawned && !item.Dead && item.BarKnown && BarFresh(item),
                };
                if (item.SortKey.BarKnown)
                {
                    BarState(item, out var activeNow, out var pauseNow, out var closeNow, out var elapsedNow);
                    item.SortKey.Fraction = DespawnProgress.Fraction(activeNow, pauseNow, closeNow, elapsedNow, item.ActiveBudget);
                }
            }
            ordered.Clear();
            ordered.AddRange(rows.Values);
            ordered.Sort((a, b) =>
            {
                var order = RowOrder.Compare(a.SortKey, b.SortKey);
                if (order != 0) return order;
                order = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                return order == 0 ? a.Parent.GetInstanceID().CompareTo(b.Parent.GetInstanceID()) : order;
            });
            // When no enemies remain, the death set is emptied so ids do not pile up.
            if (ordered.Count == 0) Deaths.Clear();
        }

        /// <summary>
        /// Rounds up, so 0.2 shows 00:01 and 125.3 becomes 126, shown as 02:06. Minutes are not
        /// capped, so 6000 s shows 100:00, which is why OnGUI sizes the column with "000:00".
        /// </summary>
        private static string Duration(float seconds)
        {
            var value = Mathf.CeilToInt(Mathf.Max(0f, seconds));
            return (value / 60).ToString("00") + ":" + (value % 60).ToString("00");
        }

        private static bool InMission()
        {
            // Unity's bool conversion treats destroyed objects as false, so a torn-down run or
            // level reads as not in a mission.
            return RunManager.instance && RunManager.instance.levelCurrent && LevelGenerator.Instance && SemiFunc.RunIsLevel() && SemiFunc.LevelGenDone();
        }

        /// <summary>
        /// Draws four 1-unit strips along the edges and leaves GUI.color set to the frame colour.
        /// </summary>
        private static void DrawFrame(Rect rect, Color color)
        {
            GUI.color = color;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 1f, rect.width, 1f), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 1f, rect.height), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(rect.xMax - 1f, rect.y, 1f, rect.height), Texture2D.whiteTexture);
        }

        /// <summary>
        /// Fonts and styles are built lazily here because GUI.skin is only usable inside OnGUI.
        /// Layout works in unscaled units: the matrix scales by screen height over 900, clamped to
        /// 0.65–1.6, and width and height are divided back by that scale. The finally block
        /// restores the matrix and colour even on the early return.
        /// </summary>
        private void OnGUI()
        {
            // Reads as: not shown, or no error and not in a mission. The error text is therefore
            // drawn even outside missions.
            if (!show.Value || error == null && !InMission()) return;
            if (label == null)
            {
                displayFont = Font.CreateDynamicFontFromOSFont(new[] { "Comic Sans MS", "Trebuchet MS", "Arial" }, 15);
                label = new GUIStyle(GUI.skin.label) { font = displayFont, fontStyle = FontStyle.Bold, fontSize = 15, richText = false, wordWrap = false, padding = new RectOffset(0, 0, 0, 0), alignment = TextAnchor.MiddleLeft };
                aliveStatusLabel = new GUIStyle(label) { clipping = TextClipping.Clip };
                clockFont = Font.CreateDynamicFontFromOSFont(new[] { "Bahnschrift", "Consolas", "Arial" }, 20);
                clockLabel = new GUIStyle(label) { font = clockFont, fontStyle = FontStyle.Bold, fontSize = 20, alignment = TextAnchor.MiddleCenter };
            }
            // In the error state only the error text is drawn.
            if (error != null) { GUI.Label(new Rect(10f, 10f, Screen.width - 20f, 28f), error, label); return; }
            var scale = Mathf.Clamp(Screen.height / 900f, 0.65f, 1.6f);
            var matrix = GUI.matrix;
            var color = GUI.color;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            try
            {
                var width = Screen.width / scale;
                var height = Screen.height / scale;
                // Rows per page fit the height after an 84-unit margin at 28 units each, kept
                // between 1 and 16. For example, 900 units gives 29, capped to 16.
                var rows = Math.Max(1, Math.Min(16, Mathf.FloorToInt((height - 84f) / 28f)));
                // Ceiling division: 17 rows at 16 per page gives 2 pages.
                var pages = Math.Max(1, (ordered.Count + rows - 1) / rows);
                page = Mathf.Clamp(page, 0, pages - 1);
                // On the last page only the remainder is shown: page 1 of 17 rows shows 1.
                var visible = Math.Min(rows, ordered.Count - page * rows);
                var nameWidth = 0f;
                for (var index = 0; index < ordered.Count; index++) nameWidth = Mathf.Max(nameWidth, label.CalcSize(new GUIContent(ordered[index].Name)).x);
                nameWidth = Mathf.Min(nameWidth, Mathf.Min(180f, width * 0.35f));
                var aliveText = string.IsNullOrWhiteSpace(aliveStatus.Value) ? DefaultAliveStatus : aliveStatus.Value.Trim();
                var aliveWidth = aliveStatusLabel.CalcSize(new GUIContent(aliveText)).x;
                // The timer column must fit the alive label (capped at 40% of the width), the dead
                // label, "000:00" and the clock text, plus padding.
                var timerWidth = Mathf.Min(aliveWidth, width * 0.4f);
                timerWidth = Mathf.Max(timerWidth, label.CalcSize(new GUIContent(DeadStatus)).x);
                timerWidth = Mathf.Max(timerWidth, label.CalcSize(new GUIContent("000:00")).x) + 4f;
                var clockText = MissionClock.Format(LevelSeconds());
                timerWidth = Mathf.Max(timerWidth, clockLabel.CalcSize(new GUIContent(clockText)).x + 4f);
                var nameCell = nameWidth + 6f;
                var timerCell = timerWidth + 6f;
                var panelWidth = 12f + nameCell + 8f + timerCell;
                var panelHeight = 12f + visible * 28f;
                var left = width - panelWidth - 18f;
                var top = (height - panelHeight) * 0.5f;
                // The clock sits 32 units above the panel, over the timer column.
                var clockRect = new Rect(left + 6f + nameCell + 8f, top - 32f, timerCell, 26f);
                GUI.color = new Color(0f, 0f, 0f, 0.65f);
                // Drawn first, 1 unit down and right in translucent black, as a drop shadow.
                GUI.Label(new Rect(clockRect.x + 1f, clockRect.y + 1f, clockRect.width, clockRect.height), clockText, clockLabel);
                GUI.color = new Color(0.22f, 0.62f, 1f);
                GUI.Label(clockRect, clockText, clockLabel);
                // With no rows only the clock is drawn, and returning inside try still runs the
                // finally.
                if (visible == 0) return;
                GUI.color = new Color(0f, 0f, 0f, 0.04f);
                GUI.DrawTexture(new Rect(left, top, panelWidth, panelHeight), Texture2D.whiteTexture);
                DrawFrame(new Rect(left, top, panelWidth, panelHeight), new Color(0f, 0f, 0f, 0.55f));
                GUI.color = new Color(0f, 0f, 0f, 0.45f);
                var divider = left + 6f + nameCell + 4f;
                GUI.DrawTexture(new Rect(divider, top + 1f, 1f, panelHeight - 2f), Texture2D.whiteTexture);
                for (var index = 0; index < visible; index++)
                {
                    var row = ordered[page * rows + index];
                    // A destroyed enemy keeps its slot empty until the next scan removes it.
                    if (!row.Parent) continue;
                    var alive = row.Spawned && !row.Dead;
                    // Spawned rows show the dead or alive label. Despawned rows show the
                    // countdown, or "?" when no timer is known.
                    var timer = row.Spawned ? (row.Dead ? DeadStatus
                        : aliveText) : row.TimerKnown ? Duration(row.Remaining) : "?";
                    var rowTop = top + 6f + index * 28f;
                    var nameRect = new Rect(left + 6f, rowTop, nameCell, 28f);
                    var timerRect = new Rect(nameRect.xMax + 8f, rowTop, timerCell, 28f);
                    GUI.color = new Color(1f, 0.32f, 0.32f);
                    GUI.Label(new Rect(nameRect.x + 3f, rowTop, nameWidth, nameRect.height), row.Name, label);
                    // Despawned countdown colours: at most 10 s red, 30 s orange, 60 s yellow,
                    // otherwise green. For example, 45 s shows yellow.
                    GUI.color = row.Spawned ? new Color(0.85f, 0.88f, 0.93f) : !row.TimerKnown ? new Color(0.65f, 0.68f, 0.73f)
                        : row.Remaining <= 10f ? new Color(1.00f, 0.30f, 0.30f) : row.Remaining <= 30f ? new Color(1.00f, 0.72f, 0.23f)
                        : row.Remaining <= 60f ? new Color(1.00f, 0.92f, 0.40f) : new Color(0.55f, 1.00f, 0.65f);
                    // Alive rows use a 21-unit-high label to leave room for the 3-unit bar at
                    // offset 23.
                    GUI.Label(new Rect(timerRect.x + 3f, rowTop, timerWidth, alive ? 21f : timerRect.height), timer, alive ? aliveStatusLabel : label);
                    // The bar uses state recomputed this frame rather than the fraction stored at
                    // sort time, so it moves smoothly between scans.
                    if (alive && row.BarKnown && BarFresh(row))
                    {
                        BarState(row, out var active, out var pause, out var close, out var elapsed);
                        var fraction = DespawnProgress.Fraction(active, pause, close, elapsed, row.ActiveBudget);
                        var barX = timerRect.x + 3f;
                        GUI.color = new Color(0f, 0f, 0f, 0.25f);
                        GUI.DrawTexture(new Rect(barX, rowTop + 23f, timerWidth, 3f), Texture2D.whiteTexture);
                        // Grey while the despawn timer counts as paused, red otherwise.
                        GUI.color = DespawnProgress.Paused(pause, close, elapsed)
                            ? new Color(0.65f, 0.66f, 0.70f, 0.65f)
                            : new Color(0.85f, 0.32f, 0.32f, 0.75f);
                        if (fraction > 0f)
                            GUI.DrawTexture(new Rect(barX, rowTop + 23f, timerWidth * fraction, 3f), Texture2D.whiteTexture);
                    }
                }
            }
            finally
            {
                GUI.matrix = matrix;
                GUI.color = color;
            }
        }

        /// <summary>
        /// Mutable state for one enemy, reused across scans and rebuilt field by field in Scan and
        /// UpdateTimer. SortKey is the snapshot the comparer uses.
        /// </summary>
        private sealed class Row
        {
            public EnemyParent Parent;
            public string Name;
            public bool Spawned;
            public bool Dead;
            public bool TimerKnown;
            public float Remaining;
            public int ViewId;
            public bool BarKnown;
            public bool PlayerClose;
            public float ActiveRemaining;
            public float InitialPause;
            public float ActiveBudget;
            public float SampleRate;
            public double SampleAt;
            public RowSortKey SortKey;
        }
    }
}
