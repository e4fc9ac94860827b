// Stand-in for the Korea Meteorological Administration's ASOS daily data service (data.go.kr
// AsosDalyInfoService/getWthrDataList), for runs and tests on this machine. It listens on 127.0.0.1
// and answers getWthrDataList in the service's JSON shape from the observation rows of a CSV file
// named at start: a header of item field names (stnId,tm,avgTa,minTa,maxTa, any others), then one
// row a station and day, values as the service gives them (an empty value is a missing one). Rows
// are filtered by station (stnIds) and date (startDt..endDt, yyyyMMdd) and paged by pageNo and
// numOfRows; no matching row gives the service's NO_DATA answer. It holds no data of its own.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace AlraTia.Stubs.AsosDailyService;

public sealed class AsosDailyStandIn : IDisposable
{
    private const string ServicePath = "/1360000/AsosDalyInfoService/getWthrDataList";
    private readonly HttpListener _listener = new();
    private readonly IReadOnlyList<Dictionary<string, string>> _rows;
    private readonly Task _serving;

    private AsosDailyStandIn(IReadOnlyList<Dictionary<string, string>> rows, int port)
    {
        _rows = rows;
        Origin = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(Origin.ToString());
        _listener.Start();
        _serving = ServeAsync();
    }

    public Uri Origin { get; }

    public int RowCount => _rows.Count;

    /// <summary>Reads the rows and starts listening; port 0 takes a free port.</summary>
    public static AsosDailyStandIn Start(string rowsPath, int port = 0)
    {
        var lines = File.ReadAllLines(rowsPath).Where(line => line.Trim().Length > 0).ToArray();
        var names = lines.Length > 0 ? lines[0].Split(',').Select(name => name.Trim()).ToArray() : [];
        var rows = lines.Skip(1)
            .Select(line => line.Split(','))
            .Select(values => names.Select((name, i) => (name, value: i < values.Length ? values[i].Trim() : ""))
                .ToDictionary(field => field.name, field => field.value))
            .ToArray();
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        return new AsosDailyStandIn(rows, port);
    }

    public void Dispose()
    {
        if (_listener.IsListening) _listener.Stop();
        _serving.GetAwaiter().GetResult();
        _listener.Close();
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }
            using var response = context.Response;
            // Each answer closes its connection: the listener may drop a kept-alive one that the
            // client sends its next request on, which then gets no answer.
            response.KeepAlive = false;
            if (context.Request.Url?.AbsolutePath != ServicePath)
            {
                response.StatusCode = 404;
                continue;
            }
            var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Answer(context.Request.QueryString)));
            response.ContentType = "application/json;charset=UTF-8";
            try
            {
                await response.OutputStream.WriteAsync(body).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is HttpListenerException or IOException)
            {
                // A client that went away ends its own request, not the service.
            }
        }
    }

    private object Answer(System.Collections.Specialized.NameValueCollection query)
    {
        if (string.IsNullOrWhiteSpace(query["serviceKey"]))
        {
            return Header("30", "SERVICE_KEY_IS_NOT_REGISTERED_ERROR");
        }
        if (query["dataType"] != "JSON" || query["dataCd"] != "ASOS" || query["dateCd"] != "DAY"
            || !TryDate(query["startDt"], out var start) || !TryDate(query["endDt"], out var end)
            || !int.TryParse(query["stnIds"], out var station))
        {
            return Header("10", "INVALID_REQUEST_PARAMETER_ERROR");
        }
        var pageNo = int.TryParse(query["pageNo"], out var page) && page > 0 ? page : 1;
        var numOfRows = int.TryParse(query["numOfRows"], out var count) && count > 0 ? count : 10;
        var matching = _rows.Where(row =>
                row.GetValueOrDefault("stnId") == station.ToString(CultureInfo.InvariantCulture)
                && DateOnly.TryParseExact(row.GetValueOrDefault("tm"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var tm)
                && tm >= start && tm <= end)
            .ToArray();
        if (matching.Length == 0)
        {
            return Header("03", "NO_DATA");
        }
        return new
        {
            response = new
            {
                header = new { resultCode = "00", resultMsg = "NORMAL_SERVICE" },
                body = new
                {
                    dataType = "JSON",
                    items = new { item = matching.Skip((pageNo - 1) * numOfRows).Take(numOfRows) },
                    pageNo,
                    numOfRows,
                    totalCount = matching.Length
                }
            }
        };
    }

    private static object Header(string resultCode, string resultMsg) =>
        new { response = new { header = new { resultCode, resultMsg } } };

    private static bool TryDate(string? text, out DateOnly date) =>
        DateOnly.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
}
