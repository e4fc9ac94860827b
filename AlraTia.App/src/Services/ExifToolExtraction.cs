using System.Collections.Generic;
using System.Text.Json;

namespace AlraTia.App.Services;

/// <summary>메타데이터와 ExifTool이 같은 단계에서 읽은 prepared image.</summary>
/// <param name="Metadata">ExifTool JSON 원본을 잃지 않기 위한 동적 속성 사전.</param>
/// <param name="RawThermalImage">Thermal IR 또는 RawThermalImage. 없으면 null.</param>
/// <param name="EmbeddedImage">EmbeddedImage. 없으면 null.</param>
public sealed record ExifToolExtraction(
    Dictionary<string, JsonElement> Metadata,
    byte[]? RawThermalImage,
    byte[]? EmbeddedImage);
