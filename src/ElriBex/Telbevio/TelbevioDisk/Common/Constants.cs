/*
 * Provides shared application paths, registry locations and resource names, and sets the calling
 * thread's UI language. The static constructor loads the localized resources once, before the
 * first use of any static property or method. SetUICulture reads a saved language from the current
 * user's registry key. If that key is absent, it falls back to the system's language.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using ElriBex.Common.Resource;
using System.Reflection;
using System.Resources;
using System.Globalization;
using System.Security.Permissions;


namespace ElriBex.Telbevio.TelbevioDisk.Common
{
    public class Constants
    {
        public static string ApplicationDataDir
        {
            get
            {
                // The folder path is joined to APPLICATION_PATH with a trailing backslash, so
                // callers can append a file name directly.
                return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + APPLICATION_PATH + "\\";
            }
        }

        public static string CommonApplicationDataDir
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + APPLICATION_PATH + "\\";
            }
        }

        public const string TRASH_BOX_FOLDER_NAME = "ごみ箱";

        public const string APPLICATION_PATH = @"TELMETIA\MeshStorage Client AP";

        

        public const string RESOURCE_FILE = @"TelbevioDiskCommonLibraryResource";

        public const string DEFAULT_NAMESPACE = @"ElriBex.Telbevio.TelbevioDisk.Common";

        public const string REG_PATH = @"Software\TELMETIA\MeshStorage Client AP";

        public const string LANG_REG_KEY = @"Language";

        /// <summary>
        /// Reading a const member does not run this constructor, because const values are compiled
        /// into the calling code.
        /// </summary>
        static Constants()
        {
            LoadResource();
        }

        public static void LoadResource()
        {
            ResourceMessage.LoadResource(DEFAULT_NAMESPACE, RESOURCE_FILE, Assembly.GetExecutingAssembly());
        }

        public static void SetUICulture()
        {
            try
            {
                using (RegistryKey localKey = Registry.CurrentUser.OpenSubKey(REG_PATH))
                {
                    string lang = null;
                    // If the key exists but holds no Language value, lang stays null and the
                    // CultureInfo constructor throws. The catch then leaves the culture unchanged.
                    if (localKey != null)
                    {
                        lang = (string)localKey.GetValue(LANG_REG_KEY);
                    }
                    else if (CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "ja")
                    {
                        lang = "ja";
                    }
                    else
                    {
                        // Any non-Japanese system culture maps to English.
                        lang = "en";
                    }

                    // Only the current thread's UI culture changes.
                    Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);
                }
            }
            catch (System.Exception)
            {
            }
        }
    }
}
