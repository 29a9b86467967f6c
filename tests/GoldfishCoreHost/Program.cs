namespace Goldfish.Tests.Host
{
    /// <summary>
    /// Does nothing: executed in a test's application domain only to become its entry assembly.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
        }
    }
}
