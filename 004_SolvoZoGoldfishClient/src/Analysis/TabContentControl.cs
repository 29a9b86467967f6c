/*
 * Base WPF control for plugin tab content, requiring a Refresh method and the owning
 * IAnalysisModuleTab.
 */
using SolvoZo.Goldfish.Client.Analysis;
using System.Windows.Controls;

namespace SolvoZo.Goldfish.Client.Analysis
{
    public abstract class TabContentControl : UserControl
    {
        public abstract void Refresh();
        public abstract IAnalysisModuleTab AnalysisModule { get; }
    }
}
