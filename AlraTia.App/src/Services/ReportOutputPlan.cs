/*
 * Plans where a report and its copied images are written, and refuses any destination that would
 * overwrite a source photo, a protected path, or a photo folder. Create resolves full paths and
 * builds a ProtectedInputs set of paths, identity strings and (folder identity, upper-case name)
 * slots. It then picks the image folder and numbers each destination. PrepareDestination must run
 * before TemporaryReportPath, TemporaryImagePath or the Commit methods: a folder missing at Create
 * keeps a null identity until then, and VerifiedFolder rejects a null expectation. Each commit
 * checks the folder identity again, then moves the temporary file into place.
 * RemoveEmptyImageFolder undoes only a folder created here.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace AlraTia.App.Services;

public sealed class ReportOutputPlan
{
    /// <summary>
    /// User-facing messages, used as IOException text for the three conflict kinds.
    /// </summary>
    private const string ReportConflict = "보고서 저장 경로가 입력 파일 또는 양식과 겹칩니다. 다른 저장 위치를 선택해주세요.";
    private const string ImageConflict = "입력 사진과 저장 경로가 겹칩니다. 다른 저장 위치를 선택해주세요.";
    private const string CommitConflict = "현재 입력 파일은 덮어쓸 수 없습니다.";
    private readonly ProtectedInputs _inputs;
    /// <summary>
    /// A null identity means the folder did not exist at Create; PrepareDestination fills it in.
    /// </summary>
    private string? _reportFolderIdentity, _imageFolderIdentity;
    /// <summary>
    /// Set only by PrepareDestination; it gates RemoveEmptyImageFolder.
    /// </summary>
    private bool _createdImageFolder;

    public const string LockedReportMessage =
        "같은 이름의 Word 보고서가 열려 있거나 읽기 전용이라 덮어쓸 수 없습니다. Word에서 보고서를 닫은 뒤 다시 저장해주세요.";

    public string ReportPath { get; }
    public string ImageFolder { get; }
    public IReadOnlyList<string> ImagePaths { get; }

    private ReportOutputPlan(string reportPath, string imageFolder,
        IReadOnlyList<string> imagePaths, ProtectedInputs inputs,
        string? reportFolderIdentity, string? imageFolderIdentity)
    {
        ReportPath = reportPath; ImageFolder = imageFolder;
        ImagePaths = imagePaths; _inputs = inputs;
        _reportFolderIdentity = reportFolderIdentity;
        _imageFolderIdentity = imageFolderIdentity;
    }

    /// <summary>
    /// Passes a null delegate, so identities come from OutputFileIdentity and Windows folder
    /// handles are used.
    /// </summary>
    public static ReportOutputPlan Create(string requestedReportPath,
        IReadOnlyList<string> sourcePaths, IEnumerable<string>? additionalProtectedPaths = null) =>
        Create(requestedReportPath, sourcePaths, additionalProtectedPaths, null);

    /// <summary>
    /// A non-null identify delegate replaces every identity read and turns off Windows handle
    /// opening in ProtectedInputs.
    /// </summary>
    internal static ReportOutputPlan Create(string requestedReportPath,
        IReadOnlyList<string> sourcePaths, IEnumerable<string>? additionalProtectedPaths,
        Func<string, bool, string?>? identify)
    {
        string reportPath = Path.GetFullPath(requestedReportPath);
        string reportFolder = Path.GetDirectoryName(reportPath)!;
        string reportName = Path.GetFileNameWithoutExtension(reportPath);
        var inputs = new ProtectedInputs(
            sourcePaths.Select(Path.GetFullPath).ToArray(), additionalProtectedPaths, identify);
        // Null when the folder does not exist yet; Conflicts then skips the slot test.
        string? reportFolderIdentity = inputs.Identify(reportFolder, true);
        if (inputs.Conflicts(reportPath, reportFolderIdentity, out _))
            throw new IOException(ReportConflict);

        // Keep the image folder name from the report stem.
        string imageName = reportName + "_열화상 이미지";
        string imageFolder = Path.Combine(reportFolder, imageName);
        string? imageIdentity = inputs.Identify(imageFolder, true);
        var checkedFolders = new HashSet<string>(StringComparer.Ordinal);
        // If the chosen folder is a source photo folder, the same name is nested inside it:
        // "X\A_열화상 이미지" becomes "X\A_열화상 이미지\A_열화상 이미지". Meeting an identity a second time stops
        // the loop with an error instead of repeating it.
        while (inputs.IsPhotoFolder(imageFolder, imageIdentity))
        {
            if (imageIdentity != null && !checkedFolders.Add(imageIdentity))
                throw new IOException(ImageConflict);
            imageFolder = Path.Combine(imageFolder, imageName);
            imageIdentity = inputs.Identify(imageFolder, true);
        }

        // Tags have at least three digits: 12 sources give "001" to "012", and 1234 sources give
        // width 4, "0001" to "1234".
        int width = Math.Max(3, sourcePaths.Count.ToString(CultureInfo.InvariantCulture).Length);
        int order = 0;
        var destinations = new List<string>(sourcePaths.Count);
        foreach (string source in sourcePaths)
        {
            string basename = Sanitize(Path.GetFileNameWithoutExtension(source));
            // Removes stacked earlier tags at both ends. For example "수정001_수정002_IR_0005_편집_2"
            // loses "수정001_수정002_" here and "_편집_2" below, leaving "IR_0005".
            basename = Regex.Replace(basename, "^(?:수정[0-9]+_)+", string.Empty,
                                     RegexOptions.CultureInvariant);
            basename = Regex.Replace(basename, @"(?:_편집(?:_\d+)?)+$", string.Empty,
                                     RegexOptions.CultureInvariant).TrimEnd(' ', '_');
            // Fallback when stripping leaves nothing.
            if (string.IsNullOrWhiteSpace(basename)) basename = "열화상";
            string tag = (++order).ToString("D" + width, CultureInfo.InvariantCulture);
            // Every destination gets a .JPG extension, whatever the source extension was.
            string destination = Path.GetFullPath(Path.Combine(
                imageFolder, $"수정{tag}_{basename}.JPG"));
            // With no folder identity yet, only a text path match is possible; otherwise slots and
            // file identities are checked too.
            if (imageIdentity == null
                ? inputs.MatchesPath(destination)
                : inputs.Conflicts(destination, imageIdentity, out _))
                throw new IOException(ImageConflict);
            destinations.Add(destination);
        }
        return new ReportOutputPlan(reportPath, imageFolder, destinations,
                                    inputs, reportFolderIdentity, imageIdentity);
    }

    /// <summary>
    /// A missing file counts as replaceable. An existing one must open for exclusive read/write,
    /// and a sharing lock or access denial returns false. Other exceptions propagate.
    /// </summary>
    public static bool IsReportReplaceable(string reportPath)
    {
        if (!File.Exists(reportPath)) return true;
        try
        {
            using var handle = new FileStream(reportPath, FileMode.Open,
                                              FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The order matters. The report folder is created first so that the conflict check can use its
    /// real identity. The lock test follows, then the image folder. Last, a probe file proves the
    /// folder is writable and is deleted even on failure.
    /// </summary>
    public void PrepareDestination()
    {
        string? reportFolder = Path.GetDirectoryName(ReportPath)!;
        // Throws if an existing folder no longer has the identity recorded at Create.
        _reportFolderIdentity = PrepareFolder(reportFolder, _reportFolderIdentity,
                                             ReportConflict, out _);
        if (_inputs.Conflicts(ReportPath, _reportFolderIdentity!, out _))
            throw new IOException(ReportConflict);
        if (!IsReportReplaceable(ReportPath))
            throw new IOException(LockedReportMessage);
        _imageFolderIdentity = PrepareFolder(
            ImageFolder, _imageFolderIdentity, ImageConflict, out bool imageCreated);
        // A newly created folder is tested again, since its identity is only known now.
        if (_inputs.IsPhotoFolder(ImageFolder, _imageFolderIdentity!))
            throw new IOException(ImageConflict);
        // Or-assignment keeps the flag from an earlier call that created the folder.
        _createdImageFolder |= imageCreated;
        string probe = TemporaryPath(ImageFolder, ".write-test-", _imageFolderIdentity!);
        try
        {
            using var stream = new FileStream(
                probe, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            stream.WriteByte(0);
        }
        finally { TryDeleteFile(probe); }
    }

    /// <summary>
    /// Failures are logged, never thrown.
    /// </summary>
    public void RemoveEmptyImageFolder()
    {
        try
        {
            // Only the folder this run actually created may be removed. Never
            // traverse a reparse point out of the selected report namespace.
            if (_createdImageFolder && _imageFolderIdentity != null &&
                _inputs.Identify(ImageFolder, true) == _imageFolderIdentity &&
                !File.GetAttributes(ImageFolder).HasFlag(FileAttributes.ReparsePoint) &&
                !Directory.EnumerateFileSystemEntries(ImageFolder).Any())
                Directory.Delete(ImageFolder);
        }
        catch (Exception ex) { AppLog.Write(ex, "빈 이미지 저장 폴더 정리 실패"); }
    }

    /// <summary>
    /// The name is "&lt;report file name&gt;.tmp-" plus 32 hex digits, built in the verified report
    /// folder so CommitFile's same-folder check passes.
    /// </summary>
    internal string TemporaryReportPath() =>
        TemporaryPath(Path.GetDirectoryName(ReportPath)!,
                      Path.GetFileName(ReportPath) + ".tmp-", _reportFolderIdentity!);

    /// <summary>
    /// The index must be valid for ImagePaths; the temporary file sits beside its destination.
    /// </summary>
    internal string TemporaryImagePath(int index) =>
        TemporaryPath(ImageFolder, Path.GetFileName(ImagePaths[index]) + ".tmp-",
                      _imageFolderIdentity!);

    public void CommitReport(string temporary) =>
        CommitFile(temporary, ReportPath, _reportFolderIdentity!, false);

    public void CommitImage(string temporary, int index) =>
        CommitFile(temporary, ImagePaths[index], _imageFolderIdentity!, true);

    private string TemporaryPath(string folder, string prefix, string expectedFolder)
    {
        using SafeFileHandle? handle = _inputs.OpenWindowsFolder(folder);
        string real = VerifiedFolder(folder, expectedFolder, handle);
        return Path.Combine(real, prefix + Guid.NewGuid().ToString("N"));
    }

    private void CommitFile(string temporary, string destination,
                            string expectedFolder, bool image)
    {
        string folder = Path.GetDirectoryName(destination)!;
        using SafeFileHandle? handle = _inputs.OpenWindowsFolder(folder);
        string real = VerifiedFolder(folder, expectedFolder, handle);
        // The temporary file must live in a folder with the expected identity; one elsewhere is
        // rejected.
        string temporaryFolder = Path.GetDirectoryName(Path.GetFullPath(temporary))!;
        // A checked directory handle pins folder after this string check; the
        // protected target is still resolved as inside that exact container.
        if (_inputs.Identify(temporaryFolder, true) != expectedFolder)
            throw new IOException(CommitConflict);
        string final = Path.Combine(real, Path.GetFileName(destination));
        // Image commits also refuse a folder that has turned into a photo folder since planning.
        if ((image && _inputs.IsPhotoFolder(folder, expectedFolder)) ||
            _inputs.Conflicts(final, expectedFolder, out bool exists))
            throw new IOException(CommitConflict);

        // overwrite is true only when the identity read found an existing target. A file appearing
        // after that check makes Move throw instead of being replaced.
        File.Move(Path.Combine(real, Path.GetFileName(temporary)), final, overwrite: exists);
    }

    /// <summary>
    /// Returns the folder to write into. The path itself comes back when there is no handle. With a
    /// handle, the handle's canonical path comes back after re-checking that it has the same
    /// identity. A missing folder throws DirectoryNotFoundException, and a changed identity throws
    /// IOException.
    /// </summary>
    private string VerifiedFolder(string folder, string expected,
                                  SafeFileHandle? handle)
    {
        string? current = handle == null ? _inputs.Identify(folder, true)
                                         : OutputFileIdentity.ReadWindows(handle, true);
        if (current == null) throw new DirectoryNotFoundException();
        if (current != expected)
            throw new IOException(CommitConflict);
        if (handle == null) return folder;
        // The handle, not the mutable display path, is committed to. Verify
        // that its current canonical path still resolves to the tested container.
        string real = OutputFileIdentity.GetWindowsPath(handle);
        if (_inputs.Identify(real, true) != current)
            throw new IOException(CommitConflict);
        return real;
    }

    /// <summary>
    /// Three cases arise. If the folder is expected but now missing, the null identity mismatches
    /// and throws. If it is unexpected but now present, its identity is returned with created
    /// false. If it is absent, it is created and its identity read again.
    /// </summary>
    private string PrepareFolder(string path, string? expected, string failureMessage,
                                 out bool created)
    {
        string? identity = _inputs.Identify(path, true);
        if (expected != null && identity != expected) throw new IOException(failureMessage);
        created = identity == null;
        if (!created) return identity!;
        Directory.CreateDirectory(path);
        return _inputs.Identify(path, true) ?? throw new DirectoryNotFoundException();
    }

    public static void TryDeleteFile(string? path)
    {
        // Null is a no-op, and delete errors are only logged.
        if (path == null) return;
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) { AppLog.Write(ex, "임시 저장 파일 정리 실패"); }
    }

    /// <summary>
    /// Replaces the platform's invalid characters, the Windows reserved set, and control characters
    /// with '_', then trims spaces and dots. For example "a:b." becomes "a_b", and an all-invalid
    /// name falls back to "열화상".
    /// </summary>
    private static string Sanitize(string value)
    {
        char[] invalid = Path.GetInvalidFileNameChars()
            .Concat("<>:\"/\\|?*").Distinct().ToArray();
        foreach (char c in invalid) value = value.Replace(c, '_');
        value = new string(value.Select(c => char.IsControl(c) ? '_' : c).ToArray());
        string clean = value.Trim(' ', '.');
        return string.IsNullOrWhiteSpace(clean) ? "열화상" : clean;
    }

    /// <summary>
    /// Holds what must not be overwritten. Paths are compared case-insensitively after Windows
    /// normalization. File identities catch other spellings of the same file. Slots catch a file
    /// name inside a known folder, even before that file exists.
    /// </summary>
    private sealed class ProtectedInputs
    {
        private readonly Func<string, bool, string?>? _identify;
        private readonly HashSet<string> _paths =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _fileIdentities = new(StringComparer.Ordinal);
        private readonly HashSet<(string Folder, string Name)> _slots = new();
        private readonly HashSet<string> _photoFolders =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _photoFolderIdentities = new(StringComparer.Ordinal);

        internal ProtectedInputs(string[] photos, IEnumerable<string>? additionalPaths,
                                 Func<string, bool, string?>? identify)
        {
            _identify = identify;
            var folders = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            foreach (string photo in photos)
            {
                string folder = Path.GetDirectoryName(photo)!;
                // Only photo folders are recorded as photo folders; additional protected paths
                // guard their own files but not their folders.
                if (_photoFolders.Add(folder))
                {
                    string? folderIdentity = FolderIdentity(folder, folders);
                    if (folderIdentity != null) _photoFolderIdentities.Add(folderIdentity);
                }
            }
            // Blank additional paths are skipped, and the _paths.Add filter drops duplicates by
            // comparison path.
            foreach (string path in (additionalPaths == null
                        ? photos : photos.Concat(
                            additionalPaths.Where(path => !string.IsNullOrWhiteSpace(path))
                                           .Select(Path.GetFullPath)))
                    .Where(path => _paths.Add(PathForComparison(path))))
            {
                // A case-insensitive existing path can still point at a distinct
                // Windows file. Treat an unreadable ambiguity as not a match.
                if (Identify(path, false) is { } identity) _fileIdentities.Add(identity);
                string? folderIdentity = FolderIdentity(Path.GetDirectoryName(path)!, folders);
                if (folderIdentity != null)
                    _slots.Add((folderIdentity, Path.GetFileName(path).ToUpperInvariant()));
            }
        }

        internal string? Identify(string path, bool directory)
        {
            return _identify != null ? _identify(path, directory)
                                     : OutputFileIdentity.Read(path, directory);
        }

        /// <summary>
        /// Returns null when a test delegate is injected or when not on Windows.
        /// </summary>
        internal SafeFileHandle? OpenWindowsFolder(string path)
        {
            return _identify != null || !OperatingSystem.IsWindows()
                ? null : OutputFileIdentity.OpenWindowsFolder(path);
        }

        internal bool IsPhotoFolder(string path, string? identity)
        {
            return _photoFolders.Contains(path) ||
                   (identity != null && _photoFolderIdentities.Contains(identity));
        }

        private static string PathForComparison(string path)
        {
            return OperatingSystem.IsWindows() ? OutputFileIdentity.PathForWindows(path) : path;
        }

        internal bool MatchesPath(string path) => _paths.Contains(PathForComparison(path));

        /// <summary>
        /// Reports a conflict on a text path match, a protected name inside the same folder
        /// identity, or the identity of a protected file. exists tells the caller whether the
        /// target is already present.
        /// </summary>
        internal bool Conflicts(string path, string? parentIdentity, out bool exists)
        {
            string? identity = Identify(path, false);
            exists = identity != null;
            return MatchesPath(path) ||
                (parentIdentity != null && _slots.Contains(
                    (parentIdentity, Path.GetFileName(path).ToUpperInvariant()))) ||
                (identity != null && _fileIdentities.Contains(identity));
        }

        /// <summary>
        /// Identifies each folder once per constructor call, caching nulls too.
        /// </summary>
        private string? FolderIdentity(string folder,
                                       Dictionary<string, string?> cache)
        {
            return cache.TryGetValue(folder, out string? identity) ? identity
                : cache[folder] = Identify(folder, true);
        }
    }
}
