/*
 * A configuration section with an optional "mode" string and an "applications" collection whose
 * entries are keyed by name. Both properties read and write the section's underlying property
 * values.
 */
using System.Configuration;

namespace ElriBex.Telbevio.TelbevioDisk.Config
{
public class AccessControls : ConfigurationSection {

    private AccessControls () {
    }

    [ConfigurationProperty ("mode", IsRequired = false)]
    public string Mode {
        get {
            return (string) this ["mode"];
        }
        set {
            this ["mode"] = value;
        }
    }

    [ConfigurationProperty ("applications")]
    public ApplicationElementCollection Applications {
        get {
            return ( ApplicationElementCollection ) this ["applications"];
        }
        set {
            this ["applications"] = value;
        }
    }

}

}
