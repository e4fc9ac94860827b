/*
 * Runs an external ExifTool executable as a child process to get one photo's metadata and its
 * RawThermalImage and EmbeddedImage bytes. ReadAsync sends two commands through standard input in
 * a single run. ParseExtraction then splits the output into two JSON documents, takes the single
 * photo object from each and decodes the base64 image tags. RunAsync owns the process: it checks
 * the tool files, limits concurrent runs through a shared static semaphore, reads both output
 * streams under size caps, and kills the process on timeout, cancellation and every exit from the
 * method. CheckAvailabilityAsync uses the same path to query the version.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace AlraTia.App.Services;

public sealed class ExifToolExtractionReader
{
    /// <summary>
    /// Cap on characters read from standard output, 32 × 1024 × 1024 = 33,554,432; standard error
    /// gets its own 1 MiB cap in RunAsync.
    /// </summary>
    private const int MaximumOutputCharacters = 32 * 1024 * 1024;
    /// <summary>
    /// Static, so every instance shares it and at most four tool processes run at once.
    /// </summary>
    private static readonly SemaphoreSlim ProcessGate = new(4);
    private readonly string _executablePath;
    /// <summary>
    /// Arguments placed before each call's own arguments; the constructor copies them into an
    /// array.
    /// </summary>
    private readonly string[] _prefixArguments;
    private readonly TimeSpan _timeout;

    public ExifToolExtractionReader(
        string executablePath,
        IReadOnlyList<string>? prefixArguments = null,
        TimeSpan? timeout = null)
    {
        _executablePath = executablePath;
        _prefixArguments = prefixArguments?.ToArray() ?? [];
        // Defaults to 60 seconds; zero or negative values are rejected, including an explicit
        // TimeSpan.Zero.
        _timeout = timeout ?? TimeSpan.FromSeconds(60);
        if (_timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
    }

    /// <summary>
    /// Only checks that the file exists; RunAsync makes a further check on the tool's files before
    /// starting it.
    /// </summary>
    public bool IsAvailable => File.Exists(_executablePath);

    public async Task CheckAvailabilityAsync(CancellationToken cancellationToken = default)
    {
        var version = await RunAsync(["-ver"], cancellationToken).ConfigureAwait(false);
        // The trimmed output must be an invariant-culture decimal with no sign or separators, and
        // above zero: "12.76" passes, while empty output or "-1" throws InvalidResponse.
        if (!double.TryParse(
            version.Trim(),
            NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out var numericVersion) || numericVersion <= 0)
        {
            throw new ExifToolException(
                ExifToolFailureKind.InvalidResponse,
                "사진 분석 도구의 버전을 확인하지 못했습니다. Tools 폴더의 ExifTool을 확인해주세요.");
        }
    }

    public async Task<ExifToolExtraction> ReadAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(path);
        // Arguments go over standard input one per line, so a carriage return or line feed in the
        // path would split it into extra arguments.
        if (fullPath.IndexOfAny(['\r', '\n']) >= 0)
        {
            throw new ExifToolException(
                ExifToolFailureKind.InvalidResponse,
                "사진 경로에 줄바꿈 문자가 있어 분석할 수 없습니다.");
        }

        // Two commands in one run, separated by -execute: the first returns the full metadata as
        // JSON, the second only the two image tags in binary form, and their JSON arrives one
        // after the other. The final newline ends the last argument line.
        var input = string.Join('\n',
            "-charset",
            "filename=UTF8",
            "-json",
            fullPath,
            "-execute",
            "-charset",
            "filename=UTF8",
            "-json",
            "-b",
            "-RawThermalImage",
            "-EmbeddedImage",
            fullPath) + "\n";
        // "-@ -" makes the tool read its argument list from standard input.
        var rawOutput = await RunAsync(["-@", "-"], cancellationToken, input).ConfigureAwait(false);
        // A cancellation that arrives after the run finished still stops the call before parsing.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            return ParseExtraction(rawOutput);
        }
        catch (Exception exception) when (exception is JsonException or FormatException)
        {
            throw new ExifToolException(
                ExifToolFailureKind.InvalidResponse,
                "사진 분석 도구의 응답을 읽지 못했습니다. 파일별 상세 정보를 확인해주세요.",
                exception);
        }
    }

    private static ExifToolExtraction ParseExtraction(string output)
    {
        // Parsed strictly so the metadata and embedded-image
        // documents remain distinct.
        var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(output),
            new JsonReaderOptions { AllowMultipleValues = true });
        // AllowMultipleValues lets one reader walk the two top-level arrays in turn; each Read
        // moves to the next value's start token and ParseValue consumes that whole value.
        if (!reader.Read()) throw new JsonException("Missing metadata response.");
        using var metadataDocument = JsonDocument.ParseValue(ref reader);
        if (!reader.Read()) throw new JsonException("Missing image response.");
        using var imageDocument = JsonDocument.ParseValue(ref reader);
        // A third value means the output does not match the two commands sent.
        if (reader.Read()) throw new JsonException("Unexpected trailing response.");
        var metadata = SingleObject(metadataDocument);
        var images = SingleObject(imageDocument);
        // Values are cloned because both documents are disposed when this method returns; tag
        // lookups in the dictionary ignore case.
        return new ExifToolExtraction(
            metadata.EnumerateObject()
                .ToDictionary(property => property.Name, property => property.Value.Clone(), StringComparer.OrdinalIgnoreCase),
            BinaryValue(images, "RawThermalImage"),
            BinaryValue(images, "EmbeddedImage"));
    }

    /// <summary>
    /// Expects an array holding exactly one object, one per file; anything else, including an empty
    /// array, throws JsonException, which ReadAsync turns into InvalidResponse.
    /// </summary>
    private static JsonElement SingleObject(JsonDocument document)
    {
        if (document.RootElement.ValueKind != JsonValueKind.Array ||
            document.RootElement.GetArrayLength() != 1 ||
            document.RootElement[0].ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("Expected metadata for exactly one photo.");
        }

        var element = document.RootElement[0];
        // An element carrying an "Error" property is treated as a failure
        // rather than as metadata.
        if (element.TryGetProperty("Error", out var error))
        {
            // The error value's text becomes the exception message.
            throw new JsonException(error.ToString());
        }
        return element;
    }

    /// <summary>
    /// Returns an empty array when the tag is absent or an empty string, so callers check Length
    /// rather than null.
    /// </summary>
    private static byte[] BinaryValue(JsonElement source, string tag)
    {
        if (!source.TryGetProperty(tag, out var value))
        {
            return [];
        }
        if (value.ValueKind != JsonValueKind.String)
        {
            throw new JsonException("Invalid binary tag: " + tag);
        }
        var text = value.GetString() ?? string.Empty;
        if (text.Length == 0)
        {
            return [];
        }
        if (!text.StartsWith("base64:", StringComparison.Ordinal))
        {
            throw new JsonException("Image tag was not base64 encoded: " + tag);
        }
        // Skips the seven characters of "base64:"; for "base64:AAEC" this decodes "AAEC" into
        // bytes 0, 1, 2, and malformed base64 raises FormatException.
        return Convert.FromBase64String(text[7..]);
    }

    private async Task<string> RunAsync(
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken,
        string? standardInput = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsAvailable)
        {
            throw new ExifToolException(
                ExifToolFailureKind.ToolMissing,
                "exiftool.exe를 찾지 못했습니다. 실행 폴더의 Tools 폴더를 확인해주세요.");
        }
        // When the executable is named exiftool.exe, perl.exe must also exist in the
        // exiftool_files folder beside it, otherwise the run fails as ToolMissing before starting.
        if (string.Equals(Path.GetFileName(_executablePath), "exiftool.exe", StringComparison.OrdinalIgnoreCase)
            && !File.Exists(Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(_executablePath))!,
                "exiftool_files",
                "perl.exe")))
        {
            throw new ExifToolException(
                ExifToolFailureKind.ToolMissing,
                "사진 분석 도구의 일부(Tools 폴더 안의 exiftool_files 폴더)가 없습니다. 받은 ZIP 전체를 새 폴더에 다시 풀어 주세요.");
        }

        // Waiting for a slot honours cancellation; the slot is released only after the process has
        // been killed and waited on.
        await ProcessGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var process = new Process();
            var info = new ProcessStartInfo(_executablePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                RedirectStandardInput = standardInput is not null,
            };
            if (standardInput is not null)
            {
                // No byte order mark, so the first argument line does not start with extra bytes.
                info.StandardInputEncoding = new UTF8Encoding(false);
            }
            foreach (var argument in _prefixArguments)
            {
                info.ArgumentList.Add(argument);
            }
            foreach (var argument in arguments)
            {
                info.ArgumentList.Add(argument);
            }
            process.StartInfo = info;
            try
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!process.Start())
                {
                    throw new InvalidOperationException("Process.Start returned false.");
                }
            }
            catch (Exception exception) when (exception is InvalidOperationException
                or System.ComponentModel.Win32Exception or UnauthorizedAccessException)
            {
                throw new ExifToolException(
                    ExifToolFailureKind.StartFailed,
                    "사진 분석 도구를 실행하지 못했습니다. ExifTool 파일의 실행 권한과 차단 상태를 확인해주세요.",
                    exception);
            }

            // The timeout starts only once the process is running, so time spent waiting on the
            // semaphore is not counted. Either source cancels the linked token, and the
            // registration then kills the process tree.
            using var timeout = new CancellationTokenSource(_timeout);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            using var registration = linked.Token.Register(() => Kill(process));
            Task<string> standardOutputTask;
            Task<string> standardErrorTask;
            try
            {
                // Both output streams start draining before standard input is written, so the
                // child cannot block on a full output pipe while this method is still writing its
                // input.
                standardOutputTask = ReadBoundedAsync(
                    process.StandardOutput,
                    MaximumOutputCharacters,
                    linked.Token,
                    () => Kill(process));
                standardErrorTask = ReadBoundedAsync(
                    process.StandardError,
                    1024 * 1024,
                    linked.Token,
                    () => Kill(process));
                if (standardInput is not null)
                {
                    await WriteInputAsync(process, standardInput, linked.Token).ConfigureAwait(false);
                }
                await Task.WhenAll(standardOutputTask, standardErrorTask,
                    process.WaitForExitAsync(linked.Token)).ConfigureAwait(false);
                // A cancellation raised while the tasks were finishing still reaches the catch
                // below instead of returning output.
                linked.Token.ThrowIfCancellationRequested();
                if (process.ExitCode != 0)
                {
                    var error = await standardErrorTask.ConfigureAwait(false);
                    throw new ExifToolException(
                        ExifToolFailureKind.ExecutionFailed,
                        $"사진 분석 도구 실행 실패({process.ExitCode}): {error.Trim()}");
                }
                return await standardOutputTask.ConfigureAwait(false);
            }
            catch (Exception exception) when (linked.IsCancellationRequested)
            {
                // A cancelled caller token surfaces as OperationCanceledException; only the
                // timeout becomes ExifToolException Timeout.
                cancellationToken.ThrowIfCancellationRequested();
                throw new ExifToolException(
                    ExifToolFailureKind.Timeout,
                    $"사진 분석 시간이 {_timeout.TotalSeconds:0.#}초를 초과했습니다. 해당 파일과 저장 위치를 확인해주세요.",
                    exception);
            }
            finally
            {
                // Runs on every path, including success; the wait is capped at five seconds and
                // its failures ignored, so cleanup cannot hang.
                Kill(process);
                try
                {
                    await process.WaitForExitAsync(CancellationToken.None)
                        .WaitAsync(TimeSpan.FromSeconds(5))
                        .ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is InvalidOperationException or TimeoutException)
                {
                }
            }
        }
        finally
        {
            ProcessGate.Release();
        }
    }

    /// <summary>
    /// Appends 8 K chunks until end of stream, comparing against maximum - count so the sum cannot
    /// overflow. With a 1,048,576 limit and 1,040,000 characters held, an 8,192 chunk passes
    /// (1,040,000 ≤ 1,040,384); the next full chunk fails, so the process is stopped and
    /// InvalidResponse thrown.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(
        StreamReader reader,
        int maximum,
        CancellationToken cancellationToken,
        Action stopProcess)
    {
        var result = new StringBuilder();
        var buffer = new char[8 * 1024];
        int count;
        while ((count = await reader.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
        {
            if (result.Length > maximum - count)
            {
                stopProcess();
                throw new ExifToolException(
                    ExifToolFailureKind.InvalidResponse,
                    "사진 분석 도구의 응답이 허용 크기를 초과했습니다.");
            }
            result.Append(buffer, 0, count);
        }
        return result.ToString();
    }

    /// <summary>
    /// Write failures are ignored because the process may already have closed its input; standard
    /// input is always closed afterwards so the tool sees the end of its argument list.
    /// </summary>
    private static async Task WriteInputAsync(Process process, string input, CancellationToken cancellationToken)
    {
        try
        {
            await process.StandardInput.WriteAsync(input.AsMemory(), cancellationToken).ConfigureAwait(false);
            await process.StandardInput.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (IOException)
        {
        }
        finally
        {
            try
            {
                process.StandardInput.Close();
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Kills the whole process tree and ignores errors from an exited or inaccessible process, so
    /// the registration, size caps and finally block can all call it.
    /// </summary>
    private static void Kill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
    }
}
