namespace MelleRel.Licensing;

/// <summary>A refusal by the licence service, or a local one, carrying its error code.</summary>
public sealed class LicenseApiException : Exception
{
    public LicenseApiException(string code) : base($"License request refused: {code}") => Code = code;

    public string Code { get; }
}
