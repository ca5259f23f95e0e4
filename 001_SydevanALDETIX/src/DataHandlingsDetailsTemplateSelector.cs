using System.Windows;
using System.Windows.Controls;

namespace Sydevan.ALDETIX
{
    public class DataHandlingsDetailsTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Select header template for DataHandling view if it has any dataSources otherwise select a blank template
        /// This will supress ListView headers for dataHandlings without any matching events
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Each call returns a new empty template, which renders nothing. FindResource searches
            // upward from the container and throws if DataHandlingDetailsTemplate is not found.
            var element = container as FrameworkElement;
            if (element is not null && item is not null && item is DataHandling)
            {
                if (!(item as DataHandling).HasMatchEvents)
                {
                    return new DataTemplate();
                }
                return (DataTemplate)element.FindResource("DataHandlingDetailsTemplate");
            }
            return new DataTemplate();
        }
    }
}
