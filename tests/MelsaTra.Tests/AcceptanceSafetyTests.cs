/*
 * Checks acceptance safe mode. Only the exact profile string starts a config with every trigger
 * off and an empty allowlist. Either the environment or the wire flag turns safe mode on. Safe
 * mode refuses every NativeAcceptanceEffect, while normal mode allows each one. Each effect maps
 * to its wire name.
 */
namespace MelsaTra.Tests;

public class AcceptanceSafetyTests
{
    [Fact]
    public void SafeProfileStartsWithEveryTriggerOffAndNoApps()
    {
        var config = Config.InitialForAcceptanceProfile("local-safe-operational");
        Assert.True(config.AcceptanceSafeMode);
        Assert.False(config.Enabled || config.ActionEnabled || config.VoiceInputEnabled);
        Assert.Empty(config.Allowlist);
        Assert.True(NativeAcceptanceSafetyPolicy.IsEnvironmentRequested("local-safe-operational"));
        // Any other spelling is the normal start, not safe mode.
        Assert.False(Config.InitialForAcceptanceProfile("Local-Safe-Operational").AcceptanceSafeMode);
        Assert.False(NativeAcceptanceSafetyPolicy.IsEnvironmentRequested("Local-Safe-Operational"));
    }

    [Theory]
    [InlineData(false, false, false)]
    [InlineData(true, false, true)]
    [InlineData(false, true, true)]
    public void EitherSourceTurnsSafeModeOnAndItBlocksEveryEffect(bool environment, bool wire, bool safe)
    {
        var mode = NativeAcceptanceSafetyPolicy.ResolveSafeMode(environment, wire);
        Assert.Equal(safe, mode);
        // Each row is checked against every enum value, so a newly added effect is covered without
        // a new row.
        Assert.All(Enum.GetValues<NativeAcceptanceEffect>(), effect => Assert.Equal(!safe, NativeAcceptanceSafetyPolicy.Allows(mode, effect)));
    }

    [Fact]
    public void EffectsHaveTheirWireNames()
    {
        Assert.Equal("dictation_insert", NativeAcceptanceSafetyPolicy.WireEffect(NativeAcceptanceEffect.DictationInsert));
        Assert.Equal("paste", NativeAcceptanceSafetyPolicy.WireEffect(NativeAcceptanceEffect.Paste));
    }
}
