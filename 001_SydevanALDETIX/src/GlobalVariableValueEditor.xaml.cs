/*
 * Opens an editing window whose bindings work directly on the given GlobalVariableValue through
 * its DataContext. Two WPF validation rules for binding groups pass the IsValid of the group's
 * first item through as the validation result, one for SourceHandlingTemplate and one for
 * DataHandlerRuleTemplate.
 */
using System.Windows;
using System.Windows.Controls;

namespace Sydevan.ALDETIX
{
    public partial class GlobalVariableValueEditor : Window
    {
        public GlobalVariableValueEditor(GlobalVariableValue value)
        : base()
        {
            this.InitializeComponent();
            this.DataContext = value;
            
        }
    }

    class SourceHandlingTemplateValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // Expects a BindingGroup whose first item is a SourceHandlingTemplate. Otherwise a
            // null reference is dereferenced and the call throws.
            return new ValidationResult(((value as System.Windows.Data.BindingGroup).Items[0] as SourceHandlingTemplate).IsValid, "Invalid SourceHandlingTemplate");
        }
    }

    class DataHandlerRuleValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // Same pattern as the rule above, but the first item must be a
            // DataHandlerRuleTemplate.
            return new ValidationResult(((value as System.Windows.Data.BindingGroup).Items[0] as DataHandlerRuleTemplate).IsValid, "Invalid DataHandlerRuleTemplate");
        }
    }

}
