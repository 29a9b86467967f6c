/*
 * WPF value converters that turn the ToneWeighting and ThresholdCondition enums into localized
 * display strings from GFLanguage, and turn those strings back into enum values. Convert takes
 * either a single enum value and returns one string, or an array of values and returns a string
 * array in the same order. ConvertBack matches a string against the same language strings using
 * plain string equality, so it only round-trips while GFLanguage returns the same text both times.
 * The two classes share no state.
 */
using System;
using System.Collections.Generic;
using System.Windows.Data;
using GFLanguage = SolvoZo.Goldfish.Languages.Language;
using SolvoZo.Betta.GFData;
using System.Globalization;

namespace SolvoZo.Betta.GUI.Triggers
{
    /// <summary>
    /// Only AWeight and ZWeight have labels here; any other ToneWeighting value is treated as
    /// having none.
    /// </summary>
    public class ToneWeightingToString : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is ToneWeighting[])
            {
                List<string> list = new List<string>();
                // Values without a label are skipped, so the result can be shorter than the input;
                // for example, {ZWeight, AWeight} becomes {ZWeighted text, AWeighted text}.
                foreach (object obj in (ToneWeighting[])value)
                {
                    ToneWeighting weighting = (ToneWeighting)obj;
                    if (weighting == ToneWeighting.ZWeight)
                        list.Add(GFLanguage.ZWeighted);
                    else if (weighting == ToneWeighting.AWeight)
                        list.Add(GFLanguage.AWeighted);
                }

                return list.ToArray();
            }
            else if (value is ToneWeighting)
            {
                switch ((ToneWeighting)value)
                {
                    case ToneWeighting.AWeight:
                        return GFLanguage.AWeighted;

                    case ToneWeighting.ZWeight:
                        return GFLanguage.ZWeighted;
                }
            }
            // Reached for null, for values of other types, or for a single weighting that has no
            // label.
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string)
            {
                string s = value as string;
                if (s == GFLanguage.AWeighted)
                    return ToneWeighting.AWeight;

                if (s == GFLanguage.ZWeighted)
                    return ToneWeighting.ZWeight;
            }
            // A non-string value, or a string that matches neither label, falls back to AWeight
            // rather than failing.
            return ToneWeighting.AWeight;
        }
    }

    public class ThresholdConditionToString : IValueConverter
    {
        public object Convert(object value,
                              Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is ThresholdCondition[])
            {
                List<string> list = new List<string>();
                // Output keeps the input order; conditions outside the four cases below are
                // dropped rather than producing an empty entry.
                foreach (object obj in (ThresholdCondition[])value)
                {
                    ThresholdCondition thrC = (ThresholdCondition)obj;
                    switch (thrC)
                    {
                        case ThresholdCondition.abThres:
                            list.Add(GFLanguage.Above);
                            break;

                        case ThresholdCondition.bTreshold:
                            list.Add(GFLanguage.Below);
                            break;

                        case ThresholdCondition.goesAbThr:
                            list.Add(GFLanguage.GoesAbove);
                            break;

                        case ThresholdCondition.goesBTresh:
                            list.Add(GFLanguage.GoesBelow);
                            break;
                    }
                }

                return list.ToArray();
            }
            else
            {
                if (value is ThresholdCondition)
                    switch ((ThresholdCondition)value)
                    {
                        case ThresholdCondition.abThres:
                            return GFLanguage.Above;

                        case ThresholdCondition.bTreshold:
                            return GFLanguage.Below;

                        case ThresholdCondition.goesAbThr:
                            return GFLanguage.GoesAbove;

                        case ThresholdCondition.goesBTresh:
                            return GFLanguage.GoesBelow;
                    }
                // Returned for values that are not ThresholdConditions and for conditions without
                // a label.
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string)
            {
                string s = value as string;
                if (s == GFLanguage.Above)
                    return ThresholdCondition.abThres;

                if (s == GFLanguage.Below)
                    return ThresholdCondition.bTreshold;

                if (s == GFLanguage.GoesAbove)
                    return ThresholdCondition.goesAbThr;

                if (s == GFLanguage.GoesBelow)
                    return ThresholdCondition.goesBTresh;
            }
            // Unmatched strings and non-string values fall back to goesAbThr.
            return ThresholdCondition.goesAbThr;
        }
    }
}
