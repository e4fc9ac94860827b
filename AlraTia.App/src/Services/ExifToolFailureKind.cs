/*
 * Classifies ExifTool run failures, from a missing tool to unusable output.
 */
namespace AlraTia.App.Services;

public enum ExifToolFailureKind
{
    ToolMissing,
    StartFailed,
    Timeout,
    ExecutionFailed,
    InvalidResponse
}
