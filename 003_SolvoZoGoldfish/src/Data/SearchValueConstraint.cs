namespace SolvoZo.Goldfish.Data
{
    /// <summary>
    /// An enumeration that specifies the contraint of a value search.
    /// </summary>
    public enum SearchValueConstraint
    {
        /// <summary> Indicates the search query should return only elements with a value _less_ than the specified value. </summary>
        LessThan,
        /// <summary> Indicates the search query should return only elements with a value _greater_ than the specified value. </summary>
        GreaterThan
    }
}
