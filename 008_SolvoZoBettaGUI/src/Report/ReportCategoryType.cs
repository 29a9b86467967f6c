namespace SolvoZo.Betta.GUI.Report
{
    /// <summary>
    /// The report categories (the Category of a Report row): reports of one measurement and
    /// reports of a group.
    /// </summary>
    public enum ReportCategoryType
    {
        RegularReport = 1,
        GroupReport = 2
    }
}
