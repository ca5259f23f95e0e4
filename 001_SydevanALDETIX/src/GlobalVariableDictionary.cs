/*
 * Builds and holds the runtime objects of all configured variables keyed by name, and offers
 * lookups that return a default instead of throwing when a name is missing.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace Sydevan.ALDETIX
{
    public class GlobalVariableDictionary : ConcurrentDictionary<string, object>
    {
        public static GlobalVariableDictionary FromGlobalVariableList(Controller controller)
        {
            GlobalVariableDictionary G = new GlobalVariableDictionary();
            // OrderBy is stable, so configured order is kept within each CreateOrder rank.
            var vars = controller.GlobalVariables.OrderBy(gv => gv.CreateOrder);
            foreach (var v in vars)
            {
                try
                {
                    // The object is created before the name is tested, so a duplicate is built and
                    // then dropped. Errors are recorded on the variable and creation goes on with
                    // the rest, so a later variable that refers to a failed one reports that it
                    // could not find it.
                    if (!G.TryAdd(v.Name, v.CreateInstance(G, controller)))
                    {
                        v.Error = Sydevan.ALDETIX.Properties.Resources.DuplicateName;
                        controller.ConfigurationHasErrors = true;
                    }
                    
                }
                catch (Exception e)
                {
                    v.Error = e.ToString();
                    controller.ConfigurationHasErrors = true;
                }
            }
            return G;
        }

        public bool HasVariable(string varname)
        {
            return !string.IsNullOrEmpty(varname) && ContainsKey(varname);
        }

        public string GetStringValue(string varname)
        {
            object obj = null;
            if (TryGetValue(varname, out obj))
            {
                return obj.ToString();
            }

            // A missing name gives an empty string rather than null.
            return string.Empty;
        }

        public object GetObject(object ID)
        {
            if (ID != null)
            {
                var varName = ID.ToString();
                // Returns null for a null ID, an empty name or an unknown name.
                if (HasVariable(varName))
                {
                    object value;
                    if (TryGetValue(varName, out value))
                    {
                        return value;
                    }
                }
            }
            return null;
        }

        public EnkeyLight GetEnkeyLight(object lightID)
        {
            var light = GetObject(lightID);
            if (GlobalVariable.IsOfTypeEnkeyLight(light))
            {
                return (EnkeyLight)light;
            }
            return null;
        }
    }
}
