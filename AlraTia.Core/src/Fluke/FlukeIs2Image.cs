/*
 * Holds one decoded image: a counts grid indexed [row, column], with the calibration, emissivity,
 * background and transmission needed to turn it into temperatures, plus optional visible-light
 * data.
 */
using System;

namespace AlraTia.Core.Fluke;

public sealed record FlukeVisibleFieldOfView(
    int X,
    int Y,
    int Width,
    int Height,
    int ImageWidth,
    int ImageHeight)
{
    /// <summary>
    /// The scale works out to ImageWidth/Width whatever the real size, and each offset is the
    /// rectangle centre in real pixels minus the real image centre. For example, ImageWidth 640,
    /// Width 320, X 160 and realWidth 1280 give scale 2 and an X offset of (160+160)·2−640=0.
    /// Invalid sizes or a scale ≤1 give zeros.
    /// </summary>
    public (double Scale, double OffsetX, double OffsetY) ToFlirAlignment(int realWidth, int realHeight)
    {
        if (realWidth <= 0 || realHeight <= 0 || ImageWidth <= 0
            || ImageHeight <= 0 || Width <= 0 || Height <= 0)
        {
            return (0, 0, 0);
        }

        double jpgPerThermalX = (double)realWidth / ImageWidth;
        double jpgPerThermalY = (double)realHeight / ImageHeight;
        double scale = realWidth / (Width * jpgPerThermalX);
        if (scale <= 1.0)
            return (0, 0, 0);

        double cx = (X + Width / 2.0) * jpgPerThermalX;
        double cy = (Y + Height / 2.0) * jpgPerThermalY;
        return (scale, cx - realWidth / 2.0, cy - realHeight / 2.0);
    }
}

public sealed record FlukeIs2Image(
    int Width,
    int Height,
    ushort[,] Counts,
    FlukeCalibrationCurve Calibration,
    double Emissivity,
    double BackgroundCelsius,
    double Transmission,
    DateTime? CaptureTime,
    byte[]? VisibleJpeg,
    FlukeVisibleFieldOfView? VisibleFieldOfView,
    string? SerialNumber)
{
    public double[,] ToTemperatures() => FlukeRadiometry.ToTemperatures(
        Counts,
        Calibration,
        Emissivity,
        BackgroundCelsius,
        Transmission);
}
