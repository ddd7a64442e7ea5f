/*
 * Drives LicenseEvaluator.Evaluate with a fixed current time and payloads built by License, then
 * checks the resulting mode, whether selling is allowed, the days left and the message. Each case
 * changes one input: no licence with or without a local trial start, a recorded time ahead of now,
 * a foreign fingerprint, a blocked state, or an expiry a little over two days away.
 */
using Lanverex.Licensing;

namespace Lanverex.Licensing.Tests;

public class LicenseEvaluatorTests
{
    private static readonly DateTime Now = new(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Builds an active subscription for fingerprint PC-1, issued 30 days before Now and expiring
    /// 100 days after it unless told otherwise.
    /// </summary>
    private static LicensePayload License(LicenseState state = LicenseState.Active, string fingerprint = "PC-1",
        DateTime? expires = null) => new()
    {
        LicenseId = Guid.NewGuid(), Kind = LicenseKind.Subscription, State = state, Customer = "Tienda",
        Fingerprint = fingerprint, Modules = [], Terminals = new TerminalLimits(), IssuedUtc = Now.AddDays(-30),
        ExpiresUtc = expires ?? Now.AddDays(100), Channel = LicenseChannel.Direct,
    };

    /// <summary>
    /// The row with 3 days used and 12 left implies a 15-day trial; at 15 days in, 0 days remain
    /// and selling stops.
    /// </summary>
    [Theory]
    [InlineData(null, LicenseMode.None, false, null)]
    [InlineData(3, LicenseMode.Demo, true, 12)]
    [InlineData(15, LicenseMode.Expired, false, 0)]
    public void Without_a_licence_only_the_local_trial_sells_until_it_ends(int? demoStartedDaysAgo,
        LicenseMode mode, bool canSell, int? daysLeft)
    {
        var e = LicenseEvaluator.Evaluate(null, "PC-1", Now, Now, demoStartedDaysAgo is { } d ? Now.AddDays(-d) : null);

        Assert.Equal((mode, canSell, daysLeft), (e.Mode, e.CanSell, e.DaysLeft));
    }

    [Fact]
    public void A_clock_set_back_past_the_tolerance_blocks_even_a_valid_licence()
    {
        var e = LicenseEvaluator.Evaluate(License(), "PC-1", Now, Now.AddHours(49), null);

        Assert.Equal((LicenseMode.ClockTampered, false), (e.Mode, e.CanSell));
    }

    [Fact]
    public void A_licence_for_another_machine_does_not_sell()
    {
        // The licence is also suspended, so WrongMachine is expected to take precedence over the
        // state; the lowercase machine id alone does not cause it, as the next test shows with
        // PC-1 against pc-1.
        var e = LicenseEvaluator.Evaluate(License(LicenseState.Suspended, "PC-2"), "pc-1", Now, Now, null);

        Assert.Equal((LicenseMode.WrongMachine, false), (e.Mode, e.CanSell));
    }

    [Theory]
    [InlineData(LicenseState.Suspended, LicenseMode.Suspended)]
    [InlineData(LicenseState.Revoked, LicenseMode.Revoked)]
    public void A_suspended_or_revoked_licence_does_not_sell(LicenseState state, LicenseMode mode)
    {
        var e = LicenseEvaluator.Evaluate(License(state), "pc-1", Now, Now, null);

        Assert.Equal((mode, false), (e.Mode, e.CanSell));
    }

    [Fact]
    public void A_licence_near_its_end_warns_and_still_sells()
    {
        // Two days and one hour left reads as 3, so a part day counts as a whole one.
        var e = LicenseEvaluator.Evaluate(License(expires: Now.AddDays(2).AddHours(1)), "PC-1", Now, Now, null);

        Assert.Equal((LicenseMode.Licensed, true, 3), (e.Mode, e.CanSell, e.DaysLeft));
        Assert.Contains("quedan 3", e.Message);
    }
}
