using System;
using System.Collections.Generic;
using SolvoZo.Betta.Data;
using System.ComponentModel;
using SolvoZo.Betta.Data.Calculation;
using Telerik.Windows.Controls;

namespace SolvoZo.Goldfish.Data
{
    public class ExposureMeasurementItem : IComparable, INotifyPropertyChanged
    {
        private static int maxNumber = 0;
        private int number;
        private string dataType = "LAeq";
        private double start, end;
        private int min, max;
        private GoldfishMeasurement measurement;
        private ExposureMeasurementItem previous, next;
        private bool daily;
        private bool useAssumedLevel;


        public bool UseAssumedLevel
        {
            get
            {
                return useAssumedLevel;
            }
            set
            {
                useAssumedLevel = value;
                InvokePropertyChanged("Lex");
                InvokePropertyChanged("FracExposure");
            }
        }

        public bool Daily
        {
            get
            {
                return daily;
            }

            set
            {
                daily = value;
            }
        }

        public string DataType
        {
            get
            {
                return dataType;
            }

            set
            {
                dataType = value;
                InvokePropertyChanged("Lex");
                InvokePropertyChanged("FracExposure");
            }
        }

        public GoldfishMeasurement Measurement
        {
            get
            {
                return measurement;
            }

            set
            {
                measurement = value;
            }
        }

        public string SelectedDefender
        {
            get
            {
                if (Measurement.SelectedDefender != null)
                    return Measurement.SelectedDefender.Manufacturer + " " + Measurement.SelectedDefender.Name;
                else
                    return "";
            }
        }

        public ExposureMeasurementItem Previous
        {
            get
            {
                return previous;
            }

            set
            {
                previous = value;
            }
        }

        public ExposureMeasurementItem Next
        {
            get
            {
                return next;
            }

            set
            {
                next = value;
            }
        }

        public TimeSpan Duration
        {
            get
            {
                return new TimeSpan(0, 0, (int)(end - start));
            }
            set
            {
                End = value.TotalSeconds + Start;
            }
        }

        public double Start
        {
            get
            {
                return start;
            }
            set
            {
                if (start != value)
                {
                    start = value;
                    
                    if (daily)
                    {
                        if (Previous != null)
                            Previous.End = value;
                        if (End < Start)
                            End = Start;
                    }
                    InvokePropertyChanged("Start");
                    InvokePropertyChanged("Duration");
                    InvokePropertyChanged("Lex");
                    InvokePropertyChanged("FracExposure");
                    
                }
            }
        }

        public double End
        {
            get
            {
                return end;
            }
            set
            {
                if (end != value)
                {
                    end = value;
                    if (daily)
                    {
                        if (Next != null)
                            Next.Start = value;
                        if (Start > End)
                            Start = End;
                    }
                    InvokePropertyChanged("End");
                    InvokePropertyChanged("Duration");
                    InvokePropertyChanged("Lex");
                    InvokePropertyChanged("FracExposure");
                    
                }
            }
        }

        public SelectionRange<double> SliderValue
        {
            get
            {
                return new SelectionRange<double>(Start, End);
            }
            set
            {
                if (value.Start != 1 && value.End != 1 && value.Start != value.End)
                {
                    Start = value.Start;
                    End = value.End;
                }
            }
        }

        public int Minimum
        {
            get
            {
                return min;
            }
            set
            {
                min = value;
            }
        }

        public int Maximum
        {
            get
            {
                return max;
            }
            set
            {
                max = value;
                if (End > Maximum)
                    End = Maximum;
            }
        }

        public ExposureMeasurementItem(GoldfishMeasurement measurement)
        {
            this.measurement = measurement;
            daily = true;
            number = ++maxNumber;
        }

        public void Init()
        {
            var oldDuration = End - Start;
            if (daily)
            {
                if (previous == null)
                    Start = 0;
                else
                    Start = previous.End;
            }
            else
            {
                Start = 0;
            }

            // make sure end time is after start time
            if (End == 0 || oldDuration <= 0)
                End = Start + measurement.Duration.TotalSeconds;
            else
                End = Start + oldDuration;

            // make sure end time is in bounds
            if (End > Maximum)
                End = Maximum;

        }

      

        internal float Level
        {
            get
            {
                if(UseAssumedLevel && Measurement.SelectedDefender!=null)
                {
                    return Measurement.SelectedDefender.AssumedLevel;
                }

                float lvl = 0;
         
                AcousticValue value = measurement.GetValue(dataType);
                if (value != null)
                    lvl = ValueHelper.ToSingle(value);

                return lvl;
            }
        }

        public double Lex
        {
            get
            {
                // Uses LAeq (ISO) unless LAvgXXX is requested
                Integrator integrator = null;
                if (dataType.StartsWith("Lavg"))
                    integrator = Integrator.GetIntegratorByTypeString(dataType, measurement.Integrators);
                
                double lex = CalcHelper.GetLexFromLeq(Level, (int)(End - Start), integrator ?? Integrator.ISO_LAEQ);

                return Math.Round(lex, 2);
            }
        }


        public double FracExposure
        {
            get{
                double val = 0;
                double t0 = 8 * 3600;
                double q = 8.5;
                double prefExp = t0 * Math.Pow(10, q);

                val = t0 * Math.Pow(10, 0.1*Lex);
                val /= prefExp;
                return Math.Round(val, 3);
            }
        }

        public static double TotalExposure(bool daily, IList<ExposureMeasurementItem> items)
        {
            if (items == null)
                return 0;
            
            if (daily)
            {
                double exposureSum = 0;
                foreach (ExposureMeasurementItem item in items)
                {
                    if(!float.IsNaN(item.Level))
                    exposureSum += (item.Duration.TotalSeconds * Math.Pow(10, 0.1 * item.Level));
                }
                exposureSum *= (1 / 28800F);
                return Math.Round(10 * Math.Log10(exposureSum), 2);
            }
            else
            {
                double total = 0;
                foreach (ExposureMeasurementItem item in items)
                {
                    if (!float.IsNaN(item.Level))
                    {
                        // ISO 1999, sum antilog(0.1Lex,8h)
                        total += Math.Pow(10, (0.1 * item.Lex));
                    }
                }

                double Lex8h = 10 * Math.Log10((1/5F) * total);
                return Math.Round(Lex8h, 2);
            }

        }

        #region events
        public event PropertyChangedEventHandler PropertyChanged;

        private void InvokePropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
        #endregion


        #region IComparable Members

        // Sort by date - if the identical (potentially with ms precision)
        // then default to declaration order
        public int CompareTo(object obj)
        {
            if (obj is ExposureMeasurementItem) {
                var res = measurement.StartTime.CompareTo((obj as ExposureMeasurementItem).measurement.StartTime);
                if (res == 0)
                {
                    // if number == obj.number then they're identical so should return 0
                    res = number.CompareTo((obj as ExposureMeasurementItem).number);
                }
                return res;
            }
            else
                throw new ArgumentException("Object is not an ExposureMeasuremntItem");
        }

        #endregion
    }
}
