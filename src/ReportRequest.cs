internal record ReportRequest(LicenseKey Kind, LicenseDetails Options)
{
    /// <summary>
    /// Built once when the type is first used, from ResourceData values 0 and 6.
    /// </summary>
    public static readonly ReportRequest Default =
        new(LicenseKey.Empty, new LicenseDetails(ResourceData.GetInt(0) != 0, null, ResourceData.GetInt(6), null!));
}
