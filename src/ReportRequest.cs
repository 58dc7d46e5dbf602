internal record ReportRequest(LicenseKey Kind, LicenseDetails Options)
{
    /// <summary>
    /// Built on each use from ResourceData values 0 and 6; it fails while they are not supplied.
    /// </summary>
    public static ReportRequest Default =>
        new(LicenseKey.Empty, new LicenseDetails(ResourceData.GetInt(0) != 0, null, ResourceData.GetInt(6), null!));
}
