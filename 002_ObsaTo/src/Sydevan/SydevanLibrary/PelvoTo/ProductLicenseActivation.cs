/*
 * Reads a signed license XML file once, picks the product license for one application, and turns
 * it into per-module license values served through the string indexer. A single instance is made
 * by CreateProductLicenseActivation, whose private constructor loads the file, checks its
 * signature and selects the product license, then starts a KeyCodeMeter when that selection is
 * valid. Cache updates from the meter feed CurrentTime, IsActive and the active key, which
 * recompute the expiry flags and raise PropertyChanged, including "Item[]" so bindings re-read the
 * indexer. Dispose stops the meter.
 */
using System;
using System.Linq;
using SecureKey;
using System.ComponentModel;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

#pragma warning disable 1591

namespace Sydevan.SydevanLibrary.PelvoTo
{
    public sealed class ProductLicenseActivation : INotifyPropertyChanged, IDisposable
    {
        #region singleton

        // The default ProductLicenseActivation, set by CreateProductLicenseActivation(), see property "Default"
        private static ProductLicenseActivation defaultInstance;

        /// <summary>
        /// When true, CalculateValue hands out module values without a key being online; IsValid is
        /// still required.
        /// </summary>
        public bool NonActiveMode { get; set; }

        public static ProductLicenseActivation Default
        {
            get
            {
                return defaultInstance;
            }
        }

        /// <summary>
        /// Only one instance may ever exist; a second call throws even after the first is disposed,
        /// since defaultInstance is never cleared.
        /// </summary>
        public static void CreateProductLicenseActivation(string sydevanLicensePath, string applicationName, string productLicenseID, DateTime softwareVersionDate)
        {
            if (defaultInstance != null)
            {
                throw new Exception("Default ProductLicenseActivation already created");
            }
            defaultInstance = new ProductLicenseActivation(sydevanLicensePath, applicationName, productLicenseID, softwareVersionDate);
        }

        #endregion

        /// <summary>
        /// Raised from KeyCodeMeterCacheUpdatedEventHandler with the KeyCodeMeter as sender, only
        /// when IsActive turns from false to true.
        /// </summary>
        public event EventHandler CodeMeterFound;

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #region Constructor & init

        public string SydevanLicensePath { get; private set; }
        public string ProductLicenseID { get; private set; }

        /// <summary>
        /// Compared with SupportDate when a product license is selected, never with CurrentTime.
        /// </summary>
        public DateTime SoftwareVersionDate { get; private set; }

        private XDocument sydevanLicenseXDocument;
        public XDocument SydevanLicenseXDocument
        {
            get { return sydevanLicenseXDocument; }
            private set { sydevanLicenseXDocument = value; }
        }

        /// <summary>
        /// Set only when the signature is valid; it stays null otherwise, or when no Application
        /// element has a matching Name, and then ActivateProductLicense can find no product
        /// license.
        /// </summary>
        public XElement ApplicationXElement { get; private set; }

        private XElement productLicenseXElement;
        /// <summary>
        /// Null until ActivateProductLicense finds a matching element; IsProductLicenseFound, the
        /// expiry dates, the allowed lists and the module values all read from it.
        /// </summary>
        private XElement ProductLicenseXElement
        {
            get { return productLicenseXElement; }
            set { productLicenseXElement = value; }
        }

        private bool isSignatureValid;
        public bool IsSignatureValid
        {
            get { return isSignatureValid; }
            private set { isSignatureValid = value; }
        }

        private bool isActive;
        public bool IsActive
        {
            get { return isActive; }
            private set
            {
                if (isActive != value)
                {
                    isActive = value;
                    OnPropertyChanged("IsActive");
                    // "Item[]" tells bindings that indexer results may differ, since
                    // CalculateValue depends on IsActive.
                    OnPropertyChanged("Item[]");
                }
            }
        }


        private string activeKey;
        public string ActiveKey
        {
            // Copied from the KeyCodeMeter on each cache update, like ActiveProductCode below.
            get { return activeKey; }
            private set
            {
                if (activeKey != value)
                {
                    activeKey = value;
                    OnPropertyChanged("ActiveKey");
                }
            }

        }

        private string activeProductCode;
        public string ActiveProductCode
        {
            get { return activeProductCode; }
            private set
            {
                if (activeProductCode != value)
                {
                    activeProductCode = value;
                    OnPropertyChanged("ActiveProductCode");
                }
            }
        }

        private KeyCodeMeter keyCodeMeter;
        private KeyCodeMeter KeyCodeMeter
        {
            get { return keyCodeMeter; }
            set { keyCodeMeter = value; }
        }

        public string ApplicationName { get; private set; }

        // find our productcode
        int DefaultProductCode
        {
            get
            {
                // Throws for an application name with no mapping; it is read only when a Key's
                // ProductCode text isn't an integer.
                return (int)DefaultProductCodeForApplication(ApplicationName);
            }
        }

        // use CurrentTime
        DateTime currentTime;
        public DateTime CurrentTime
        {
            get { return currentTime; }
            private set
            {
                // Every assignment, even of the same value, raises PropertyChanged and recomputes
                // the license and trial flags; this is the only place they are recomputed, so they
                // follow the selected license's dates only once CurrentTime is set again, which
                // the KeyCodeMeter cache handler does.
                currentTime = value;
                OnPropertyChanged("CurrentTime");

                SetIsExpired();

            }
        }

        /// <summary>
        /// A missing LicenseDate counts as not expired and a missing TrialDate as expired, so a
        /// product license without a trial date goes straight to its license values.
        /// </summary>
        private void SetIsExpired()
        {
            // treat null as unexpired date
            IsLicenseDateExpired = IsDateExpired(LicenseDate, false);
            // treat null as expired date
            IsTrialDateExpired = IsDateExpired(TrialDate, true);
        }

        // expire dates
        public DateTime? LicenseDate
        {
            get
            {
                return getExpireDate("LicenseDate");
            }
        }

        public DateTime? TrialDate
        {
            get
            {
                return getExpireDate("TrialDate");
            }
        }

        public DateTime? SupportDate
        {
            get
            {
                return getExpireDate("SupportDate");
            }
        }

        bool isSupportDateExpired;
        public bool IsSupportDateExpired
        {
            get { return isSupportDateExpired; }
            // Set only by ActivateProductLicense from SoftwareVersionDate, so it doesn't change as
            // time passes.
            private set { isSupportDateExpired = value; }
        }


        private bool isLicenseDateExpired;
        public bool IsLicenseDateExpired
        {
            get
            {
                return isLicenseDateExpired;
            }
            private set
            {
                if (isLicenseDateExpired != value)
                {
                    isLicenseDateExpired = value;
                    OnPropertyChanged("IsLicenseDateExpired");
                    OnPropertyChanged("Item[]");
                }
            }
        }

        /// <summary>
        /// Compares date parts only and strictly: a date is still unexpired during its own day and
        /// expired from the next day, so a CurrentTime late on the expiry day returns false.
        /// </summary>
        private bool IsDateExpired(DateTime? date, bool nullValue)
        {
            if (!date.HasValue)
            {
                return nullValue;
            }
            return CurrentTime.Date > date.Value.Date;
        }

        private bool isTrialDateExpired;
        public bool IsTrialDateExpired
        {
            get
            {
                return isTrialDateExpired;
            }
            private set
            {
                if (isTrialDateExpired != value)
                {
                    isTrialDateExpired = value;

                    OnPropertyChanged("IsTrialDateExpired");
                    OnPropertyChanged("Item[]");
                }
            }
        }

        #endregion

        #region public interface

        public IEnumerable<string> AllowedLanguages
        {
            get
            {
                if (!IsProductLicenseFound)
                {
                    return Enumerable.Empty<string>();
                }
                // Takes every Language descendant anywhere under the selected product license;
                // AllowedKeys below does the same for KeySerial.
                return ProductLicenseXElement.Descendants("Language").Select(lang => lang.Value);
            }
        }

        public IEnumerable<string> AllowedKeys
        {
            get
            {
                if (!IsProductLicenseFound)
                {
                    return Enumerable.Empty<string>();
                }
                return ProductLicenseXElement.Descendants("KeySerial").Select(key => key.Value);
            }
        }

        // the following returns non empty enumerable when xml is loaded
        public IEnumerable<string> AvailableProductLicenseIDs
        {
            get
            {
                if (!IsLoaded)
                {
                    return Enumerable.Empty<string>();
                }
                // Searches the whole document and needs only IsLoaded, not a valid signature;
                // SingleOrDefault throws if two Application elements share the name.
                var application = SydevanLicenseXDocument.Descendants("Application").Where(px => px.Attribute("Name").Value == ApplicationName).SingleOrDefault();
                if (application == null)
                {
                    return Enumerable.Empty<string>();
                }
                return application.Descendants("ProductLicense").Select(pl => pl.Attribute("ID").Value);
            }
        }

        public IEnumerable<string> getAvailableLanguagesForProductLicenseID(string productLicenseID)
        {
            // Unlike AvailableProductLicenseIDs, this depends on ApplicationXElement, so it
            // returns nothing while the signature is invalid.
            if (ApplicationXElement != null)
            {
                var pl = ApplicationXElement.Descendants("ProductLicense").Where(px => px.Attribute("ID").Value == productLicenseID).SingleOrDefault();
                if (pl == null)
                {
                    return Enumerable.Empty<string>();
                }
                return pl.Descendants("Language").Select(lang => lang.Value);
            }
            else
                return Enumerable.Empty<string>();
        }

        // ctor, called only by CreateProductLicenseActivation()
        private ProductLicenseActivation(String sydevanLicensePath, string applicationName, string productLicenseID, DateTime softwareVersionDate)
        {
            this.SydevanLicensePath = sydevanLicensePath;
            this.ProductLicenseID = productLicenseID;
            SoftwareVersionDate = softwareVersionDate;
            ApplicationName = applicationName;

            IsLoaded = false;
            IsSignatureValid = false;

            // defaults: not active, time expired, support exired
            isActive = false;
            // Fields are set directly so no PropertyChanged is raised for them; currentTime holds
            // MaxValue only until the CurrentTime assignment below.
            currentTime = DateTime.MaxValue;
            isLicenseDateExpired = true;
            isTrialDateExpired = true;
            isSupportDateExpired = true;
            NonActiveMode = false;

            // The setter runs SetIsExpired while no product license is selected: LicenseDate is
            // null so IsLicenseDateExpired becomes false, and TrialDate is null so
            // IsTrialDateExpired stays true.
            CurrentTime = DateTime.Now;


            XmlDocument xmlDocument = null;


            // load doc
            try
            {
                xmlDocument = new XmlDocument();
                // With no resolver, loading won't fetch external DTDs or entities the file refers
                // to.
                xmlDocument.XmlResolver = null;
                // A missing file or malformed XML only leaves IsLoaded false; no exception from
                // loading leaves the constructor.
                xmlDocument.Load(SydevanLicensePath);
                SydevanLicenseXDocument = ToXDocument(xmlDocument);
                IsLoaded = true;
            }
            catch (Exception)
            {
                IsLoaded = false;
            }

            // check signature
            if (IsLoaded)
            {
                // The signature is checked on the XmlDocument as loaded, not on the XDocument
                // copy.
                IsSignatureValid = ObsaTo.SydevanLicenseChecking.CheckSydevanLicense(xmlDocument);
                if (IsSignatureValid)
                {
                    ApplicationXElement = SydevanLicenseXDocument.Descendants("Application").Where(px => px.Attribute("Name").Value == ApplicationName).SingleOrDefault();
                    ActivateProductLicense(ProductLicenseID);
                }
            }
        }


        // invoked in constructor and from GUI, when signature is ok, but product license returned is not found, or
        // when productlicense found we need to check dates - invoke here again
        public bool ActivateProductLicense(string ProductLicenseID)
        {
            // Acts only while no product license is selected; once one is found, later calls
            // change nothing, not even the support flag, and just return IsValid.
            if (NeedsAskProductLicense)
            {
                // SingleOrDefault throws if two ProductLicense elements under the application
                // share the ID; a missing application leaves the selection null.
                ProductLicenseXElement = ApplicationXElement == null ? null : ApplicationXElement.Descendants("ProductLicense").Where(px => px.Attribute("ID").Value == ProductLicenseID).SingleOrDefault();
                if (IsProductLicenseFound)
                {
                    IsSupportDateExpired = CalculateIsSupportDateExpired();

                    // The KeyCodeMeter starts only when the support date covers the software
                    // version; otherwise no polling happens and IsActive stays false.
                    if (IsValid)
                    {
                        StartCodeMeter();
                    }
                }
            }
            return IsValid;
        }

        // when all valid, then false
        public bool NeedsAskProductLicense
        {
            get
            {
                // When signature is okay, but product license is not found, then we construct an id for the user
                return IsLoaded && IsSignatureValid && !IsProductLicenseFound;
            }
        }

        public bool IsLoaded { get; private set; }

#pragma warning disable 108
        public bool IsProductLicenseFound
#pragma warning restore 108
        {
            get { return ProductLicenseXElement != null; }
        }


        // True if signature valid and productlicense found, and software is within support dates
        public bool IsValid
        {
            get
            {
                // License and trial expiry don't affect validity; they only decide which value
                // CalculateValue hands out.
                return IsLoaded && IsSignatureValid && IsProductLicenseFound && !IsSupportDateExpired;
            }
        }

        private bool CalculateIsSupportDateExpired()
        {
            // if there is no support date at all then assume that its always expired.
            if (!SupportDate.HasValue)
            {
                return true;
            }
            // A software version dated one day after SupportDate gives true; the same day gives
            // false, because only date parts are compared.
            return SoftwareVersionDate.Date > SupportDate.Value.Date;
        }

        #endregion

        #region Codemeter access

        private void StartCodeMeter()
        {
            // The dictionary groups the selected license's key serials by product code; the
            // callback is assigned before Init and StartPolling so it is in place before polling
            // begins.
            KeyCodeMeter = new KeyCodeMeter(getProductCodeToKeysDictionary());
            KeyCodeMeter.CacheUpdated = KeyCodeMeterCacheUpdatedEventHandler;
            KeyCodeMeter.Init();
            KeyCodeMeter.StartPolling();
        }

        public void KeyCodeMeterCacheUpdatedEventHandler()
        {
            bool wasActive = IsActive; // for later

            // Setting CurrentTime first recomputes the expiry flags from the key's clock, so any
            // "Item[]" change raised by IsActive already sees current flags.
            CurrentTime = KeyCodeMeter.CurrDateTime;

            // call changes the other properties
            IsActive = KeyCodeMeter.Online;
            ActiveKey = KeyCodeMeter.SearchDetails;
            ActiveProductCode = KeyCodeMeter.ProductCode;

            // codemeter found event
            if (!wasActive && IsActive)
            {
                if (CodeMeterFound != null)
                {
                    CodeMeterFound(KeyCodeMeter, EventArgs.Empty);
                }
            }

        }

        #endregion

        #region Getting values / calculating values

        private string GetXElementValue(string moduleLicenseID, string valueType)
        {
            if (IsProductLicenseFound)
            {
                // find the module license
                var ml = ProductLicenseXElement.Descendants("ModuleLicense").Where(px => px.Attribute("ModuleID").Value == moduleLicenseID).SingleOrDefault();
                if (ml != null)
                {
                    // The module license is expected to have a child element named by valueType.
                    return ml.Element(valueType).Value;
                }
                return string.Empty;
            }
            return string.Empty;
        }

        private String CalculateValue(String moduleLicenseID)
        {
            // ok, we have an approved signature
            if(IsValid)
            {
                // Values are given only with a valid license and either an online key or
                // NonActiveMode; every other case returns an empty string.
                if (NonActiveMode || IsActive)
                {
                    // setup our values based on what's available/expired
                    String keyValue, trialvalue, licensevalue;

                    // Trial not expired with TrialValue empty and LicenseValue "A" gives "A";
                    // trial expired and license not expired gives "A"; both expired gives an empty
                    // string.
                    trialvalue = GetXElementValue(moduleLicenseID, "TrialValue");
                    licensevalue = GetXElementValue(moduleLicenseID, "LicenseValue");

                    // IF TRIAL PERIOD EXPIRES THEN OK, GET LICENSE ELSE GET TRIAL
                    if (IsTrialDateExpired)
                    {
                        // IF LICENSE EXPIRES THEN RETURN EMPTY ELSE RETURN LICENSE
                        if (IsLicenseDateExpired)
                        {
                            keyValue = string.Empty;
                        }
                        else
                        {

                            keyValue = licensevalue;
                        }
                    }
                    else
                    {
                        // if trial value for given module is empty and its not expired, then use the license value
                        if (trialvalue == string.Empty)
                        {
                            keyValue = licensevalue;
                        }
                        else
                        {
                            keyValue = trialvalue;
                        }
                    }
                    return keyValue;
                }
            }
            return string.Empty;
        }

        public ModuleLicense this[string moduleLicenseID]
        {
            get
            {
                // A new ModuleLicense is built on every read, so each access reflects the state at
                // that moment.
                return new ModuleLicense(CalculateValue(moduleLicenseID));
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // KeyCodeMeter exists only if ActivateProductLicense started it; the instance stays
            // the Default after disposal.
            if (KeyCodeMeter != null)
            {
                KeyCodeMeter.StopPolling();
                KeyCodeMeter.DeInit();
            }
        }

        #endregion

        public uint DefaultProductCodeForApplication(string applicationName)
        {
            switch (applicationName)
            {
                case "CO":
                    return 1;
                case "ASMS":
                    return 2;
                case "ALDETIX":
                    return 3;
                case "ASOM":
                    return 4;
            }
            // An unmapped application name only fails here, when a key's product code needs the
            // fallback.
            throw new Exception("No corresponding productcode found");
        }

        /// <summary>
        /// Requires a selected product license. Key serials are grouped by product code; for
        /// example, with application "ALDETIX", keys with codes "2", "", "2" give {2: [first, third],
        /// 3: [second]}.
        /// </summary>
        public Dictionary<int, List<string>> getProductCodeToKeysDictionary()
        {
            // Requires a selected product license; it is called only from StartCodeMeter, after
            // one is found.
            Dictionary<int, List<string>> retval = new Dictionary<int, List<string>>();

            // Groups every Key descendant; a ProductCode that isn't an integer falls back to
            // DefaultProductCode and so merges with the keys that carry that code.
            foreach (var productcodeXElement in ProductLicenseXElement.Descendants("Key").GroupBy(kx => ProductCodeOrDefault(kx.Element("ProductCode").Value)))
            {
                retval.Add(productcodeXElement.Key, productcodeXElement.Select(kx => kx.Element("KeySerial").Value).ToList() );

            }
            return retval;
        }

        private int ProductCodeOrDefault(string s)
        {
            int i;
            if (s != null)
            {
                // Surrounding whitespace and a leading sign are accepted; anything else, including
                // empty text, falls back to the default.
                if (int.TryParse(s, out i))
                {
                    return i;
                }
            }
            return DefaultProductCode;
        }

        public static XDocument ToXDocument(XmlDocument xmlDocument)
        {
            using (var nodeReader = new XmlNodeReader(xmlDocument))
            {
                // Moves to the root element first, so XDocument.Load starts at the document
                // content.
                nodeReader.MoveToContent();
                return XDocument.Load(nodeReader);
            }
        }

        private DateTime? getExpireDate(string dateName)
        {
            if (IsProductLicenseFound)
            {
                // Reads ExpireDates and then the child named dateName from the selected product
                // license; without a selection the date is null.
                return ParseDateTimeXElement(ProductLicenseXElement.Element("ExpireDates").Element(dateName));
            }
            return null;
        }

        private static DateTime? ParseDateTimeXElement(XElement xElement)
        {
            // An element with no content means no date; otherwise the text is parsed by
            // DateTime.Parse under the current culture, which throws on text it can't read.
            if (xElement.IsEmpty)
            {
                return null;
            }
            return DateTime.Parse(xElement.Value);
        }

    }
}
