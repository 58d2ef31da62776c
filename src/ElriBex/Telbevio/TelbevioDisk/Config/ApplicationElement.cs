/*
 * Maps one app element of the configuration file to typed properties (a required name, an optional
 * virtualstore and an optional nested extensions collection), each stored through the base
 * ConfigurationElement indexer.
 */
using System.Configuration;
using System.Diagnostics.CodeAnalysis;

namespace ElriBex.Telbevio.TelbevioDisk.Config {
    /// <summary>
    /// app要素に記載された情報を抽出するためのクラス。
    /// app要素内にある属性名を表すName、拡張子を表すExtensions、アプリケーションがオフライン操作を行った後、元ファイルと同期を取るタイミングを指定するVirtualStore、を保持する。
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
    public class ApplicationElement : ConfigurationElement {

        /// <summary>
        /// Marked required, so loading the configuration fails when an app element omits name.
        /// </summary>
        [ConfigurationProperty("name", IsRequired = true)]
        public string Name {
            get {
                return (string)this["name"];
            }
            set {
                this["name"] = value;
            }
        }

        [ConfigurationProperty("virtualstore", IsRequired = false)]
        public string VirtualStore {
            get {
                // The indexer key must equal the attribute name declared above.
                return (string)this["virtualstore"];
            }
            set {
                this["virtualstore"] = value;
            }
        }

        [ConfigurationProperty("extensions", IsRequired = false)]
        public ExtensionElementCollection Extensions {
            get {
                // The cast holds because the declared property type is ExtensionElementCollection.
                return (ExtensionElementCollection)this["extensions"];
            }
            set {
                this["extensions"] = value;
            }
        }
    }
}
