/*
 * Checks the plugin's pure rules with fixed inputs. These cover the timer and level-clock
 * messages, carrying the host's values forward by elapsed time and rate, despawn progress, the
 * mission clock, row order and display names. None of these tests loads the plugin or touches
 * files, so they need no setup or cleanup.
 */
using System.Collections.Generic;
using System.Linq;
using RepoEnemyWatch;
using Xunit;

/// <summary>The rules that the jobs rest on.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// Every field has a distinct value, so a round trip shows each one landing in its own slot.
    /// Remaining defaults to 5 and pause to 2.
    /// </summary>
    private static TimerSample Sample(int viewId, float remaining = 5f, float pause = 2f)
    {
        return new TimerSample { ViewId = viewId, Remaining = remaining, Spawned = true, Dead = true,
            ActiveRemaining = 1f, InitialPause = pause, ActiveBudget = 3f, PlayerClose = true };
    }

    /// <summary>
    /// The defaults make a message that passes: sender 1 against the fixed expected 1, sent at 100,
    /// read at 101, with no earlier message. Each failing case below changes one of these.
    /// </summary>
    private static bool Decode(object payload, string nonce = "n", string scene = "s", int sender = 1, double now = 101, double last = 0)
    {
        return TimerProtocol.TryDecode(payload, nonce, scene, sender, 1, now, last, out _, out _, out _);
    }

    private static object[] Snapshot(double sentAt = 100, float rate = 1f, params TimerSample[] samples)
    {
        return TimerProtocol.Encode("n", "s", sentAt, rate, samples);
    }

    [Fact]
    public void TimerSnapshotReadsBackWhatEncodeWrote()
    {
        Assert.True(TimerProtocol.TryDecode(Snapshot(100, 1.5f, Sample(7)), "n", "s", 1, 1, 101, 0, out var sentAt, out var rate, out var samples));
        Assert.Equal(100, sentAt);
        Assert.Equal(1.5f, rate);
        var sample = Assert.Single(samples);
        Assert.Equal(new object[] { 7, 5f, true, true, 1f, 2f, 3f, true },
            new object[] { sample.ViewId, sample.Remaining, sample.Spawned, sample.Dead, sample.ActiveRemaining, sample.InitialPause, sample.ActiveBudget, sample.PlayerClose });
    }

    [Fact]
    public void TimerSnapshotDropsBadMessages()
    {
        // 512 samples pass and 513 fail, which is the cap on one snapshot.
        Assert.True(Decode(Snapshot(100, 1f, Enumerable.Range(1, 512).Select(id => Sample(id)).ToArray())));
        Assert.False(Decode(Snapshot(), sender: 2));
        Assert.False(Decode(Snapshot(), nonce: "m"));
        Assert.False(Decode(Snapshot(), scene: "t"));
        // A message 4.5 s old is too old, while one 1 s old is not. A message sent at 100 is also
        // dropped once one stamped 100.5 has been taken.
        Assert.False(Decode(Snapshot(), now: 104.5));
        Assert.False(Decode(Snapshot(), last: 100.5));
        // Any one of these rejects the whole message: a repeated view id, view id 0, a negative
        // remaining, a NaN pause, or a rate of -0.5 or 100.5.
        Assert.False(Decode(Snapshot(100, 1f, Sample(1), Sample(1))));
        Assert.False(Decode(Snapshot(100, 1f, Sample(0))));
        Assert.False(Decode(Snapshot(100, 1f, Sample(1, -1f))));
        Assert.False(Decode(Snapshot(100, 1f, Sample(1, 5f, float.NaN))));
        Assert.False(Decode(Snapshot(100, 1f, Enumerable.Range(1, 513).Select(id => Sample(id)).ToArray())));
        Assert.False(Decode(Snapshot(100, -0.5f)));
        Assert.False(Decode(Snapshot(100, 100.5f)));
    }

    [Fact]
    public void LevelClockReadsBackWhatEncodeWroteAndDropsBadMessages()
    {
        var message = LevelClockProtocol.Encode("n", "s", 100, 250, 1.5f);
        Assert.True(LevelClockProtocol.TryDecode(message, "n", "s", 1, 1, 101, 0, out var sentAt, out var elapsed, out var rate));
        Assert.Equal(new object[] { 100.0, 250.0, 1.5f }, new object[] { sentAt, elapsed, rate });
        // A sender and expected sender that are both 0 still fail, so a match alone is not enough.
        // Elapsed 2678401 and rate 101 are past the limits, while 250 and 1.5 pass.
        Assert.False(LevelClockProtocol.TryDecode(message, "n", "s", 0, 0, 101, 0, out _, out _, out _));
        Assert.False(LevelClockProtocol.TryDecode(message, "n", "s", 2, 1, 101, 0, out _, out _, out _));
        Assert.False(LevelClockProtocol.TryDecode(message, "m", "s", 1, 1, 101, 0, out _, out _, out _));
        Assert.False(LevelClockProtocol.TryDecode(message, "n", "t", 1, 1, 101, 0, out _, out _, out _));
        Assert.False(LevelClockProtocol.TryDecode(message, "n", "s", 1, 1, 104.5, 0, out _, out _, out _));
        Assert.False(LevelClockProtocol.TryDecode(message, "n", "s", 1, 1, 101, 100.5, out _, out _, out _));
        Assert.False(LevelClockProtocol.TryDecode(LevelClockProtocol.Encode("n", "s", 100, 2678401, 1f), "n", "s", 1, 1, 101, 0, out _, out _, out _));
        Assert.False(LevelClockProtocol.TryDecode(LevelClockProtocol.Encode("n", "s", 100, 250, 101f), "n", "s", 1, 1, 101, 0, out _, out _, out _));
    }

    [Fact]
    public void CountdownAndProjectCarryTheHostsValuesForward()
    {
        // Read as remaining, sent at, now and rate: 10 - (100 - 97) × 2 = 4. From 90 the result
        // would be 10 - 20, which is clamped to 0. A send time after now counts as no time gone.
        Assert.Equal(4f, TimerProtocol.Countdown(10f, 97, 100, 2f));
        Assert.Equal(0f, TimerProtocol.Countdown(10f, 90, 100, 2f));
        Assert.Equal(10f, TimerProtocol.Countdown(10f, 101, 100, 2f));
        // Project adds the age times the rate: 100 + (100 - 98) × 1.5 = 103. A send time in the
        // future adds nothing.
        Assert.Equal(103, LevelClockProtocol.Project(100, 98, 100, 1.5f));
        Assert.Equal(100, LevelClockProtocol.Project(100, 101, 100, 1.5f));
    }

    [Fact]
    public void DespawnProgressRunsThePauseFirstAndStopsWhileAPlayerIsClose()
    {
        // As these read, a budget of 10 follows a pause of 3. With 1 s gone, 2 s of pause plus 10
        // leaves 12. At 5 s, 2 s of budget are spent, giving 8. A close player at 5 s holds it at
        // 10, and an empty budget gives 0.
        Assert.Equal(12f, DespawnProgress.Remaining(10f, 3f, false, 1f));
        Assert.Equal(8f, DespawnProgress.Remaining(10f, 3f, false, 5f));
        Assert.Equal(10f, DespawnProgress.Remaining(10f, 3f, true, 5f));
        Assert.Equal(0f, DespawnProgress.Remaining(0f, 3f, false, 1f));
        // Fraction is remaining over budget, so 5 of 10 is 0.5. During the pause it stays 1, and a
        // zero budget gives 0 rather than NaN.
        Assert.Equal(0.5f, DespawnProgress.Fraction(10f, 0f, false, 5f, 10f));
        Assert.Equal(1f, DespawnProgress.Fraction(10f, 3f, false, 1f, 10f));
        Assert.Equal(0f, DespawnProgress.Fraction(10f, 0f, false, 0f, 0f));
        // These expect a close player to pause the countdown only after the 3 s pause has run out,
        // not inside it.
        Assert.False(DespawnProgress.Paused(3f, true, 1f));
        Assert.True(DespawnProgress.Paused(3f, true, 5f));
        Assert.False(DespawnProgress.Paused(0f, false, 5f));
    }

    [Fact]
    public void MissionClockStartsANewRunOnANewLevelOrRoomAndDropsBadDeltas()
    {
        var clock = new MissionClock();
        var room = new object();
        // Synchronize before any run leaves the clock inactive. The first Tick of a run returns
        // true and starts from 0, not counting its delta of 5.
        clock.Synchronize(50);
        Assert.False(clock.Active);
        Assert.True(clock.Tick(true, 1, room, 5));
        Assert.Equal(0, clock.Elapsed);
        Assert.False(clock.Tick(true, 1, room, 2));
        // Negative and NaN deltas are dropped, so elapsed stays at 2.
        clock.Tick(true, 1, room, -1);
        clock.Tick(true, 1, room, double.NaN);
        Assert.Equal(2, clock.Elapsed);
        clock.Synchronize(50);
        Assert.Equal(50, clock.Elapsed);
        // A new level number or a new room object starts a new run. A Tick whose first argument is
        // false ends the run.
        Assert.True(clock.Tick(true, 2, room, 1));
        Assert.True(clock.Tick(true, 2, new object(), 1));
        Assert.False(clock.Tick(false, 2, room, 1));
        Assert.False(clock.Active);
        // Seconds are rounded down, hours appear without padding once an hour has passed, and NaN
        // shows as 00:00.
        Assert.Equal(new[] { "02:05", "1:02:05", "00:00" }, new[] { MissionClock.Format(125.9), MissionClock.Format(3725), MissionClock.Format(double.NaN) });
    }

    [Fact]
    public void RowOrderPutsKnownCountdownsFirstThenUnknownThenLivingThenDead()
    {
        // The expected order is known countdowns, shortest first, then a key with nothing known.
        // Living rows follow by fraction, largest first, with NaN after the real fractions. Dead
        // rows come last.
        var expected = new List<RowSortKey>
        {
            new RowSortKey { TimerKnown = true, Remaining = 5f },
            new RowSortKey { TimerKnown = true, Remaining = 20f },
            new RowSortKey(),
            new RowSortKey { Spawned = true, BarKnown = true, Fraction = 0.9f },
            new RowSortKey { Spawned = true, BarKnown = true, Fraction = 0.3f },
            new RowSortKey { Spawned = true, BarKnown = true, Fraction = float.NaN },
            new RowSortKey { Spawned = true, Dead = true },
        };
        // Enumerable.Reverse returns a reversed copy, while List.Reverse would reverse in place
        // and return nothing.
        var sorted = Enumerable.Reverse(expected).ToList();
        sorted.Sort(RowOrder.Compare);
        Assert.Equal(expected, sorted);
    }

    [Fact]
    public void DisplayNamesStripTheGamesDecorationsAndKnowTheAliases()
    {
        // Known names lose the Enemy - prefix, a dotted prefix and (Clone), and aliases such as
        // Hunter map to the same name. An unknown name comes back unchanged, clone suffix and all,
        // and an empty one gives ?.
        Assert.Equal("Утка", DisplayNames.GetDisplayName("Enemy - Apex Predator(Clone)"));
        Assert.Equal("Криперы", DisplayNames.GetDisplayName("Enemy.Bang"));
        Assert.Equal("Голова", DisplayNames.GetDisplayName("head_man"));
        Assert.Equal("Дед", DisplayNames.GetDisplayName("Hunter"));
        Assert.Equal("Unknown Thing(Clone)", DisplayNames.GetDisplayName("Unknown Thing(Clone)"));
        Assert.Equal("?", DisplayNames.GetDisplayName(""));
        // Behaviour names match exactly and case-sensitively, with no clone suffix. EnemyHealth
        // does not count as an enemy.
        Assert.True(DisplayNames.TryGetBehaviourName("EnemyHunter", out var display));
        Assert.Equal("Дед", display);
        Assert.False(DisplayNames.TryGetBehaviourName("enemyHunter", out _));
        Assert.False(DisplayNames.TryGetBehaviourName("EnemyHunter(Clone)", out _));
        Assert.False(DisplayNames.TryGetBehaviourName("EnemyHealth", out _));
    }
}
