/*
 * Classifies thermal image files by format; Unknown is the default value.
 */
namespace AlraTia.Core.Services;

public enum ThermalFileKind
{
    Unknown,
    OtherJpeg,
    FlirJpeg,
    FlukeIs2,
    FlukeIs2Legacy,
    FlukeEditedJpeg
}
