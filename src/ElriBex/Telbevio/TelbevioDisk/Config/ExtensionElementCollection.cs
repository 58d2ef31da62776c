/*
 * Configuration collection whose child entries are read from extension elements and keyed by their
 * Extension value. Get(int) works by position, while Get(string) and Contains look entries up by
 * extension, with Get returning null when none matches.
 */
using System.Configuration;

namespace ElriBex.Telbevio.TelbevioDisk.Config
{
public class ExtensionElementCollection : ConfigurationElementCollection
{
	
	public ExtensionElementCollection() {
        AddElementName = "extension";
	}
	
	public ExtensionElement Get( int index ) {
        return (ExtensionElement)BaseGet( index );
	}
	
	public ExtensionElement Get( string name ) {
        return BaseGet( name ) as ExtensionElement;
	}
	
	public bool Contains( string name ) {
        return BaseGet( name ) != null;
	}

	protected override ConfigurationElement CreateNewElement() {
		return new ExtensionElement();
	}

	protected override object GetElementKey( ConfigurationElement element ) {
		return (element as ExtensionElement).Extension;
	}
}
}
