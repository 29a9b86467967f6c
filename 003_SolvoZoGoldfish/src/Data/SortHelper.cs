/*
 * Ranks measurement value names and category names so lists of them sort in a fixed display order
 * rather than alphabetically. The static constructor fills two lookup tables once, from hand-set
 * ranks, translated names from the loaded language and generated octave and third-octave band
 * names. CompareValues and CompareCategories order by rank first and by name only when ranks tie,
 * and CompareBoth chains them with category first. The nested comparers expose the two comparisons
 * as IComparer<string> for sort calls.
 */
using System.Collections.Generic;
using System.Linq;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Squid.Languages;
using SolvoZo.Localisation;

namespace SolvoZo.Goldfish.Data
{
    public static class SortHelper
    {
        /// <summary>
        /// Ranks are shared between the tables: PROJLEX_ORDER also ranks the Ln category, LN_ORDER
        /// ranks every Ln-type value and the Position category, and OCTAVE_ORDER starts the
        /// octave-band values and ranks the Miscellaneous category.
        /// </summary>
        private const int PROJLEX_ORDER = 120;
        private const int LN_ORDER = 150;
        private const int OCTAVE_ORDER = 200;
        private const int THIRD_ORDER = 300;
        private const int MOVAVG_ORDER = 84;
        private const int MOVAVGTIME_ORDER = 85;
        private const int INTEGRATOR_ORDER = 85;

        /// <summary>
        /// Maps a value name, in English or translated, to its rank; lower ranks sort first, and
        /// equal ranks then sort by name.
        /// </summary>
        private static Dictionary<string, int> valueOrder;
        private static Dictionary<string, int> categoryOrder;

        static SortHelper()
        {
            // Manual tuning.
            valueOrder = new Dictionary<string, int>(System.StringComparer.InvariantCulture) {
                // unsorted stuff
                { "Date", 1 },
                { "Time", 2 },
                { "Duration", 3 },
                { "IntegrationDuration", 4 },
                { "Overload", 5 },
                // Leq
                { "LAeq", 10 },
                { "LCeq", 10 },
                { "LZeq", 10 },
                { "Duration (LAeq)", 11 },
                { "Duration (LCeq)", 11 },
                { "Duration (LZeq)", 11 },
                { "LAeqI", 15 },
                { "C-A", 16 },
                { "LAE", 18 },
                { "LCE", 18 },
                { "LZE", 18 },
                // Peak
                { "LAPeak", 20 },
                { "LCPeak", 20 },
                { "LZPeak", 20 },
                { "LLinPeak", 20 },
                // Max
                { "LAFMax", 30 },
                { "LCFMax", 30 },
                { "LZFMax", 30 },
                { "LAF", 30 },
                { "LCF", 30 },
                { "LZF", 30 },
                { "LASMax", 40 },
                { "LCSMax", 40 },
                { "LZSMax", 40 },
                { "LAS", 40 },
                { "LCS", 40 },
                { "LZS", 40 },
                { "LAIMax", 50 },
                { "LCIMax", 50 },
                { "LZIMax", 50 },
                { "LAI", 50 },
                { "LCI", 50 },
                { "LZI", 50 },
                // don't forget this
                { "LASMaxTime", 51 },
                // Min
                { "LAFMin", 60 },
                { "LCFMin", 60 },
                { "LZFMin", 60 },
                { "LASMin", 70 },
                { "LCSMin", 70 },
                { "LZSMin", 70 },
                { "LAIMin", 80 },
                { "LCIMin", 80 },
                { "LZIMin", 80 },
                // Moving averages
                { "LeqT1", MOVAVG_ORDER },
                { "LeqT2", MOVAVG_ORDER },
                { "LeqT1Max", MOVAVG_ORDER },
                { "LeqT2Max", MOVAVG_ORDER },
                // and max times
                { "LeqT1MaxTime", MOVAVGTIME_ORDER },
                { "LeqT2MaxTime", MOVAVGTIME_ORDER },
                // impact...
                { "LAIT3eq", MOVAVGTIME_ORDER+1 },
                { "LAIT5eq", MOVAVGTIME_ORDER+1 },
                { "LAFT3eq", MOVAVGTIME_ORDER+1 },
                { "LAFT5eq", MOVAVGTIME_ORDER+1 },
                // Integrator...
                { "LASAbove115", 100 },
                // projected exposure...
                { "LEPd", 107 }, // EPd
                { "LEX8", 107 }, // Ep (EPd (based on an 8 hour workday involving continuous exposure of the specified duration))
                // other
                { "Temperature", 500 }
            };

            // add the translations from the loaded language file, so the names get sorted the same way as the unlocalised ones
            foreach (var name in valueOrder.ToArray())
            {
                // The loop walks a ToArray snapshot because adding to valueOrder while enumerating
                // it directly would throw; a translation is added only when it differs from the
                // English key, and it takes that key's rank.
                string key = StringManager.GetString(name.Key);
                if (key != name.Key)
                {
                    try
                    {
                        // Two English keys can translate to the same text; the first one's rank is
                        // kept and the later Add's ArgumentException is ignored.
                        valueOrder.Add(key, name.Value);
                    }
                    catch (System.ArgumentException) { } // there is duplicate value for the same key, whatever
                }
            }

            int projlexAccum = PROJLEX_ORDER;
            // Ranks follow this array order, not numeric order: ProjLex30 gets 120, ProjLex1 gets
            // 121, and so on up to ProjLex12 at 130. Unlike the loop above, these Adds are not
            // guarded, so a duplicate key throws from the static constructor.
            string[] projlexIndexes = new string[] { "30", "1", "2", "3", "4", "5", "6", "7", "8", "10", "12" };
            foreach (string index in projlexIndexes)
            {
                valueOrder.Add("ProjLex" + index, projlexAccum);
                if (StringManager.GetString("ProjLex" + index) != "ProjLex" + index)
                    valueOrder.Add(StringManager.GetString("ProjLex" + index), projlexAccum);
                projlexAccum++;
            }

            // Octave bands take consecutive ranks from 200 by storage name, and the counter
            // carries on into their duration entries, so every band's duration sorts after all the
            // bands.
            int octaveBandAccum = OCTAVE_ORDER;
            foreach (var bandName in OctaveHelper.GetOctaveBands())
            {
                valueOrder.Add(bandName.StorageName, octaveBandAccum);
                octaveBandAccum++;
            }
            foreach (var bandName in OctaveHelper.GetOctaveBands())
            {
                valueOrder.Add(Language.Duration + " (" + bandName.StorageName + ")", octaveBandAccum);
                octaveBandAccum++;
            }

            // Third-octave ranks start at 300 and run through four passes: the full name (plus the
            // storage name at the same rank when it differs), the FullName3 form, then the
            // duration forms of each. NR, NC, Leq,LF and LAeq,LF take the next four ranks after
            // the last pass.
            int thirdOctaveBandAccum = THIRD_ORDER;
            foreach (var bandName in OctaveHelper.GetThirdOctaveBands())
            {
                valueOrder.Add(bandName.FullName, thirdOctaveBandAccum);
                if (bandName.StorageName != bandName.FullName)
                    valueOrder.Add(bandName.StorageName, thirdOctaveBandAccum);

                thirdOctaveBandAccum++;
            }

            foreach (var bandName in OctaveHelper.GetThirdOctaveBands())
            {
                valueOrder.Add(bandName.FullName3, thirdOctaveBandAccum);

                thirdOctaveBandAccum++;
            }

            foreach (var bandName in OctaveHelper.GetThirdOctaveBands())
            {
                valueOrder.Add(Language.Duration + " (" + bandName.FullName + ")", thirdOctaveBandAccum);
                if (bandName.StorageName != bandName.FullName)
                    valueOrder.Add(Language.Duration + " (" + bandName.StorageName + ")", thirdOctaveBandAccum);

                thirdOctaveBandAccum++;
            }

            foreach (var bandName in OctaveHelper.GetThirdOctaveBands())
            {
                valueOrder.Add(Language.Duration + " (" + bandName.FullName3 + ")", thirdOctaveBandAccum);

                thirdOctaveBandAccum++;
            }
            valueOrder.Add("NR", thirdOctaveBandAccum++);
            valueOrder.Add("NC", thirdOctaveBandAccum++);
            valueOrder.Add("Leq,LF", thirdOctaveBandAccum++);
            valueOrder.Add("LAeq,LF", thirdOctaveBandAccum++);

            // Category keys are the localised strings read once at type initialisation; any
            // category not listed gets 85, between Exposure at 80 and Dose at 90.
            categoryOrder = new Dictionary<string, int>(System.StringComparer.InvariantCulture)
            {
                { Language.General, 10 },
                { Goldfish.Languages.Language.Leq, 20 },
                { Goldfish.Languages.Language.Peak, 30 },
                { "SPL (" + Goldfish.Languages.Language.Max + ")", 40 },
                { "SPL (" + Goldfish.Languages.Language.Min + ")", 50 },
                { Goldfish.Languages.Language.MovingAverage, 60 },
                { "Takt-maximal", 70 },
                { Goldfish.Languages.Language.Exposure, 80 },
                { Goldfish.Languages.Language.Dose, 90 },
                { Goldfish.Languages.Language.ProjectedExposure, 100 },
                { Goldfish.Languages.Language.ULTExceedanceDuration, 110 },
                { Goldfish.Languages.Language.StatisticalLevels_Ln, PROJLEX_ORDER },
                { Goldfish.Languages.Language._11Octave, 130 },
                { Goldfish.Languages.Language._13Octave, 140 },
                { Goldfish.Languages.Language.Position, LN_ORDER },
                { Goldfish.Languages.Language.Miscellaneous, OCTAVE_ORDER }
            };
        }

        /// <summary>
        /// The Ln test comes before the table lookup, so any name CalcHelper treats as Ln gets 150
        /// even if it is also a key. Names matched by none of the checks get int.MaxValue and sort
        /// after every ranked name.
        /// </summary>
        private static int GetValueOrder(string name)
        {
        	if (CalcHelper.IsLnType(name))
        		return LN_ORDER;

        	if (valueOrder.ContainsKey(name))
                return valueOrder[name];

            // if it is not in the common values, see if it is one of the more complex ones

            // Ln
            if (name == "Ln")
                return int.MaxValue;
            // Dose, Exposure & Lavg
            else if (name.StartsWith("Lavg")
                     || name.StartsWith("TWA")
                     || name.Contains("Dose")
                     || name.Contains("Exposure"))
                return GetIntegratedValueOrder(name);
            // Moving averages
            else if (MovingAverageHelper.IsMovingAverageLeqMaxType(name) || MovingAverageHelper.IsMovingAverageLeqType(name))
                return MOVAVG_ORDER;
            else if (MovingAverageHelper.IsMovingAverageLeqMaxTimeType(name))
                return MOVAVGTIME_ORDER;

            return int.MaxValue;
        }

        /// <summary>
        /// Maps integrated names by prefix to 90-95, between the impact values at 86 and
        /// LASAbove115 at 100. For example "TWA8" gives 91, while a name that only contains Dose,
        /// such as "LDose", gives int.MaxValue.
        /// </summary>
        private static int GetIntegratedValueOrder(string name)
        {
            if (name.StartsWith("Lavg"))
                return 90;
            if (name.StartsWith("TWA"))
                return 91;
            if (name.StartsWith("Dose"))
                return 92;
            if (name.StartsWith("EstDose"))
                return 93;
            if (name.StartsWith("Exposure"))
                return 94;
            if (name.StartsWith("EstExposure"))
                return 95;
            return int.MaxValue;
        }

        /// <summary>
        /// For example, LAeq (10) sorts before LAFMax (30); two unranked names both get
        /// int.MaxValue and fall back to String.CompareTo, which uses the current culture.
        /// </summary>
        public static int CompareValues(string name1, string name2)
        {
            int n1 = GetValueOrder(name1), n2 = GetValueOrder(name2);

            if (n1 == n2)
            {
                // Ln names share one rank, so they are separated by CompareLnValues instead of
                // plain text order.
                if (n1 == LN_ORDER && n2 == LN_ORDER)
                    return CompareLnValues(name1, name2);
                else
                    return name1.CompareTo(name2);
            }
            else
                return n1.CompareTo(n2);
        }

        /// <summary>
        /// Splits each Ln name through CalcHelper into a numeric index and a base type, then orders
        /// by the base type's rank, then its text, and only then by index as a number. So indexes 5
        /// and 10 sort 5 first, even though as text "10" comes first.
        /// </summary>
        private static int CompareLnValues(string name1, string name2)
        {
            string t1, t2;

            float n1 = CalcHelper.GetLnIndexAndType(name1, out t1), n2 = CalcHelper.GetLnIndexAndType(name2, out t2);

            int v1 = GetValueOrder(t1), v2 = GetValueOrder(t2);

            if (v1 == v2)
            {
                int r = t1.CompareTo(t2);
                if (r == 0)
                    return n1.CompareTo(n2);
                else
                    return r;
            }
            else
                return v1.CompareTo(v2);
        }

        private static int GetCategoryOrder(string name)
        {
            if (categoryOrder.ContainsKey(name))
                return categoryOrder[name];
            return 85; // generic
        }

        public static int CompareCategories(string name1, string name2)
        {
            int n1 = GetCategoryOrder(name1), n2 = GetCategoryOrder(name2);

            if (n1 == n2)
                return name1.CompareTo(name2);

            return n1.CompareTo(n2);
        }

        /// <summary>
        /// Category decides first, and value names are compared only inside the same category, so a
        /// value in the General category precedes one in the Leq category whatever their names.
        /// </summary>
        public static int CompareBoth(string cat1, string type1, string cat2, string type2)
        {
            int r = CompareCategories(cat1, cat2);

            if (r == 0)
                return CompareValues(type1, type2);
            return r;
        }

        /// <summary>
        /// Adapter so a List&lt;string&gt;.Sort or OrderBy call can use CompareValues;
        /// CategoryComparer does the same for CompareCategories.
        /// </summary>
        public class ValueComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                return SortHelper.CompareValues(x, y);
            }
        }

        public class CategoryComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                return SortHelper.CompareCategories(x, y);
            }
        }
    }
}
