namespace SolvoZo.Goldfish.Data
{
    /// <summary>
    /// One row of the advanced search: a value type (e.g. "LAeq"), and the bound its stored value
    /// must meet (GoldfishCore.CheckMeasurementSearchValues).
    /// </summary>
    public class AdvancedSearchValue
    {
        public string Type { get; set; }
        public SearchValueConstraint Constraint { get; set; }
        public float Value { get; set; }
    }
}
