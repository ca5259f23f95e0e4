/*
 * Holds one data-handler rule as configured text (a name, a regular expression and an action) and
 * turns it into runnable form in TryCompile, which fills RegExCompiled and ActionCompiled or
 * records the reason in Error. Fields marked XmlIgnore carry only runtime results and are left out
 * when the rule is serialized as XML, and the parameterless constructor lets the serializer create
 * instances. A static counter shared by all rules caps how many compile attempts may succeed
 * against the licensed DataHandler count.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using Sydevan.SydevanLibrary;

namespace Sydevan.ALDETIX
{
    public class DataHandlerRuleTemplate : INotifyPropertyChanged
    {   
        public int maxNumDataHandlers { get { return Sydevan.SydevanLibrary.PelvoTo.ProductLicenseActivation.Default["DataHandler"].ValueAsInt; } }
        /// <summary>
        /// Shared by every rule and raised once for each TryCompile call that gets past the
        /// assembly check, whether or not compilation then succeeds.
        /// </summary>
        public static int numberInUse = 0;
        
        public string DataHandlerName { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public Regex RegExCompiled { get; set; }
        public string RegEx { get; set; }
        string action;
        public string Action
        {
            get { return action; }
            set
            {
                action = value;
                // Only Action raises PropertyChanged; changes to the other properties are not
                // announced to bound views.
                OnPropertyChanged("Action");
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public Type ActionCompiled { get; set; }
        public bool Enable { get; set; }
        public string Comment { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public string Error { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public bool HasError { get { return !string.IsNullOrEmpty(Error); } }

        public DataHandlerRuleTemplate(string DataHandlerName, string RegEx, string Action, bool enable)
        {
            this.DataHandlerName = DataHandlerName;
            this.RegEx = RegEx;
            this.Action = Action;
            Enable = enable;
        }

        public DataHandlerRuleTemplate()
        { }

	    public bool TryCompile(GlobalVariableDictionary G, Assembly dynamicAssembly)
		{		        
            // Returns before touching the counter, so a missing assembly does not use up a
            // licensed slot.
            if (dynamicAssembly == null)
            {
                Error = "Functions did not compile to DynamicBase class";
                return false;
            }
            numberInUse++;
            // The counter is raised before the test, so with a limit of 3 the first three calls
            // may compile and the fourth reports MaxNumModuleExceeded.
            if (numberInUse <= maxNumDataHandlers)
            {
                try
                {
                    RegExCompiled = Compiler.EvaluateRegEx(this.RegEx, G, dynamicAssembly);
                    ActionCompiled = Compiler.CompileAction(this.Action, dynamicAssembly);
                    // Clearing Error makes HasError false again after an earlier failed attempt.
                    this.Error = null;
                    return true;
                }
                catch (Exception e)
                {
                    this.Error = e.ToString();
                    return false;
                }
            }
            else
            {
                Error = String.Format(Sydevan.ALDETIX.Properties.Resources.MaxNumModuleExceeded, "DataHandler", maxNumDataHandlers);
                return false;
            }
		}

        public override string ToString()
        {
            return RegEx;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public bool IsValid { get { return IsValidDataHandlerName && !string.IsNullOrWhiteSpace(this.RegEx) && !string.IsNullOrWhiteSpace(this.Action); } }
        /// <summary>
        /// A name is valid only when it is not blank and contains none of the characters
        /// Path.GetInvalidFileNameChars reports.
        /// </summary>
        bool IsValidDataHandlerName { get { return !string.IsNullOrWhiteSpace(DataHandlerName) && DataHandlerName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0; } }
    }
}
