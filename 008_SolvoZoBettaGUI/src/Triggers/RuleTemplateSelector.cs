/*
 * Two DataTemplateSelectors that choose how a Rule is shown by looking up named resources from the
 * container upward. One selector uses a single DisplayRule template for every rule. The other
 * picks a template by the rule's runtime type.
 */
using System.Windows;
using System.Windows.Controls;

namespace SolvoZo.Betta.GUI.Triggers
{
    public class RuleTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            Rule rule = item as Rule;
            FrameworkElement element = container as FrameworkElement;
            if(rule != null && element != null)
            {
                // TryFindResource returns null when no DisplayRule resource is in scope, and that
                // null is returned as is.
                DataTemplate retval = element.TryFindResource("DisplayRule") as DataTemplate;
                return retval;
            }

            // Items that are not Rules, and containers that are not FrameworkElements, are left to
            // the base selector.
            return base.SelectTemplate(item, container);
        }
    }

    public class SelectedRuleTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            Rule rule = item as Rule;
            FrameworkElement element = container as FrameworkElement;
            if (rule != null && element != null)
            {
                // Checked in this order; any Rule that is none of these three types gets the
                // LevelRule template.
                if (rule is DoseRule)
                {
                    DataTemplate retval = element.TryFindResource("DoseRule") as DataTemplate;
                    return retval;
                }
                if (rule is RoCRule)
                {
                    DataTemplate retval = element.TryFindResource("RoCRule") as DataTemplate;
                    return retval;
                }
                if (rule is ToneRule)
                {
                    DataTemplate retval = element.TryFindResource("ToneRule") as DataTemplate;
                    return retval;
                }
                DataTemplate retval2 = element.TryFindResource("LevelRule") as DataTemplate;
                return retval2;
            }

            return base.SelectTemplate(item, container);
        }
    }
}
