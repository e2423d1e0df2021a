/*
 * Data shapes for license state: LicenseResult is what LicenseService returns to callers, and
 * LicenseCache is the record it stores on disk. Both default MaxOfflineDays to 7.
 */
namespace Evnoro.Services;

public class LicenseResult
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public string? ExpiresAt { get; set; }
    public string Status { get; set; } = "";
    public int MaxOfflineDays { get; set; } = 7;
}

public class LicenseCache
{
    public DateTime LastVerified { get; set; }
    public string? ExpiresAt { get; set; }
    public string LicenseKey { get; set; } = "";
    public string HwId { get; set; } = "";
    public string Status { get; set; } = "";
    public int MaxOfflineDays { get; set; } = 7;
}
