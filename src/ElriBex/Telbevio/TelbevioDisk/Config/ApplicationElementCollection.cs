/*
 * Collection behind the "applications" setting: child entries are read from application elements
 * and keyed by their Name. Get(int) returns the entry at a position, while Get(string) and
 * Contains look entries up by name, with Get returning null when none matches.
 */
using System.Configuration;

namespace ElriBex.Telbevio.TelbevioDisk.Config
{
    public class ApplicationElementCollection : ConfigurationElementCollection
    {
	
	    public ApplicationElementCollection() {
            AddElementName = "application";
	    }
	
	    public ApplicationElement Get( int index ) {
            return (ApplicationElement)BaseGet( index );
	    }
	
	    public ApplicationElement Get( string name ) {
            return BaseGet( name ) as ApplicationElement;
	    }
	
	    public bool Contains( string name ) {
            return BaseGet( name ) != null;
	    }

	    protected override ConfigurationElement CreateNewElement() {
		    return new ApplicationElement();
	    }

	    protected override object GetElementKey( ConfigurationElement element ) {
		    return (element as ApplicationElement).Name;
	    }
    }
}
