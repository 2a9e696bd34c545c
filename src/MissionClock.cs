/*
 * Tracks the seconds spent in one playable level, for an on-screen clock. Tick is called once per
 * update with the frame delta. It restarts the clock at zero when the level, generation or room
 * changes, and otherwise accumulates time. Synchronize overwrites the value with a remote reading,
 * and Format renders any value as text.
 */
using System;

namespace RepoEnemyWatch
{
    internal sealed class MissionClock
    {
        private int generation;
        private object room;

        internal bool Active { get; private set; }
        internal double Elapsed { get; private set; }

        internal void Reset()
        {
            Active = false;
            Elapsed = 0;
            generation = 0;
            room = null;
        }

        internal bool Tick(bool playableLevel, int generationId, object roomIdentity, double delta)
        {
            if (!playableLevel)
            {
                Reset();
                return false;
            }
            // The room is compared by reference, so a different object with equal contents still
            // restarts the clock. Tick returns true only on the restart call, and that call's
            // delta is discarded.
            if (!Active || generation != generationId || !ReferenceEquals(room, roomIdentity))
            {
                Active = true;
                Elapsed = 0;
                generation = generationId;
                room = roomIdentity;
                return true;
            }
            // Negative, NaN or infinite deltas are skipped, so Elapsed never decreases here.
            if (delta >= 0 && !double.IsNaN(delta) && !double.IsInfinity(delta))
                Elapsed += delta;
            return false;
        }

        internal void Synchronize(double seconds)
        {
            // Synchronize is ignored until a Tick has activated the clock.
            if (Active && seconds >= 0 && !double.IsNaN(seconds) && !double.IsInfinity(seconds))
                Elapsed = seconds;
        }

        internal static string Format(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
                seconds = 0;
            // The value is capped at int.MaxValue. For example, 59.9 formats as "00:59" and 3725
            // formats as "1:02:05", because from 3600 seconds on the hours field appears.
            var whole = (long)Math.Min(int.MaxValue, Math.Floor(seconds));
            return whole < 3600
                ? (whole / 60).ToString("00") + ":" + (whole % 60).ToString("00")
                : (whole / 3600) + ":" + ((whole / 60) % 60).ToString("00") + ":" + (whole % 60).ToString("00");
        }
    }
}
