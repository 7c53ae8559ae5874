/*
 * Loads the user's game settings from preferences.xml in the working directory, or fills in
 * defaults when that file is absent. EditPreferences builds a Glade dialog and fills its two combo
 * boxes from the PNG files in the Backgrounds folder and the subfolders of the Thoruses folder.
 * While the dialog is open, the change handlers load preview images for the chosen entries. Only
 * when the dialog returns OK are the choices copied back into preferences and written to disk with
 * XmlSerializer.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Gtk;
using Gdk;
using Glade;

namespace GThorusLines {
public class UserSettings {
	const string BACKGROUND_FOLDER = "Backgrounds";
	const string THORUSES_FOLDER = "Thoruses";

	[Glade.Widget] Dialog dlgSettings;
	[Glade.Widget] CheckButton cbxShowPath;
	[Glade.Widget] CheckButton cbxShowDestroyAnim;
	[Glade.Widget] Gtk.Image imgBackgroundTile;
	[Glade.Widget] Gtk.Image imgThorusSprite;
	[Glade.Widget] ComboBox cbxBackground;
	[Glade.Widget] ComboBox cbxThorusKind;

	public Preferences preferences;

	public UserSettings() {

		if (File.Exists("preferences.xml")) {
			TextReader reader = new StreamReader("preferences.xml");
			XmlSerializer serializer = new XmlSerializer(typeof(Preferences));
			preferences = (Preferences)serializer.Deserialize(reader);
			reader.Close();
		} else {
			preferences = new Preferences();

			preferences.backgroundTile = BACKGROUND_FOLDER + "/default.png";
			preferences.showAnimation = true;
			preferences.showMoveTrail = true;
			// The trailing slash matters: EditPreferences matches this value with
			// EndsWith(dir.Name + "/").
			preferences.thorusType = THORUSES_FOLDER + "/default/";
		}
	}

	public bool EditPreferences() {
		bool retValue = false;
		Glade.XML xml;

		xml = new Glade.XML(null, "gladesharp1.glade", "dlgSettings", null);
		// Autoconnect binds the [Glade.Widget] fields and the on_..._changed handlers, so it must
		// run before any widget field is used.
		xml.Autoconnect(this);

		// populate display
		cbxShowPath.Active = preferences.showMoveTrail;
		cbxShowDestroyAnim.Active = preferences.showAnimation;

		int idx = 0;

		DirectoryInfo info = new DirectoryInfo(BACKGROUND_FOLDER);

		foreach(FileInfo file in info.GetFiles("*.png")) {	
			// Strips the four-character ".png", e.g. "default.png" becomes "default".
			string fileNoExt = file.Name.Substring(0, file.Name.Length - 4);
			cbxBackground.AppendText(fileNoExt);
			// idx is incremented only for entries that do not match. For example, with a.png and
			// default.png and a stored "Backgrounds/default.png", a.png raises idx to 1 and
			// default.png selects entry 1.
			if (preferences.backgroundTile.EndsWith(file.Name))
				cbxBackground.Active = idx;
			else
				idx++;
		}

		idx = 0;

		info = new DirectoryInfo(THORUSES_FOLDER);
		foreach(DirectoryInfo dir in info.GetDirectories()) {
			cbxThorusKind.AppendText(dir.Name);
			if (preferences.thorusType.EndsWith(dir.Name + "/"))
				cbxThorusKind.Active = idx;
			else
				idx++;
		}


		dlgSettings.Show();

		// Run blocks until the dialog returns a response, and only OK saves the changes.
		if (dlgSettings.Run() == (int) ResponseType.Ok) {

			preferences.showMoveTrail = cbxShowPath.Active;
			preferences.showAnimation = cbxShowDestroyAnim.Active;

			TreeIter iter;

			cbxBackground.GetActiveIter(out iter);
			// Rebuilds the path from the displayed name, e.g. "default" becomes
			// "Backgrounds/default.png".
			preferences.backgroundTile =  BACKGROUND_FOLDER + "/" + cbxBackground.Model.GetValue(iter,0) + ".png";				
			cbxThorusKind.GetActiveIter(out iter);
			preferences.thorusType =  THORUSES_FOLDER + "/" + cbxThorusKind.Model.GetValue(iter,0) + "/";
	
			SaveProperties();

			retValue = true;
		}

		dlgSettings.Hide();

		return retValue;
	}

	protected void on_cbxBackground_changed(object o, EventArgs args){
		
		TreeIter iter;
		
		cbxBackground.GetActiveIter(out iter);
		
		imgBackgroundTile.Pixbuf = new Pixbuf(BACKGROUND_FOLDER + "/" + cbxBackground.Model.GetValue(iter,0) + ".png");	
	}

	protected void on_cbxThorusKind_changed(object o, EventArgs args){
		
		TreeIter iter;
		
		cbxThorusKind.GetActiveIter(out iter);
		string baseDir = THORUSES_FOLDER + "/" + cbxThorusKind.Model.GetValue(iter,0);
		// Without a preview.png, the first frame of the anim-blue animation is shown instead.
		if (!File.Exists(baseDir + "/preview.png"))
			baseDir = baseDir + "/anim-blue/0001.png";
		else
			baseDir = baseDir + "/preview.png";

		imgThorusSprite.Pixbuf = new Pixbuf(baseDir);	
	}

	void SaveProperties() {
		// Overwrites preferences.xml in the working directory, which is the file the constructor
		// reads.
		TextWriter textWriter = new StreamWriter("preferences.xml");
		XmlSerializer serializer = new XmlSerializer(typeof(Preferences));
		serializer.Serialize(textWriter, preferences);
		textWriter.Close();		
	}

}
}
