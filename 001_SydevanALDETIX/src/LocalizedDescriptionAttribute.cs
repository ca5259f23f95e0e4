/*
 * Gives a display name that is looked up in the project's resources by key at each read, using the
 * current UI culture. A key that is missing gives null.
 */
using System.Text;
using System.ComponentModel;

namespace Sydevan.ALDETIX
{
    public class LocalizedDescriptionAttribute : DisplayNameAttribute
    {
        private readonly string _resourceName;

        public LocalizedDescriptionAttribute(string resourceName)
        {
            this._resourceName = resourceName;
        }

        public override string DisplayName
        {
            get
            {
                return Sydevan.ALDETIX.Properties.Resources.ResourceManager.GetString(_resourceName);
            }
        }
    }
}
