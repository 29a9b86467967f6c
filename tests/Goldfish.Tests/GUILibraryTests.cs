using Xunit;
using GUILanguage = SolvoZo.GUILibrary.Languages.Language;

namespace Goldfish.Tests
{
    public class GUILibraryTests
    {
        /// <summary>The shared controls label themselves from GUILibraryWPF's own embedded language resources.</summary>
        [Fact]
        public void Language_ReadsTheEmbeddedGUILibraryStrings()
        {
            Assert.Equal("No Data Found", GUILanguage.NoDataFound);
            Assert.Equal("Axis Settings", GUILanguage.ResourceManager.GetString("AxisSettings"));
        }
    }
}
