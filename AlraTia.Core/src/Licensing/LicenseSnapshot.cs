/*
 * Holds a license state and display name as a record value, with optional expiry and device id.
 */
using System;
namespace AlraTia.Core.Licensing;

/// <summary>
/// Record equality compares all four values, including null optional ones.
/// </summary>
public sealed record LicenseSnapshot(
    LicenseState State,
    string       DisplayName,
    DateTimeOffset? ValidUntil = null,
    string?      DeviceId   = null);
