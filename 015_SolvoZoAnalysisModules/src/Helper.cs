namespace SolvoZo.AnalysisModules
{
    /// <summary>
    /// Written for the plug-in: reads a string of the module's language by its key, as the other
    /// plug-ins' Localise does.
    /// </summary>
    public static class Helper
    {
        public static string Localise(string key)
        {
            return Languages.Language.ResourceManager.GetString(key);
        }
    }
}
