/*
 * Holds a fixed, read-only catalogue of four licence plans, each with a segment, a term in months
 * and an AmountKrw price; TryGet matches an id exactly and case-sensitively, returning false with
 * a null plan when none matches.
 */
using System.Diagnostics.CodeAnalysis;

namespace MelleRel.Licensing;

public sealed record LicensePlan(string Id, string Segment, int TermMonths, int AmountKrw);

public static class LicensePlans
{
    public static IReadOnlyList<LicensePlan> All { get; } = Array.AsReadOnly(new LicensePlan[]
    {
        new("personal_quarterly", "personal", 3, 22_000),
        new("personal_annual", "personal", 12, 77_000),
        new("enterprise_quarterly", "enterprise", 3, 66_000),
        new("enterprise_annual", "enterprise", 12, 220_000),
    });

    public static bool TryGet(string id, [NotNullWhen(true)] out LicensePlan? plan)
    {
        plan = All.FirstOrDefault(candidate => string.Equals(candidate.Id, id, StringComparison.Ordinal));
        return plan is not null;
    }
}
