/*
 * Builds and checks the "levelclock" message, which carries a mission clock reading. Encode packs
 * seven fields behind TimerProtocol.Magic. TryDecode accepts a message only if it has exactly that
 * shape, comes from the master, matches the local nonce and scene, and is fresh. Project then
 * moves the received elapsed value forward to the local time.
 */
using System;

namespace RepoEnemyWatch
{
    internal static class LevelClockProtocol
    {
        internal static object[] Encode(
            string nonce, string scene, double sentAt, double elapsed, float rate)
        {
            return new object[] { TimerProtocol.Magic, "levelclock",
                nonce, scene, sentAt, elapsed, rate };
        }

        internal static bool TryDecode(object payload, string nonce, string scene,
            int sender, int master, double now, double lastSentAt,
            out double sentAt, out double elapsed, out float rate)
        {
            sentAt = elapsed = 0.0;
            rate = 0f;
            var message = payload as object[];
            // A master of zero or below rejects every message, and so does a sender that is not
            // the master.
            if (master <= 0 || sender != master || message == null || message.Length != 7
                || !Equals(message[0], TimerProtocol.Magic)
                || !Equals(message[1], "levelclock")
                || !Equals(message[2], nonce) || !Equals(message[3], scene)
                || !(message[4] is double) || !(message[5] is double) || !(message[6] is float))
                return false;

            sentAt = (double)message[4];
            elapsed = (double)message[5];
            rate = (float)message[6];
            // The sentAt check against lastSentAt drops readings older than one already accepted.
            // A reading is rejected if it is more than Expiry seconds old or more than 1 second
            // ahead of now. Elapsed must lie within 0 to 2678400, and rate within 0 to 100.
            return Finite(now) && Finite(sentAt) && sentAt >= lastSentAt
                && now - sentAt <= TimerProtocol.Expiry && sentAt - now <= 1.0
                && Finite(elapsed) && elapsed >= 0.0 && elapsed <= 2678400.0
                && !float.IsNaN(rate) && !float.IsInfinity(rate)
                && rate >= 0f && rate <= 100f;
        }

        internal static double Project(double elapsed, double sentAt, double now, float rate)
        {
            // Example: elapsed 10, sentAt 100, now 102 and rate 1.5 give 13. If now is before
            // sentAt, nothing is added.
            return elapsed + Math.Max(0.0, now - sentAt) * rate;
        }

        private static bool Finite(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
