/*
 * Sorts graph series into three tables (third-octave, octave and broadband) by name, labelling
 * each table first and filling all three once every series is routed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace SolvoZo.RTModule.Tiles
{
    public partial class TablesTile : UserControl
    {
        public TablesTile()
        {
            InitializeComponent();
        }

        public void Setup(List<GraphData> data)
        {
            Third.Setup(SolvoZo.RTModule.Language.ThirdOctave);
            Octave.Setup(SolvoZo.RTModule.Language.Octave);
            Broadband.Setup(SolvoZo.RTModule.Language.Broadband);

            // A null list leaves the tables labelled but unfilled.
            if (data == null)
                return;

            foreach (GraphData d in data)
            {
                // The upper-cased name is checked for "HZ3" before "HZ", because any name
                // containing "HZ3" also contains "HZ". For example, "63hz3" goes to Third, "63Hz"
                // to Octave and "LAeq" to Broadband.
                if (d.Name.ToUpper().Contains("HZ3"))
                {
                    Third.AddGraphDataToTable(d);
                }
                else if (d.Name.ToUpper().Contains("HZ"))
                {
                    Octave.AddGraphDataToTable(d);
                }
                else
                {
                    Broadband.AddGraphDataToTable(d);
                }
            }

            // Tables are filled only after all series have been added.
            Third.AddDataToTable();
            Octave.AddDataToTable();
            Broadband.AddDataToTable();
        }
    }
}
