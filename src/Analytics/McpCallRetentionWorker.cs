/*
 * Runs as a background service that deletes old call records once a day. ExecuteAsync reads the
 * settings once and returns at once if pruning is disabled; otherwise it waits one minute, prunes,
 * then prunes again on every 24-hour tick until the host stops. Each pass runs in its own async DI
 * scope, sets that scope's current user to the capture worker's sentinel identity, and asks the
 * store to prune with the configured retention days. Failures other than shutdown cancellation are
 * counted in metrics and logged, so later passes still run.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RedWood.Core.Abstractions.Entity;

namespace PriroTec.WebEnvelope.Analytics;

public sealed class McpCallRetentionWorker : BackgroundService
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan Period = TimeSpan.FromHours(24);

    private readonly IServiceProvider _serviceProvider;
    private readonly McpCallCaptureMetrics _metrics;
    private readonly ILogger<McpCallRetentionWorker> _logger;

    public McpCallRetentionWorker(IServiceProvider serviceProvider,
        McpCallCaptureMetrics metrics, ILogger<McpCallRetentionWorker> logger)
    {
        _serviceProvider = serviceProvider;
        _metrics = metrics;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var settings = _serviceProvider.GetRequiredService<AnalyticsRetentionSettings>();
        if (!settings.Enabled) return;

        // Cancellation during the delay or between ticks ends the service quietly, but only when
        // the host is actually stopping.
        try
        {
            await Task.Delay(InitialDelay, stoppingToken);

            using var timer = new PeriodicTimer(Period);
            // The do-while runs the first prune before the first tick, so passes run at about 1
            // minute and then every 24 hours.
            do
            {
                await PruneOnceAsync(settings, stoppingToken);
            }
            while (await timer.WaitForNextTickAsync(stoppingToken));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// Performs a single prune pass, independent of the timer loop.
    /// </summary>
    internal async Task PruneOnceAsync(AnalyticsRetentionSettings settings, CancellationToken ct)
    {
        try
        {
            // A fresh scope per pass means scoped services, including the store, are disposed
            // after each prune.
            await using var scope = _serviceProvider.CreateAsyncScope();
            var currentUser = scope.ServiceProvider.GetRequiredService<CurrentContextUser>();
            // The current user is set before the store is resolved, so scoped services in this
            // pass see the sentinel identity defined by McpCallCaptureWorker.
            currentUser.User = new UserInfo { UserId = McpCallCaptureWorker.SentinelUserId, UserName = McpCallCaptureWorker.SentinelUserName };

            int removed = await scope.ServiceProvider.GetRequiredService<IMcpCallCaptureStore>()
                .PruneAsync(settings.RetentionDays, ct);

            // Nothing is logged when no rows were removed.
            if (removed > 0)
            {
                _logger.LogInformation(
                    "McpCallRetentionWorker prune: {Rows} satir silindi (retention {Days}g).",
                    removed, settings.RetentionDays);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrown so shutdown cancellation reaches ExecuteAsync's handler instead of being
            // counted as a failure.
            throw;
        }
        catch (Exception exception)
        {
            // Not rethrown, so the timer loop keeps running and the next tick tries again.
            _metrics.RetentionFailed(exception);
            _logger.LogWarning(exception, "McpCallRetentionWorker prune FAIL");
        }
    }
}
