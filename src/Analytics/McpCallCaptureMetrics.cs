/*
 * Holds three counters on one meter from the injected factory: capture items that failed, tagged
 * by tool and exception type; dropped items, with no tags; and failed retention runs, tagged by
 * exception type.
 */
using System.Diagnostics.Metrics;

namespace PriroTec.WebEnvelope.Analytics;

/// <summary>
/// Capture hattinin operasyonel sayaclari: store'a yazilamayan ve kuyruktan atilan kalemler ile
/// basarisiz retention kosumlari. Meter adi <see cref="MeterName"/>.
/// </summary>
public sealed class McpCallCaptureMetrics
{
	public const string MeterName = "PriroTec.McpCallCapture";
	readonly Counter<long> itemsFailed, itemsDropped, retentionFailed;

	public McpCallCaptureMetrics(IMeterFactory meterFactory)
	{
		// The meter name must match the one passed to AddMeter at registration, or OpenTelemetry
		// exports none of these counters.
		Meter = meterFactory.Create(MeterName);
		itemsFailed = Meter.CreateCounter<long>("prirotec.mcp_call_capture.items.failed", "{item}", "Kuyruktan alinip store'a yazilamayan capture kalemleri.");
		itemsDropped = Meter.CreateCounter<long>("prirotec.mcp_call_capture.items.dropped", "{item}", "Kuyruk dolulugunda DropOldest ile atilan capture kalemleri.");
		retentionFailed = Meter.CreateCounter<long>("prirotec.mcp_call_capture.retention.failed", "{run}", "Basarisiz retention (prune) kosumlari.");
	}
	public Meter Meter { get; }
	/// <summary>
	/// Adds 1 with two tags; for a TimeoutException in tool "x", the tags are tool=x and
	/// error.type=System.TimeoutException. ex must not be null, since GetType is called on it.
	/// </summary>
	public void ItemFailed(string toolName, Exception ex) => itemsFailed.Add(1, new KeyValuePair<string, object>("tool", toolName), new KeyValuePair<string, object>("error.type", ex.GetType().FullName));
	/// <summary>
	/// Drops carry no tool tag, so they can only be counted in total.
	/// </summary>
	public void ItemDropped() => itemsDropped.Add(1);
	public void RetentionFailed(Exception ex) => retentionFailed.Add(1, new KeyValuePair<string, object>("error.type", ex.GetType().FullName));
}
