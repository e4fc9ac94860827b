/*
 * Sealed exception type whose only constructor passes a message through.
 */
namespace AlraTia.App.Services;

public sealed class NotThermalImageException : Exception
{
    public NotThermalImageException(string message) : base(message)
    {
    }
}
