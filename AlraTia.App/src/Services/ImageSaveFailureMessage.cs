/*
 * Maps an exception from saving an image to a Korean message telling the user what to do. It
 * checks sharing or lock conflicts first, then a full disk, access denial and missing paths, and
 * otherwise gives a generic message with the exception text.
 */
using System.IO;

namespace AlraTia.App.Services;

/// <summary>
/// 이미지 저장 실패를 사용자 행동이 가능한 메시지로 변환합니다.
/// </summary>
public static class ImageSaveFailureMessage
{
    public static string FromException(Exception exception)
    {
        const int ERROR_SHARING_VIOLATION = 32;
        const int ERROR_LOCK_VIOLATION = 33;
        const int ERROR_HANDLE_DISK_FULL = 39;
        const int ERROR_ACCESS_DENIED = 5;
        const int ERROR_FILE_NOT_FOUND = 2;
        const int ERROR_PATH_NOT_FOUND = 3;
        const int ERROR_DISK_FULL = 112;

        uint hResult = (uint)exception.HResult;
        // Only HRESULTs with the Win32 prefix 0x8007 yield a code, taken from the low 16 bits, so
        // 0x80070020 gives 32. Any other HRESULT gives 0 and leaves only the type checks.
        int win32 = (hResult & 0xFFFF0000u) == 0x80070000u ? (int)(hResult & 0xFFFFu) : 0;

        if (win32 is ERROR_SHARING_VIOLATION or ERROR_LOCK_VIOLATION)
        {
            return "파일이 다른 프로그램에서 열려 있습니다. 파일을 닫고 다시 저장해주세요.";
        }

        if (win32 is ERROR_DISK_FULL or ERROR_HANDLE_DISK_FULL)
        {
            return "디스크 공간이 부족합니다. 여유 공간을 확보한 뒤 다시 저장해주세요.";
        }

        if (exception is UnauthorizedAccessException || win32 == ERROR_ACCESS_DENIED)
        {
            return "파일을 저장할 권한이 없습니다. 파일이 다른 프로그램에서 열려 있다면 닫고, 저장 폴더의 권한을 확인해주세요.";
        }

        if (exception is FileNotFoundException or DirectoryNotFoundException or DriveNotFoundException ||
            win32 is ERROR_FILE_NOT_FOUND or ERROR_PATH_NOT_FOUND)
        {
            return "파일이나 폴더를 찾을 수 없습니다. 원본 파일과 저장 위치를 확인해주세요.";
        }

        return $"이미지를 저장하지 못했습니다. 원본 파일과 저장 위치를 확인한 뒤 다시 시도해주세요. ({exception.Message})";
    }
}
