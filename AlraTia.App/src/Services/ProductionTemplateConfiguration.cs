/*
 * Holds compile-time template settings: a flag set to true and a Base64 string named as the
 * signing public key.
 */
namespace AlraTia.App.Services;

internal static class ProductionTemplateConfiguration
{
    internal const bool Configured = true;

    internal const string SigningPublicKeySpkiBase64 =
       "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEM9mHj79gkvRnX5oo/cPrpKPIH+Vsok/YvAJjHr/qNh3kuTpQTZbddePoIjXrY4hH0+Qj6XOLxhzT2wcZA/HIkQ==";
}
