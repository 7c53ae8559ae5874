/*
 * XML-serialized user settings: background tile path, sprite set, display toggles.
 */
using System.Xml.Serialization;

[XmlRootAttribute("preferences",Namespace="", IsNullable=false)]
public class Preferences 
{		
	public string backgroundTile;
	public string thorusType;
	public bool showMoveTrail;
	public bool showAnimation;
}
