using System.IO;

namespace AlraTia.App.Services;

/// <summary>ExifTool launch, UTF-8 metadata, encoding, and process failures.</summary>
public sealed class ExifToolException : IOException
{
    /// <summary>
    /// Derives from IOException so callers that catch IO failures also catch these; Kind lets them
    /// tell causes apart without parsing the message.
    /// </summary>
    public ExifToolException(
        ExifToolFailureKind kind,
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Kind = kind;
    }

    public ExifToolFailureKind Kind { get; }
}
