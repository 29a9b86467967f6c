using System.Collections.Generic;
using System.Linq;
using SolvoZo.Goldfish.Data;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolvoZo.Goldfish.Client.Analysis
{
    /// <summary>
    /// A tab module; its Name matches the menu module it attaches to. It is found in the plugins
    /// folder and created with a parameterless constructor.
    /// </summary>
    public interface IAnalysisModuleTab
    {
        /// <summary>
        /// The name of the module, same as IAnalysisModuleMenu, which
        /// refers to the attaching module.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Icon which is displayed as the tab header, width and height &lt; 25 pixels.
        /// </summary>
        ImageSource TabIcon { get; }
        /// <summary>
        /// Text which is displayed on the tab, also as a tooltip when hovering over.
        /// </summary>
        string TabText { get; }
        /// <summary>
        /// This function is called everytime a menu item is created to ascertain if
        /// the module can provide an instance.
        /// </summary>
        /// <param name="measurements">The measurements being selected, several could be represented from group or list</param>
        /// <param name="hasOctave">True if Octave data is contains within the measurements.</param>
        /// <param name="hasThirdOctave">True if 1/3 Octave data is contains within the measurements.</param>
        /// <returns>True to supply a tab for selection.</returns>
        bool AddTabToGroup(IList<GoldfishMeasurement> measurements, bool hasOctave, bool hasThirdOctave);
        /// <summary>
        /// This function is called everytime a menu item is created to ascertain if
        /// the module can provide an instance.
        /// </summary>
        /// <param name="measurement">The measurement being selected.</param>
        /// <param name="hasOctave">True if Octave data is contains within the measurement.</param>
        /// <param name="hasThirdOctave">True if 1/3 Octave data is contains within the measurement.</param>
        /// <param name="hasTimeHistory">True if TimeHistory is contains within the measurement.</param>
        /// <param name="hasOctaveTimeHistory">True if Octave TimeHistory is contains within the measurement.</param>
        /// <param name="hasThirdOctaveTimeHistory">True if 1/3 Octave TimeHistory is contains within the measurement.</param>
        /// <param name="hasAudio">True if audio data is contains within the measurement.</param>
        /// <returns>True to supply a tab for selection.</returns>
        bool AddTabToMeasurement(GoldfishMeasurement measurement, bool hasOctave , bool hasThirdOctave, bool hasTimeHistory, bool hasOctaveTimeHistory, bool hasThirdOctaveTimeHistory, bool hasAudio);

        /// <summary>
        /// Gets a control to be displayed on the tab.
        /// </summary>
        /// <param name="measurement">The measurement for which data has been selected.</param>
        TabContentControl GetTabContent(GoldfishMeasurement measurement);

        /// <summary>
        /// Gets a control to be displayed on the tab.
        /// </summary>
        /// <param name="group">The measurement group, can be null if measurements are individual.</param>
        /// <param name="list">The collection of measurements selected.</param>
        TabContentControl GetTabContent(GoldfishGroup group, IList<GoldfishMeasurement> list);
        
        /// <summary>
        /// Initialise the plugin. This is called everytime a menu is generated using a shared DataManager.
        /// </summary>
        /// <param name="dataManager">A shared DataManager object.</param>
        void Initialise(DataManager dataManager);
    }
}
