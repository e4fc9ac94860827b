/*
 * Converts between raw counts and object temperature with a model in which measured counts =
 * ετ·object counts + (1−ετ)·background counts, both taken from the calibration curve.
 */
using System.IO;

namespace AlraTia.Core.Fluke;

public static class FlukeRadiometry
{
    public static double[,] ToTemperatures(
        ushort[,] counts,
        FlukeCalibrationCurve curve,
        double emissivity,
        double backgroundCelsius,
        double transmission)
    {
        if (emissivity is not (> 0 and <= 1))
            throw new InvalidDataException("Fluke 파일의 방사율 값이 올바르지 않습니다.");
        if (transmission is not (> 0 and <= 1))
            throw new InvalidDataException("Fluke 파일의 투과율 값이 올바르지 않습니다.");
        if (!double.IsFinite(backgroundCelsius))
            throw new InvalidDataException("Fluke 파일의 배경 온도 값이 올바르지 않습니다.");

        // The background term is computed once, then each pixel is corrected. For example, ε=0.95,
        // τ=1, background counts 1000 and measured 5000 give (5000−50)/0.95 ≈ 5210.5 object
        // counts, which the curve inverts, or NaN where it has no solution.
        double emission = emissivity * transmission;
        double backgroundTerm = (1 - emission) * curve.CountsAt(backgroundCelsius);
        int height = counts.GetLength(0);
        int width = counts.GetLength(1);
        double[,] temperatures = new double[height, width];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
                temperatures[y, x] = curve.TemperatureAt((counts[y, x] - backgroundTerm) / emission);
        }
        return temperatures;
    }

    public static double CountsFor(
        double objectCelsius,
        FlukeCalibrationCurve curve,
        double emissivity,
        double backgroundCelsius,
        double transmission)
    {
        // Forward form of the same model, without the input checks that ToTemperatures makes.
        double emission = emissivity * transmission;
        return emission * curve.CountsAt(objectCelsius)
               + (1 - emission) * curve.CountsAt(backgroundCelsius);
    }
}
