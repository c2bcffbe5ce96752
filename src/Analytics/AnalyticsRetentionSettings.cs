/*
 * Switch and retention window, in days, for pruning stored call records.
 */
using RedWood.Core.Abstractions.HostedApplication;

namespace PriroTec.WebEnvelope.Analytics;

public sealed class AnalyticsRetentionSettings : IAppSettings
{
    public bool Enabled { get; set; } = true;
    public int RetentionDays { get; set; } = 180;
}
