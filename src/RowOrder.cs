/*
 * Comparison for sorting enemy rows. Rows are first grouped by Priority: unspawned rows with a
 * known timer come first, ordered by lowest remaining time, then unspawned rows with an unknown
 * timer, then spawned rows. Among spawned rows, live rows come before dead ones. Live rows with a
 * usable fraction come next, with higher fractions placed first.
 */
using System;

namespace RepoEnemyWatch
{
    internal struct RowSortKey
    {
        internal bool Spawned, Dead, TimerKnown, BarKnown;
        internal float Remaining, Fraction;
    }

    internal static class RowOrder
    {
        internal static int Compare(RowSortKey a, RowSortKey b)
        {
            var pa = TimerProtocol.Priority(a.Spawned, a.TimerKnown);
            var pb = TimerProtocol.Priority(b.Spawned, b.TimerKnown);
            if (pa != pb) return pa.CompareTo(pb);
            if (!a.Spawned)
                return a.TimerKnown ? a.Remaining.CompareTo(b.Remaining) : 0;

            var dead = a.Dead.CompareTo(b.Dead);
            if (dead != 0) return dead;
            if (a.Dead) return 0;

            var knownA = a.BarKnown && Finite(a.Fraction);
            var knownB = b.BarKnown && Finite(b.Fraction);
            if (knownA != knownB)
                return knownA ? -1 : 1;
            if (!knownA) return 0;
            // Comparing b to a sorts in descending order, so 0.8 comes before 0.3. Values above 1
            // tie with 1.
            return Clamp(b.Fraction).CompareTo(Clamp(a.Fraction));
        }

        private static bool Finite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        private static float Clamp(float value)
        {
            return Math.Max(0f, Math.Min(1f, value));
        }
    }
}
