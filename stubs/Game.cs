// Stand-in for the game's own types that the plugin reads: the enemy's parent with its spawn
// timers, the enemy and its health with the two RPCs that the plugin patches, the run and level
// state, and the game's helper functions. The RPCs are not inlined, so Harmony's postfixes run.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyParent : MonoBehaviour
{
    public Enemy Enemy;
    public bool Spawned;
    public bool SetupDone;
    public string enemyName;
    public float DespawnedTimer;
    public float SpawnedTimer;
    public float spawnedTimerPauseTimer;
    public bool playerClose;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnRPC(PhotonMessageInfo _info) { Spawned = true; }
}

public class Enemy : MonoBehaviour
{
    public EnemyHealth Health;
}

public class EnemyHealth : MonoBehaviour
{
    public bool dead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeathRPC(Vector3 _deathDirection, PhotonMessageInfo _info) { dead = true; }
}

public class Level : UnityEngine.Object { }

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    /// <summary>The mission levels; the lobby and the shop are not among them.</summary>
    public List<Level> levels = new List<Level>();

    private void Awake() { instance = this; }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;

    private void Awake() { Instance = this; }
}

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() { return !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient; }

    public static bool MasterOnlyRPC(PhotonMessageInfo info) { return !PhotonNetwork.InRoom || info.Sender == PhotonNetwork.MasterClient; }

    public static bool RunIsLevel() { return RunManager.instance.levels.Contains(RunManager.instance.levelCurrent); }

    public static bool LevelGenDone() { return LevelGenerator.Instance.Generated; }
}
