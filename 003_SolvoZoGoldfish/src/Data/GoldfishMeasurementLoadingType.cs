namespace SolvoZo.Goldfish.Data
{
    // A control enumeration used to specify default loading routines for getting series of measurements from an element or repository
    /// <summary> 
    /// An enumeration to specify the loading type of a collection
    /// </summary>
    public enum GoldfishMeasurementLoadingType
    {
        /// <summary> Load all items from the repository.</summary>
        All,
        /// <summary> Load move recently recorded items from the repository.</summary>
        RecentRecorded,
        /// <summary> Load more recently used items from the repository (by assignment to filter collections).</summary>
        RecentUsed,
        /// <summary> Load favourite items only from the repository. </summary>
        Favourite
    }
}
