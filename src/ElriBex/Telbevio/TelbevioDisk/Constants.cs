/*
 * Supplies fixed names for the mutex, volume label, resource file and help file. It also loads the
 * resource messages embedded in this assembly under DEFAULT_NAMESPACE when the class is first
 * initialized, and LoadResource can be called again directly.
 */
using System;
using ElriBex.Common.Resource;

namespace ElriBex.Telbevio.TelbevioDisk
{
    public class Constants
    {
        // VOLUME_LABELには半角10文字以上、全角6文字以上入らないよう注意
        public const String MUTEX_NANE = "BMST Client AP";
        public const String VOLUME_LABEL = "BMST Client AP";

        // XMLResource
        public const String RESOURCE_FILE = "TelbevioDiskResource";
        public const String HLEP_FILE = @"Client AP.chm";

        public const String DEFAULT_NAMESPACE = "ElriBex.Telbevio.TelbevioDisk";


        /// <summary>
        /// Private, so the class is used only through its static members.
        /// </summary>
        private Constants()
        {
        }
        static Constants()
        {
            // enumも含め、ResourceMessageを定義しているアセンブリ内に定義する必要あり
            LoadResource();
        }
        public static void LoadResource()
        {
            ResourceMessage.LoadResource(DEFAULT_NAMESPACE, RESOURCE_FILE, System.Reflection.Assembly.GetExecutingAssembly());
        }
    }
}
