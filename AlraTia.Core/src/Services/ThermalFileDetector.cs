using AlraTia.Core.Fluke;

namespace AlraTia.Core.Services;

public static class ThermalFileDetector
{
    // Generously above any legitimate APP1 (a sub-64 KB metadata block)
    // yet bounds the read when a crafted `FF FF …` stream never
    // terminates on its own.
    private const int MaximumHeaderBytes = 32 * 1024 * 1024;

    public static ThermalFileKind Detect(string path)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 65536, FileOptions.SequentialScan);
        return Detect(stream);
    }

    public static ThermalFileKind Detect(Stream stream)
    {
        Span<byte> prefix = stackalloc byte[8];
        int read = stream.ReadAtLeast(prefix, prefix.Length, throwOnEndOfStream: false);
        var probe = prefix[..read];

        if (FlukeIs2Reader.IsZipContainer(probe))
        {
            return ThermalFileKind.FlukeIs2;
        }

        if (FlukeIs2Reader.IsLegacyContainer(probe))
        {
            return ThermalFileKind.FlukeIs2Legacy;
        }

        if (read < 4 || probe[0] != 0xFF || probe[1] != 0xD8)
        {
            return ThermalFileKind.Unknown;
        }

        // Read on until the header segments are complete (or a thermal
        // marker is found); segment headers are tiny, so walking the full
        // pre-scan header stays cheap while the scan body remains unread.
        using var header = new MemoryStream();
        header.Write(probe);

        var tail = new byte[64 * 1024];
        while (true)
        {
            var headerBytes = header.GetBuffer().AsSpan(0, (int)header.Length);
            var current = DetectJpegHeader(headerBytes);
            // OtherJpeg is only provisional until the header is complete, because the FLIR or
            // Fluke segment may not have been read yet.
            if (current != ThermalFileKind.OtherJpeg
                || HeaderComplete(headerBytes)
                || header.Length >= MaximumHeaderBytes)
            {
                return current;
            }

            int bytesRead = stream.Read(tail, 0, tail.Length);
            if (bytesRead == 0)
            {
                return current;
            }

            header.Write(tail.AsSpan(0, bytesRead));
        }
    }

    public static ThermalFileKind DetectJpegHeader(ReadOnlySpan<byte> jpeg)
    {
        bool flir = false;
        bool fluke = false;
        foreach (var (marker, start, length) in FlukeJpegEmbedding.JpegSegments(jpeg))
        {
            var payload = jpeg.Slice(start, length);
            if (marker == 0xE1
                && payload.StartsWith("FLIR\0"u8))
            {
                flir = true;
            }
            else if (marker == FlukeJpegEmbedding.Marker
                && FlukeJpegEmbedding.IsCarrierPayload(payload))
            {
                fluke = true;
            }
        }

        // When both are present, the FLIR APP1 takes precedence.
        if (!flir)
        {
            // A Fluke carrier without the FLIR APP1 marks an edited JPEG;
            // without either it is an ordinary JPEG.
            return fluke ? ThermalFileKind.FlukeEditedJpeg : ThermalFileKind.OtherJpeg;
        }

        return ThermalFileKind.FlirJpeg;
    }

    private static bool HeaderComplete(ReadOnlySpan<byte> jpeg)
    {
        int index = 2; // skip FF D8
        while (index < jpeg.Length)
        {
            // A byte other than FF where a marker should start means the segment chain has ended
            // or is malformed, so reading more would not help.
            if (jpeg[index] != 0xFF)
            {
                return true;
            }

            while (index < jpeg.Length && jpeg[index] == 0xFF)
            {
                index++;
            }

            if (index >= jpeg.Length)
            {
                return false;
            }

            byte marker = jpeg[index++];
            // EOI ends the image, and entropy-coded data follows SOS, so no further header
            // segments exist.
            if (marker is 0xD9 or 0xDA)
            {
                return true;
            }

            // TEM (01) and RST0–RST7 (D0–D7) markers carry no length field, so the walk moves
            // straight on to the next marker.
            if (marker is 0x01 or >= 0xD0 and <= 0xD7)
            {
                continue;
            }

            if (index + 2 > jpeg.Length)
            {
                return false;
            }

            int length = (jpeg[index] << 8) | jpeg[index + 1];
            // A length below 2 cannot cover its own field, so the walk stops instead of stepping
            // into the segment.
            if (length < 2)
            {
                return true;
            }

            // The length counts its own two bytes, so FF E1 00 10 moves index from the 00 by 16
            // onto the next marker.
            index += length;
        }

        return false;
    }
}
