namespace Sydevan.SydevanLibrary.PelvoTo
{
    /// <summary>
    /// A module's licence value as ProductLicenseActivation hands it out. Empty or non-numeric
    /// text counts as 0.
    /// </summary>
    public sealed class ModuleLicense
    {
        public ModuleLicense(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }

        public int ValueAsInt
        {
            get
            {
                int i;
                return int.TryParse(Value, out i) ? i : 0;
            }
        }

        public static explicit operator int(ModuleLicense moduleLicense)
        {
            return moduleLicense.ValueAsInt;
        }
    }
}
