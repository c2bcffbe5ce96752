using Microsoft.Extensions.DependencyInjection;
using OpenTelemetry.Metrics;

namespace PriroTec.WebEnvelope.Analytics;

public static class McpCallCaptureExtensions
{
	/// <summary>
	/// Capture filtresini (<see cref="McpCallCaptureFilter.Invoke"/>) ekler, ardindan
	/// <see cref="McpEnvelopeFilterExtensions.AddServiceExceptionToEnvelopeFilter"/> ile envelope filtresini ekler.
	/// </summary>
	public static IMcpServerBuilder AddServiceExceptionToEnvelopeFilterWithCallCapture(this IMcpServerBuilder builder)
		=> builder
			.WithRequestFilters(rb => rb.AddCallToolFilter(McpCallCaptureFilter.Invoke))
			.AddServiceExceptionToEnvelopeFilter();

	/// <summary>
	/// Capture servislerini kaydeder: metrikler, kuyruk, extractor, store, secenekler, retention ayarlari
	/// ile capture ve retention hosted worker'lari.
	/// </summary>
	/// <typeparam name="TExtractor">Domain-ozel tool + args saptamasi (bkz. IMcpCallCaptureExtractor).</typeparam>
	/// <typeparam name="TStore">Domain-ozel kalici kayit (bkz. IMcpCallCaptureStore); scoped kaydedilir.</typeparam>
	public static IServiceCollection AddMcpCallCapture<TExtractor, TStore>(this IServiceCollection services, AnalyticsRetentionSettings retention, string serverVersion = null)
		where TExtractor : class, IMcpCallCaptureExtractor
		where TStore : class, IMcpCallCaptureStore
	{
		// Meter factory registration is needed by McpCallCaptureMetrics. The meter name is added
		// so OpenTelemetry exports these counters.
		services.AddMetrics();
		services.ConfigureOpenTelemetryMeterProvider(b => b.AddMeter(McpCallCaptureMetrics.MeterName));
		services.AddSingleton<McpCallCaptureMetrics>();
		services.AddSingleton<McpCallCaptureQueue>();
		services.AddSingleton<IMcpCallCaptureExtractor, TExtractor>();
		// The store is scoped, while the queue and extractor are singletons. Hosted workers need
		// to create a scope to resolve the store.
		services.AddScoped<IMcpCallCaptureStore, TStore>();
		// A null serverVersion is still registered; the filter then falls back to the entry
		// assembly version.
		services.AddSingleton(new McpCallCaptureOptions(serverVersion));
		services.AddSingleton(retention);
		services.AddHostedService<McpCallCaptureWorker>();
		services.AddHostedService<McpCallRetentionWorker>();
		return services;
	}
}
