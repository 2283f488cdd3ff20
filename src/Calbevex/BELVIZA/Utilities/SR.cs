/*
 * Looks up localized text in the assembly's string resources and feeds it into component-model
 * attributes. The static constructor builds one shared ResourceManager for a type whose full name
 * ends in "Strings". GetString and GetOrReturnString then look ids up in the current UI culture.
 * The attribute subclasses pass their id through GetString, either at construction or on the first
 * read of Description or DisplayName, and replace the stored id with the text found.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Globalization;

namespace Calbevex.BELVIZA.Utilities
{
    internal class SR
    {
        static SR()
        {
            // Get the executing assembly.
            Assembly callingAssembly = Assembly.GetExecutingAssembly();

            // Get the matching resource type (to create a Resource Manager for).
            foreach (var type in callingAssembly.GetTypes())
            {
                // The first match in GetTypes order wins, and any later type ending in "Strings"
                // is ignored.
                if (type.FullName.EndsWith("Strings"))
                {
                        ResourceManager = new ResourceManager(type.FullName, callingAssembly);
                        return;
                }
            }

            // An exception thrown from a static constructor surfaces as a
            // TypeInitializationException on every later use of SR.
            throw new Exception("No Resource found with Strings");
        }

        /// <summary>
        /// Returns the localized string for the given id; logs an error when it is missing.
        /// </summary>
        public static string GetString(string stringID)
        {
            string retVal = null;
            CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
            retVal = ResourceManager.GetString(stringID, culture);

            // A missing id is logged and its null or empty result is still returned, so callers
            // get no text back, not the id.
            if (string.IsNullOrEmpty(retVal))
            {
                Log.WriteError($"Missing string resource: {stringID}.\nAssembly: {Assembly.GetExecutingAssembly().FullName}.");
            }
            return retVal;
        }

        /// <summary>
        /// Unlike GetString, this falls back to the input itself and logs nothing. Null, empty or
        /// whitespace input is returned unchanged without a lookup.
        /// </summary>
        public static string GetOrReturnString(string text)
        {
            if (!string.IsNullOrWhiteSpace(text))
            {
                CultureInfo culture = Thread.CurrentThread.CurrentUICulture;

                string value = ResourceManager.GetString(text, culture);

                if( !string.IsNullOrEmpty(value))
                    text = value;                
            }
            return text;
        }

        #region Private data member

        private static ResourceManager ResourceManager;
        #endregion
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    internal class SRCategoryAttribute : CategoryAttribute
    {
        public SRCategoryAttribute(string stringID) : base(stringID) { }

        /// <summary>
        /// CategoryAttribute calls this to turn the id given to its constructor into the shown
        /// category.
        /// </summary>
        protected override string GetLocalizedString(string stringID)
        {
            return SR.GetString(stringID);
        }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    internal class SRDefaultValueAttribute : DefaultValueAttribute
    {
        /// <summary>
        /// The lookup runs at construction, so the default follows the UI culture in effect when
        /// the attribute is created.
        /// </summary>
        public SRDefaultValueAttribute(string stringID) : base(SR.GetString(stringID)) { }

    }


    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    internal class SRDescriptionAttribute : DescriptionAttribute
    {
        private bool Localized;

        public SRDescriptionAttribute(string stringID) : base(stringID)
        {
            Localized = false;
        }

        public override string Description
        {
            get
            {
                // The flag keeps the lookup to one run. After it, DescriptionValue holds
                // translated text, and a second lookup would treat that text as an id.
                if (!Localized)
                {
                    Localized = true;
                    DescriptionValue = SR.GetString(DescriptionValue);
                }

                return base.Description;
            }
        }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    internal class SRDisplayNameAttribute : DisplayNameAttribute
    {
        private bool Localized;

        public SRDisplayNameAttribute(string stringID): base(stringID)
        {
            Localized = false;
        }

        public override string DisplayName
        {
            get
            {
                if (!Localized)
                {
                    Localized = true;
                    // This is the same one-time swap as in SRDescriptionAttribute.
                    DisplayNameValue = SR.GetString(DisplayNameValue);
                }

                return base.DisplayName;
            }
        }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    internal class SRPropertyDescriptionAttribute : DescriptionAttribute
    {
        private bool Localized;
        private string PropertyName;

        public SRPropertyDescriptionAttribute(string stringID, string propertyName) : base(stringID)
        {
            Localized = false;
            PropertyName = propertyName;
        }

        public override string Description
        {
            get
            {
                if (!Localized)
                {
                    Localized = true;
                    // With an id whose text is "Max speed" and a propertyName of "Rate", this
                    // gives "Max speed (Property: Rate)". A missing id leaves only " (Property:
                    // Rate)".
                    DescriptionValue = SR.GetString(DescriptionValue) + " (Property: " + PropertyName + ")";
                }

                return base.Description;
            }
        }
    }
}
