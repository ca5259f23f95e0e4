/*
 * Supplies a fixed display name that is paired with a culture. DisplayName returns the given
 * description text, and Culture holds the CultureInfo built from cultureName, whose constructor
 * throws for a name the runtime does not know.
 */
using System.ComponentModel;
using System.Globalization;

namespace Sydevan.ALDETIX
{
    public class DescriptionAttribute : DisplayNameAttribute
    {
        private readonly CultureInfo culture;
        private readonly string description;

        public DescriptionAttribute(string cultureName, string description)
        {
            this.culture = new CultureInfo(cultureName);
            this.description = description;
        }

        public override string DisplayName
        {
            get
            {
                return this.description;
            }
        }

        public CultureInfo Culture
        {
            get
            {
                return culture;
            }
        }
    }
}
