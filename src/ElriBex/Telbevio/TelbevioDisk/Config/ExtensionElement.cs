/*
 * One configuration entry pairing a file extension with an access value. Both attributes are
 * required, so an entry missing either is rejected when the configuration loads.
 */
using System.Configuration;

namespace ElriBex.Telbevio.TelbevioDisk.Config
{
public class ExtensionElement : ConfigurationElement
{
	
	
	public ExtensionElement() {
	}

	[ConfigurationProperty("extension", IsRequired=true)]
	public string Extension {
	    get { return (string)this["extension"]; }
        set { this["extension"] = value; }
	}

	[ConfigurationProperty("access", IsRequired=true)]
	public string Access {
	    get { return (string)this["access"]; }
	    set { this["access"] = value; }
	}
}
}
