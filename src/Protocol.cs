/*
 * Defines the "snapshot" message, which shares per-enemy timer state from the master. Encode
 * flattens each TimerSample into an eight-element row under a seven-element header. TryDecode
 * reverses this and rejects the whole message if the header, the timing or any single row fails a
 * check. Countdown projects a received remaining time to the local clock, and Priority supplies
 * the first sort level used by RowOrder.
 */
using System;
using System.Collections.Generic;

namespace RepoEnemyWatch
{
    /// <summary>
    /// Holds one enemy's timer state. TryDecode only produces values where ViewId is positive and
    /// every float is finite and non-negative.
    /// </summary>
    internal sealed class TimerSample
    {
        internal int ViewId;

        internal float Remaining;

        internal bool Spawned;

        internal bool Dead;

        internal float ActiveRemaining;

        internal float InitialPause;

        internal float ActiveBudget;

        internal bool PlayerClose;
    }

    internal static class TimerProtocol
    {
        /// <summary>
        /// Opens every message of this protocol: snapshots, level clocks and subscribes.
        /// </summary>
        internal const string Magic = "local.repo.enemywatch/timers/2";
        internal const byte EventCode = 0xAD;
        /// <summary>
        /// Gives the maximum age, in seconds, of a message that either decoder will accept.
        /// </summary>
        internal const double Expiry = 4.0;

        internal static object[] Encode(string nonce, string scene, double sentAt, float rate, TimerSample[] samples)
        {
            var rows = new object[samples.Length];
            for (var i = 0; i < samples.Length; i++)
            {
                // Keep this field order in step with the row indices read in TryDecode, 0 through
                // 7.
                rows[i] = new object[]
                {
                    samples[i].ViewId,
                    samples[i].Remaining,
                    samples[i].Spawned,
                    samples[i].Dead,
                    samples[i].ActiveRemaining,
                    samples[i].InitialPause,
                    samples[i].ActiveBudget,
                    samples[i].PlayerClose,
                };
            }
            return new object[] { Magic, "snapshot", nonce, scene, sentAt, rate, rows };
        }

        internal static bool TryDecode(
            object payload, string nonce, string scene, int sender, int master, double now, double lastSentAt,
            out double sentAt, out float rate, out TimerSample[] samples)
        {
            sentAt = 0;
            rate = 0;
            samples = null;
            var message = payload as object[];
            if (sender != master || message == null || message.Length != 7 || !(message[0] is string) || (string)message[0] != Magic
                || !Equals(message[1], "snapshot") || !Equals(message[2], nonce) || !Equals(message[3], scene)
                || !(message[4] is double) || !(message[5] is float))
                return false;
            sentAt = (double)message[4];
            rate = (float)message[5];
            // Freshness uses the same window as the level clock: not older than lastSentAt, at
            // most Expiry seconds old, and at most 1 second in the future.
            if (double.IsNaN(sentAt) || double.IsInfinity(sentAt) || sentAt < lastSentAt
                || now - sentAt > Expiry || sentAt - now > 1.0
                || float.IsNaN(rate) || rate < 0 || rate > 100)
                return false;

            var rows = message[6] as object[];
            // The message may hold at most 512 rows. An empty row array is accepted and yields
            // zero samples.
            if (rows == null || rows.Length > 512)
                return false;

            // If a view ID appears twice, the whole snapshot is rejected.
            var ids = new HashSet<int>();
            // Samples is allocated before the rows are checked, so on a false result it may be
            // partly filled. Callers should ignore it unless the method returns true.
            samples = new TimerSample[rows.Length];
            for (var i = 0; i < rows.Length; i++)
            {
                var row = rows[i] as object[];
                if (row == null || row.Length != 8 || !(row[0] is int) || !(row[1] is float)
                    || !(row[2] is bool) || !(row[3] is bool) || !(row[4] is float) || !(row[5] is float)
                    || !(row[6] is float) || !(row[7] is bool))
                    return false;
                var viewId = (int)row[0];
                var remaining = (float)row[1];
                if (viewId <= 0 || !ids.Add(viewId) || float.IsNaN(remaining) || float.IsInfinity(remaining) || remaining < 0)
                    return false;
                // Indices 4 to 6 are ActiveRemaining, InitialPause and ActiveBudget, and each must
                // be finite and non-negative.
                for (var j = 4; j <= 6; j++)
                {
                    var v = (float)row[j];
                    if (float.IsNaN(v) || float.IsInfinity(v) || v < 0)
                        return false;
                }
                samples[i] = new TimerSample
                {
                    ViewId = viewId,
                    Remaining = remaining,
                    Spawned = (bool)row[2],
                    Dead = (bool)row[3],
                    ActiveRemaining = (float)row[4],
                    InitialPause = (float)row[5],
                    ActiveBudget = (float)row[6],
                    PlayerClose = (bool)row[7],
                };
            }
            return true;
        }

        internal static float Countdown(float remaining, double sentAt, double now, float rate)
        {
            // Example: remaining 5, now 2 seconds after sentAt and rate 1 give 3. The result never
            // drops below zero.
            return Math.Max(0f, remaining - (float)Math.Max(0.0, now - sentAt) * rate);
        }

        // 0 known unspawned, 1 unknown unspawned, 2 spawned.
        internal static int Priority(bool spawned, bool known)
        {
            return spawned ? 2 : (known ? 0 : 1);
        }
    }
}
