/*
 * Represents a calibration table as touching quadratic segments that map Celsius to sensor counts,
 * and inverts that mapping. The constructor sorts and validates the segments so that each one
 * rises somewhere and neighbours meet within 0.01. CountsAt evaluates forward, and TemperatureAt
 * walks the same sorted segments to solve back for temperature.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlraTia.Core.Fluke;

public sealed record FlukeCalibrationSegment(
    double LowCelsius,
    double HighCelsius,
    double A,
    double B,
    double C)
{
    public double CountsAt(double celsius) => A + (B + C * celsius) * celsius;

    /// <summary>
    /// Narrows the segment to where the quadratic rises, cutting it at the vertex -B/(2C). For
    /// example, B=-4 and C=1 over [0,10] puts the vertex at 2, giving the range [2,10]. When C=0
    /// the full range is kept.
    /// </summary>
    internal (double Low, double High) IncreasingRange
    {
        get
        {
            double low = LowCelsius;
            double high = HighCelsius;
            if (C != 0)
            {
                double vertex = -B / (2 * C);
                if (C > 0 && vertex > low)
                    low = Math.Min(vertex, high);
                if (C < 0 && vertex < high)
                    high = Math.Max(vertex, low);
            }
            return (low, high);
        }
    }
}

public sealed class FlukeCalibrationCurve
{
    private readonly FlukeCalibrationSegment[] _segments;

    public FlukeCalibrationCurve(IEnumerable<FlukeCalibrationSegment> segments)
    {
        _segments = segments.OrderBy(segment => segment.LowCelsius).ToArray();
        if (_segments.Length == 0)
            throw new InvalidDataException("Fluke 보정표가 비어 있습니다.");

        foreach (FlukeCalibrationSegment segment in _segments)
        {
            if (!double.IsFinite(segment.LowCelsius) || !double.IsFinite(segment.HighCelsius)
                || !double.IsFinite(segment.A) || !double.IsFinite(segment.B)
                || !double.IsFinite(segment.C)
                || segment.HighCelsius <= segment.LowCelsius)
            {
                throw new InvalidDataException("Fluke 보정표 값이 올바르지 않습니다.");
            }
            (double low, double high) = segment.IncreasingRange;
            // Rejects a segment whose rising part is empty, or whose slope B+2Ct at the midpoint
            // of that part is not positive, because the inversion in TemperatureAt relies on
            // rising counts.
            if (high <= low || segment.B + 2 * segment.C * ((low + high) / 2) <= 0)
            {
                throw new InvalidDataException("Fluke 보정표가 온도에 따라 증가하지 않아 계산할 수 없습니다.");
            }
        }
        for (int i = 1; i < _segments.Length; i++)
        {
            // Both gaps and overlaps fail, because this checks only the distance between each low
            // end and the previous high end.
            if (Math.Abs(_segments[i].LowCelsius - _segments[i - 1].HighCelsius) > 0.01)
                throw new InvalidDataException("Fluke 보정표 구간이 끊겨 있습니다.");
        }
    }

    public IReadOnlyList<FlukeCalibrationSegment> Segments => _segments;

    public double LowCelsius => _segments[0].LowCelsius;

    public double HighCelsius => _segments[^1].HighCelsius;

    /// <summary>
    /// Uses the first segment whose high end reaches the temperature. Values below the table
    /// therefore extrapolate the first segment, and values above it extrapolate the last.
    /// </summary>
    public double CountsAt(double celsius)
    {
        foreach (FlukeCalibrationSegment segment in _segments)
        {
            if (celsius <= segment.HighCelsius)
                return segment.CountsAt(celsius);
        }
        return _segments[^1].CountsAt(celsius);
    }

    public double TemperatureAt(double counts)
    {
        if (!double.IsFinite(counts))
            return double.NaN;

        double? previousEnd = null;
        foreach (FlukeCalibrationSegment segment in _segments)
        {
            (double low, double high) = segment.IncreasingRange;
            double startCounts = segment.CountsAt(low);
            double endCounts = segment.CountsAt(high);
            // Counts that fall between the previous segment's end and this segment's start map to
            // this segment's low temperature. Counts below the first segment give NaN.
            if (counts < startCounts)
                return previousEnd.HasValue && counts > previousEnd.Value ? low : double.NaN;
            if (counts > endCounts)
            {
                previousEnd = endCounts;
                continue;
            }

            // Solves C·t²+B·t−c=0 as 2c/(B+√(B²+4Cc)), which also covers C=0 as c/B. For example,
            // A=0, B=10, C=0.1 and counts 110 give √144=12, so t=220/22=10. A negative
            // discriminant is treated as zero.
            double c = counts - segment.A;
            double discriminant = segment.B * segment.B + 4 * segment.C * c;
            if (discriminant < 0) discriminant = 0;
            double denominator = segment.B + Math.Sqrt(discriminant);
            if (denominator <= 0)
                continue;
            return Math.Clamp(2 * c / denominator, low, high);
        }
        // Counts above the last segment's rising end give NaN.
        return double.NaN;
    }
}

public sealed class FlukeFormatNotSupportedException : Exception
{
    public FlukeFormatNotSupportedException(string message) : base(message)
    {
    }
}
