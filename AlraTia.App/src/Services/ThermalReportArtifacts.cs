/*
 * Record holding two optional report images and an optional reusable composite bitmap.
 */
using System.Windows.Media.Imaging;

namespace AlraTia.App.Services;

public sealed record ThermalReportArtifacts(
    ReportImage? ThermalImage,
    ReportImage? RealImage,
    BitmapSource? ReusableCompositeImage);
