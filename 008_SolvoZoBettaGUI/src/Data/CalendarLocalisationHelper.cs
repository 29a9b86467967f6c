/*
 * Exposes localised strings for binding in calendar views; the weekday abbreviations are read from
 * the current culture on every access.
 */
using SolvoZo.Localisation;

namespace SolvoZo.Betta.GUI.Data
{
    class CalendarLocalisationHelper
    {
        public string Edit { get { return SolvoZo.Goldfish.Languages.Language.Edit; } }

        /// <summary>
        /// AbbreviatedDayNames follows DayOfWeek order starting at Sunday, so Monday is entry 1 and
        /// Sunday is entry 0.
        /// </summary>
        public string AbrMonday { get { return LocalisationHelper.GetCurrentCulture().DateTimeFormat.AbbreviatedDayNames[1]; } }
        public string AbrTuesday { get { return LocalisationHelper.GetCurrentCulture().DateTimeFormat.AbbreviatedDayNames[2]; } }
        public string AbrWednesday { get { return LocalisationHelper.GetCurrentCulture().DateTimeFormat.AbbreviatedDayNames[3]; } }
        public string AbrThursday { get { return LocalisationHelper.GetCurrentCulture().DateTimeFormat.AbbreviatedDayNames[4]; } }
        public string AbrFriday { get { return LocalisationHelper.GetCurrentCulture().DateTimeFormat.AbbreviatedDayNames[5]; } }
        public string AbrSaturday { get { return LocalisationHelper.GetCurrentCulture().DateTimeFormat.AbbreviatedDayNames[6]; } }
        public string AbrSunday { get { return LocalisationHelper.GetCurrentCulture().DateTimeFormat.AbbreviatedDayNames[0]; } }

        public string RepeatOnDays { get { return SolvoZo.Squid.Languages.Language.RepeatOnDays; } }
        
    }
}
