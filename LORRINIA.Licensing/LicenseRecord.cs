/*
 * Defines one stored license and the request and response shapes exchanged around it.
 * LicenseRecord carries the key, customer data, hardware binding and a duration pair. That pair
 * drives both the display text and the expiry date, and months take precedence over days whenever
 * months are positive. The lifecycle state is kept as free text in Status, whose default matches
 * the name of the first LicenseStatus value.
 */
namespace LORRINIA.Licensing;

public enum LicenseStatus
{
    Created,
    Activated,
    Deactivated,
    Reactivated,
    Separated,
}

public class LicenseRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string LicenseKey { get; set; } = string.Empty;
    public int DurationMonths { get; set; }
    public int DurationDays { get; set; }
    public bool IsActive { get; set; } = true;
    /// <summary>
    /// Takes local clock time once, when the instance is constructed.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime? ActivatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? HardwareId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerEmail { get; set; }
    public string? BatchCode { get; set; }
    public string? Phone { get; set; }
    public string? AdminPasswordHash { get; set; }
    public string? AdminPasswordEncrypted { get; set; }
    public bool PersonalDataProvided { get; set; }
    public string Status { get; set; } = "Created";
    public string? ActivationHistory { get; set; }
    public string? Notes { get; set; }

    public string DurationDisplay
    {
        get
        {
            // Months win over days: 3 months and 10 days shows "3 mes(es)", 0 months and 15 days
            // shows "15 dia(s)", and both zero or negative shows "---".
            if (DurationMonths <= 0 && DurationDays <= 0) return "---";
            if (DurationMonths > 0) return $"{DurationMonths} mes(es)";
            return $"{DurationDays} dia(s)";
        }
    }

    public DateTime ComputeExpiry(DateTime from)
    {
        // Uses the same precedence as DurationDisplay, but a record with no positive duration
        // still expires one month after from instead of never.
        if (DurationMonths <= 0 && DurationDays <= 0)
            return from.AddMonths(1); // default

        // AddMonths keeps the day of the month but clamps it to the target month's last day, so
        // starting on a 31st and adding one month can land on the 30th or the 28th.
        if (DurationMonths > 0)
            return from.AddMonths(DurationMonths);

        // Days apply only when months are zero or negative and days are positive.
        return from.AddDays(DurationDays);
    }
}

public class LicenseValidateRequest
{
    /// <summary>
    /// Key and HardwareId default to empty strings rather than null, so an unset request still
    /// carries usable string values.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public string HardwareId { get; set; } = string.Empty;
    public string? PcName { get; set; }
    public string? OsVersion { get; set; }
    public string? ClientVersion { get; set; }
    public string? MacAddress { get; set; }
    public string? LocalIp { get; set; }
}

public class LicenseValidateResponse
{
    public bool Valid { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTime? ExpiresAt { get; set; }
    public int DaysRemaining { get; set; }
    public string? CustomerName { get; set; }
    public bool IsTrial { get; set; }
}

public class LicenseGenerateRequest
{
    public int DurationMonths { get; set; }
    public int DurationDays { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerEmail { get; set; }
    public string? BatchCode { get; set; }
    /// <summary>
    /// Defaults to a single key when the caller does not set a count.
    /// </summary>
    public int Count { get; set; } = 1;
}

public class LicenseGenerateResponse
{
    public bool Success { get; set; }
    public string LicenseKey { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public DateTime ExpiresAfterActivation { get; set; }
}

public class LicenseStatusResponse
{
    public bool Found { get; set; }
    public bool Activated { get; set; }
    public bool Expired { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public int DaysRemaining { get; set; }
    public string? CustomerName { get; set; }
}

public class LicenseActivateFullRequest
{
    /// <summary>
    /// As in the validate request, the key and hardware identifier start as empty strings rather
    /// than null.
    /// </summary>
    public string Key { get; set; } = string.Empty;
    public string HardwareId { get; set; } = string.Empty;
    public string? CustomerName { get; set; }
    public string? CustomerEmail { get; set; }
    public string? Phone { get; set; }
    public string? AdminPassword { get; set; }
    public string? PcName { get; set; }
    public string? OsVersion { get; set; }
    public string? ClientVersion { get; set; }
    public string? MacAddress { get; set; }
    public string? LocalIp { get; set; }
}

public class LicenseActivateFullResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public DateTime? ExpiresAt { get; set; }
    public int DaysRemaining { get; set; }
    public bool BonusApplied { get; set; }
    public int BonusDays { get; set; }
    public bool IsTrial { get; set; }
}

public class LicenseSeparateRequest
{
    public bool Separated { get; set; }
    public string? Notes { get; set; }
}

public class LicenseToggleRequest
{
    public string? Reason { get; set; }
}

public class LicenseRecoverPasswordRequest
{
    public string Key { get; set; } = string.Empty;
}

public class LicenseRecoverPasswordResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class LicenseVerifyAdminRequest
{
    public string Key { get; set; } = string.Empty;
    public string AdminPassword { get; set; } = string.Empty;
}

public class LicenseVerifyAdminResponse
{
    public bool Valid { get; set; }
    public string Message { get; set; } = string.Empty;
}

public class LicenseTrialResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? LicenseKey { get; set; }
}
