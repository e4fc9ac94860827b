namespace AlraTia.App.Services;

/// <summary>
/// Runs preview rendering off the UI thread. A token cancelled before the work starts cancels the
/// task; a started render runs to its end and its caller drops the result.
/// </summary>
public static class PreviewRenderWorker
{
    public static Task<T> RunAsync<T>(Func<T> render, CancellationToken cancellationToken) =>
        Task.Run(render, cancellationToken);
}
