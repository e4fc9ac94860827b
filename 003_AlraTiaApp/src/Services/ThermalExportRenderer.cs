using System.Windows.Media.Imaging;
using AlraTia.App.ViewModels;

namespace AlraTia.App.Services;

/// <summary>
/// Renders a photo's images for export: the thermal PNG, the composite JPEG and the real PNG,
/// and the pair of images placed in a report page.
/// </summary>
public static class ThermalExportRenderer
{
    public static byte[] RenderThermalPng(PhotoViewModel photo) => throw new NotImplementedException();

    public static byte[] RenderCompositeJpeg(PhotoViewModel photo, BitmapSource? reusableComposite = null) =>
        throw new NotImplementedException();

    public static byte[]? RenderRealPng(PhotoViewModel photo) => throw new NotImplementedException();

    public static ThermalReportArtifacts RenderReportArtifacts(
        PhotoViewModel photo,
        bool thermal,
        bool real,
        ReportImageEncodingOptions? encoding = null) => throw new NotImplementedException();
}
