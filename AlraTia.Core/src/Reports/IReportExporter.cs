/*
 * Contract for exporting a report asynchronously, with optional progress reporting and
 * cancellation.
 */
namespace AlraTia.Core.Reports;

public interface IReportExporter
{
    Task ExportAsync(
        ReportExportRequest request,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);
}
