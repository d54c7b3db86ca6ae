/*
 * Tests how the plug-in sets the player's "No skill drain" protection and the matching buff timer
 * from its settings. It also checks that changes reach the local player at once, that nothing
 * changes without one, and that edits to the config file are reloaded.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;
using static SelectiveKeepOnDeath.SelectiveKeepOnDeathPlugin;

public class SkillDrainTests
{
    public SkillDrainTests() => Host.Reset();

    /// <summary>
    /// Returns null once the buff has ended or been removed.
    /// </summary>
    private static StatusEffect Buff(Player player) => player.GetSEMan().GetStatusEffect(SEMan.s_statusEffectSoftDeath);

    [Fact]
    public void AWakingPlayerGetsTheConfiguredDurationAndNegativeMeansTheGames()
    {
        NoSkillDrainDuration.Value = 300f;
        Assert.Equal(300f, Host.Spawn().m_hardDeathCooldown);
        NoSkillDrainDuration.Value = 0f;
        Assert.Equal(0f, Host.Spawn().m_hardDeathCooldown);
        NoSkillDrainDuration.Value = -5f;
        // A negative duration gives the stub game's own 600 s, while 0 is kept as 0.
        Assert.Equal(600f, Host.Spawn().m_hardDeathCooldown);
        // The log is shared by the whole process, so across all spawns in every test the game's
        // duration is logged exactly once.
        Assert.Single(Regex.Matches(Host.Logged(), "Vanilla \"No skill drain\" duration: 600 seconds."));
    }

    [Fact]
    public void WithProtectionOffEveryDeathDrainsSkills()
    {
        Player player = Host.Spawn();
        player.OnDeath();
        // The second death comes 0 s after the first, and 0 is not past the cooldown, so it drains
        // nothing.
        player.OnDeath();
        Assert.False(player.m_skillsDrained);
        NoSkillDrainEnabled.Value = false;
        // With protection off, even a death 0 s after the last one drains skills.
        player.OnDeath();
        Assert.True(player.m_skillsDrained);
    }

    [Fact]
    public void TheBuffTimerFollowsThePlayersProtectionOnly()
    {
        NoSkillDrainDuration.Value = 300f;
        Player player = Host.Spawn();
        player.OnDeath();
        player.PassTime(100f);
        StatusEffect buff = player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectSoftDeath);
        // 100 s into a 300 s protection, the re-added buff lasts 300 s with 200 s left.
        Assert.Equal((300f, 200f), (buff.m_ttl, buff.GetRemainingTime()));

        StatusEffect other = player.GetSEMan().AddStatusEffect(SEMan.s_statusEffectSoftDeath + 1);
        // Effects with other names, and effects on characters that are not players, keep the
        // stub's 600 s.
        Assert.Equal((600f, 600f), (other.m_ttl, other.GetRemainingTime()));
        StatusEffect notPlayers = new SEMan(new Character()).AddStatusEffect(SEMan.s_statusEffectSoftDeath);
        Assert.Equal((600f, 600f), (notPlayers.m_ttl, notPlayers.GetRemainingTime()));
    }

    [Fact]
    public void ChangedSettingsReachTheLocalPlayerAtOnce()
    {
        Player player = Host.Spawn();
        player.OnDeath();
        player.PassTime(200f);
        NoSkillDrainDuration.Value = 200f;
        // 200 s after death, a 200 s duration still leaves the buff, but 199 s ends it at once.
        Assert.Equal(200f, player.m_hardDeathCooldown);
        Assert.NotNull(Buff(player));
        NoSkillDrainDuration.Value = 199f;
        Assert.Null(Buff(player));

        player.OnDeath();
        NoSkillDrainEnabled.Value = false;
        Assert.Null(Buff(player));
    }

    [Fact]
    public void ChangedSettingsWithNoLocalPlayerDoNothing()
    {
        Player player = Host.Spawn();
        player.OnDeath();
        Player.m_localPlayer = null;
        NoSkillDrainDuration.Value = 10f;
        NoSkillDrainEnabled.Value = false;
        Assert.Equal(600f, player.m_hardDeathCooldown);
        Assert.NotNull(Buff(player));
    }

    [Fact]
    public void EditsToTheConfigFileAreReloadedAfterACollection()
    {
        Player player = Host.Spawn();
        // A full collection comes first, so the reload checks below pass only if whatever watches
        // the file is still reachable afterwards.
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
        string original = File.ReadAllText(Host.ConfigFile);

        // The default -1 is written by the stub as "-1", so this replaces exactly that line.
        Edit(original.Replace("NoSkillDrainDuration = -1", "NoSkillDrainDuration = 123"));
        Assert.True(Poll(() => player.m_hardDeathCooldown == 123f && Host.Logged().Contains("Config reloaded.")));

        // The value "abc" cannot be converted to a float, so the reload fails, an error is logged
        // and the earlier 123 is kept.
        Edit(original.Replace("NoSkillDrainDuration = -1", "NoSkillDrainDuration = abc"));
        Assert.True(Poll(() => Host.Logged().Contains("There was an issue loading " + Host.ConfigFile)));
        Assert.Equal(123f, NoSkillDrainDuration.Value);

        Edit(original);
        Assert.True(Poll(() => NoSkillDrainDuration.Value == -1f));
    }

    // Reloads within a second of the last one are skipped. The file is replaced whole, as editors
    // save, so no reload reads it half written.
    private static void Edit(string text)
    {
        // The sleep of 1100 ms leaves a margin over the one-second skip window.
        Thread.Sleep(1100);
        File.WriteAllText(Host.ConfigFile + ".new", text);
        File.Move(Host.ConfigFile + ".new", Host.ConfigFile, true);
    }

    private static bool Poll(System.Func<bool> done)
    {
        // SpinUntil gives false after 5000 ms, so a missing reload fails the assert instead of
        // hanging the test.
        return SpinWait.SpinUntil(done, 5000);
    }
}
