/*
 * Shows reflected methods as readable signatures in WPF. The converter hands any MethodInfo to the
 * MethodSignature extension, and any other value gives an empty string.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Data;
using System.Globalization;

namespace Sydevan.ALDETIX
{
    class MethodInfo2FullSignatureConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var methodInfo = value as System.Reflection.MethodInfo;
            return (methodInfo != null) ? methodInfo.MethodSignature() : string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public static class MethodInfoExtension
    {
        public static string MethodSignature(this MethodInfo mi)
        {
            // Each parameter becomes "TypeName name". Type.Name has no namespace, and generic
            // types keep their arity suffix, for example List`1.
            var parameterStrings =
                from p in mi.GetParameters()                // Get the parameters of the method into ParameterInfo,
                select string.Format("{0} {1}", p.ParameterType.Name, p.Name); // and then convert these to strings

            var parameterTypes = parameterStrings.ToArray();
            // Example: int Add(int a, int b) gives "Int32 Add(Int32 a,Int32 b)". There is no space
            // after the comma, and a method without parameters gives "()".
            return string.Format("{0} {1}({2})", mi.ReturnType.Name, mi.Name, string.Join(",", parameterTypes));
        }
    }
}
