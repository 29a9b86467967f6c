using System.Collections.Generic;
using System.Linq;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Data;
using System.Windows.Controls;
using System.Collections;
using System.Windows.Media;

namespace SolvoZo.Goldfish.Client.Analysis
{
    /// <summary>
    /// Interface class for goldfish plugin (located in the plugin directory).
    /// To be used in class library plugin: 
    /// 1) Add reference of CIT GUI Library.
    /// 2) Implement all methods.
    /// Using Compile functionality Goldfish will check plugin directory
    /// for matching classes and will add them to their corresponding menus.
    /// 
    /// Note the Name property of this plugin must match an implemented reference on the 
    /// motherfish. It will add its menus directly to the target form.
    /// </summary>
    public interface IAnalysisModuleMenu
    {
        /// <summary>
        /// The name of the module.
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Icon which is displayed next to the menu item.
        /// </summary>
        ImageSource MenuIcon { get; }
        /// <summary>
        /// The heading which appears above the menu items.
        /// </summary>
        string MenuText { get; }
        
        /// <summary>
        /// Called if either many measurements or many measurement groups are selected, in attempt to add a menu item.
        /// </summary>
        /// <param name="measurements">Measurements which can be defined from both MeasurementGroup and MeasurementList.</param>
        /// <param name="hasOctave">True if the selected items have Octave data.</param>
        /// <param name="hasThirdOctave">True if the selected items have 1/3 Octave data.</param>
        bool AddMenuToGroup(IList<GoldfishMeasurement> measurements, bool hasOctave, bool hasThirdOctave);

        /// <summary>
        /// Called if a single measurement is selected.
        /// </summary>
        /// <param name="measurement">A measurement object.</param>
        /// <param name="hasOctave">True if the measurement contains Octave data.</param>
        /// <param name="hasThirdOctave">True if the measurement contains 1/3 Octave data.</param>
        /// <param name="hasTimeHistory">True if the measurement contains TimeHistory.</param>
        /// <param name="hasOctaveTimeHistory">True if the measurement contains Octave TimeHistory.</param>
        /// <param name="hasThirdOctaveTimeHistory">True if the measurement contains 1/3 Octave TimeHistory.</param>
        /// <param name="hasAudio">True if the measurement contains Audio.</param>
        bool AddMenuToMeasurement(GoldfishMeasurement measurement, bool hasOctave, bool hasThirdOctave, bool hasTimeHistory, bool hasOctaveTimeHistory, bool hasThirdOctaveTimeHistory, bool hasAudio);

        /// <summary>
        /// True if you would like the menu to be placed in the tools menu option.
        /// </summary>
        bool ShowOnToolsMenu { get; }

        /// <summary>
        /// The delegate to act upon the tools menu being selected.
        /// </summary>
        void DoMenuAction();

        /// <summary>
        /// The delegate to act upon the single measurement menu item being selected.
        /// </summary>
        /// <param name="measurement">The measurement the menus were based on.</param>
        void DoMenuAction(GoldfishMeasurement measurement);
        /// <summary>
        /// The delegate to act upon the group measurements menu item being selected.
        /// </summary>
        /// <param name="group">The measurement group selected, can be null if measurements are individual.</param>
        /// <param name="list">The collection of measurements selected.</param>
        void DoMenuAction(GoldfishGroup group, IList<GoldfishMeasurement> list);
        /// <summary>
        /// Initialise the plugin. This is called everytime a menu is generated using a shared DataManager.
        /// </summary>
        /// <param name="dataManager">A shared DataManager object.</param>
        void Initialise(DataManager dataManager);
    }
}
