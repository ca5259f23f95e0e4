/*
 * Tells a WPF binding whether the function file named by the bound string has any compiler errors.
 * It looks the name up in FunctionCompilerErrors and gives false when the name is absent. The
 * dictionary must be assigned before the first conversion.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace Sydevan.ALDETIX
{
    public class FunctionHasErrorConverter : IValueConverter
    {
        public IDictionary<string, ICollection<CompilerError>> FunctionCompilerErrors
        {
            get;
            set;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string filename = value as string;

            // True only when the key exists and its error collection holds at least one entry.
            return (FunctionCompilerErrors.Keys.Contains(filename)) ? FunctionCompilerErrors[filename].Count > 0 : false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
