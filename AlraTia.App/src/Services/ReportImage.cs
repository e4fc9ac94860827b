/*
 * Pairs encoded image bytes with their format, and maps that format to a MIME content type and a
 * file extension, throwing for any other format.
 */
namespace AlraTia.App.Services;

public sealed record ReportImage(byte[] Bytes, ReportImageFormat Format)
{
    public string ContentType => Format switch
    {
        ReportImageFormat.Png => "image/png",
        ReportImageFormat.Jpeg => "image/jpeg",
        _ => throw new ArgumentOutOfRangeException(nameof(Format))
    };

    public string Extension => Format switch
    {
        ReportImageFormat.Png => ".png",
        ReportImageFormat.Jpeg => ".jpg",
        _ => throw new ArgumentOutOfRangeException(nameof(Format))
    };
}
