/*
 * Runs the game's Driver, found by name through reflection, against a fresh per-test copy of the
 * art. Each test drives it three ways: by activating Glade widgets, by sending simulated GDK
 * button presses, and by writing its private fields such as board and score. The tests then check
 * fields, labels, screen pixels and the files the game writes. SetUp must change the current
 * folder before StartGame, because the game reads and writes relative paths such as highscores.hcl
 * and Thoruses/. WhenShown, the answered and answering fields, and the static exception handler
 * work together so that modal dialogs can be answered and their assertions reported from inside
 * GLib callbacks.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Gtk;
using NUnit.Framework;

namespace GThorusLines.Tests {

// Each test starts the game as Main does, in a temporary copy of art/, and drives the built window.
[TestFixture]
public class DriverTest {

	/// <summary>
	/// Lets the reflection helpers reach the Driver's private instance fields as well as public
	/// ones.
	/// </summary>
	const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
	/// <summary>
	/// The Driver type is looked up by name in the assembly that holds HighScore rather than named
	/// directly.
	/// </summary>
	static readonly Type DriverType = typeof(HighScore).Assembly.GetType("GThorusLines.Driver");
	/// <summary>
	/// Board cells hold values of this nested enum, so plain ints are boxed into it with
	/// Enum.ToObject before they are stored.
	/// </summary>
	static readonly Type ColorType = DriverType.GetNestedType("ElementColor");
	/// <summary>
	/// Integer values of ElementColor used by these tests; 0 is an empty cell, which is what
	/// BallCount and SetBoard rely on.
	/// </summary>
	const int RED = 1, BLUE = 2, GREEN = 3;

	/// <summary>
	/// GDK test hook that queues a synthetic button event at window coordinates and returns whether
	/// it could.
	/// </summary>
	[DllImport("libgdk-x11-2.0.so.0")]
	static extern bool gdk_test_simulate_button(IntPtr window, int x, int y, uint button, int modifiers, Gdk.EventType type);

	/// <summary>
	/// Working folder to restore in TearDown before the temporary folder is deleted.
	/// </summary>
	string home;
	string folder;
	object driver;
	/// <summary>
	/// Number of dialogs answered by WhenShown in the current test.
	/// </summary>
	int answered;
	/// <summary>
	/// Source id of a pending WhenShown poll, or 0 when none is pending, so TearDown knows whether
	/// to remove it.
	/// </summary>
	uint answering;
	/// <summary>
	/// Exception thrown inside a GLib callback, such as a failed assertion in a WhenShown fill; it
	/// is kept here because it cannot propagate to NUnit from there.
	/// </summary>
	static Exception inCallback;

	/// <summary>
	/// Installed once per type: an exception escaping a GLib callback is stored rather than ending
	/// the process, and TearDown then fails the test with it.
	/// </summary>
	static DriverTest() {
		GLib.ExceptionManager.UnhandledException += delegate(GLib.UnhandledExceptionArgs args) {
			inCallback = (Exception)args.ExceptionObject;
			args.ExitApplication = false;
		};
	}

	[SetUp]
	public void EnterArtFolder() {
		answered = 0;
		inCallback = null;
		home = Directory.GetCurrentDirectory();
		// A GUID name gives each test its own empty folder. Only PNG files are copied into it, so
		// no high-score or preferences file exists until the game writes one.
		folder = Path.Combine(Path.GetTempPath(), "gthoruslines-" + Guid.NewGuid().ToString("N"));
		CopyFolder(Path.Combine(Path.GetDirectoryName(typeof(DriverTest).Assembly.Location), "art"), folder);
		Directory.SetCurrentDirectory(folder);
	}

	[TearDown]
	public void LeaveArtFolder() {
		// Removes an unanswered poll so that it cannot fire during a later test.
		if (answering != 0)
			GLib.Source.Remove(answering);
		answering = 0;
		// Visible dialogs left from this test are hidden, so a later WhenShown will not answer
		// them.
		foreach (Gtk.Window window in Gtk.Window.ListToplevels())
			window.Hide();
		// The current folder is moved out of the temporary folder before it is deleted. The stored
		// callback failure is reported only after this cleanup has run.
		Directory.SetCurrentDirectory(home);
		Directory.Delete(folder, true);
		if (inCallback != null)
			Assert.Fail(inCallback.ToString());
	}

	/// <summary>
	/// Recreates the whole directory tree, including empty subfolders, but copies only the .png
	/// files.
	/// </summary>
	static void CopyFolder(string from, string to) {
		Directory.CreateDirectory(to);
		foreach (string file in Directory.GetFiles(from))
			if (file.EndsWith(".png"))
				File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
		foreach (string dir in Directory.GetDirectories(from))
			CopyFolder(dir, Path.Combine(to, Path.GetFileName(dir)));
	}

	void StartGame() {
		// The quit timeout is queued before construction, so a main loop run during construction
		// ends after 300 ms and control returns to the test.
		GLib.Timeout.Add(300, delegate { Application.Quit(); return false; });
		driver = Activator.CreateInstance(DriverType, new object[] { new string[0] });
	}

	/// <summary>
	/// Looks up the field on the target's runtime type. A misspelt field name makes GetField return
	/// null, and the next call then throws.
	/// </summary>
	object Get(object target, string field) {
		return target.GetType().GetField(field, Members).GetValue(target);
	}

	T Get<T>(string field) {
		return (T)Get(driver, field);
	}

	void Set(string field, object value) {
		DriverType.GetField(field, Members).SetValue(driver, value);
	}

	Widget Widget(string name) {
		// Widgets are found by their Glade names through the tree of window1, because the Driver
		// does not keep most of them in fields.
		return Glade.XML.GetWidgetTree(Get<Gtk.Window>("window1")).GetWidget(name);
	}

	void Press(string toolButton) {
		((Button)((ToolButton)Widget(toolButton)).Child).Click();
	}

	// Answers the next dialog that shows up while the main loop runs, and counts it.
	void WhenShown(ResponseType response, Action<Dialog> fill) {
		// Polls every 50 ms from the running main loop, including the loop a modal dialog runs.
		// Register it before the action that opens the dialog. It answers the first visible
		// Dialog, then returns false to drop itself and clears answering so TearDown does not
		// remove it again.
		answering = GLib.Timeout.Add(50, delegate {
			foreach (Gtk.Window window in Gtk.Window.ListToplevels()) {
				Dialog dialog = window as Dialog;
				if (dialog != null && dialog.Visible) {
					answering = 0;
					answered++;
					try {
						fill(dialog);
					} finally {
						// Responding in finally closes the dialog even when fill throws, so the
						// dialog's loop still ends and the exception reaches the static handler.
						dialog.Respond(response);
					}
					return false;
				}
			}
			return true;
		});
	}

	static void Pump() {
		// Handles queued events without blocking, so redraws and handlers started by a click
		// finish before the assertions.
		while (Application.EventsPending())
			Application.RunIteration();
	}

	void Click(int x, int y) {
		IntPtr window = Get<DrawingArea>("drawingarea1").GdkWindow.Handle;
		// Cells are 40 pixels square, so cell (4,4) is clicked at its centre (180,180). This sends
		// a press of button 1 with no modifiers.
		Assert.IsTrue(gdk_test_simulate_button(window, x * 40 + 20, y * 40 + 20, 1, 0, Gdk.EventType.ButtonPress));
		Pump();
	}

	int Cell(int x, int y) {
		return (int)Get<Array>("board").GetValue(x, y);
	}

	/// <summary>
	/// Overwrites all 81 cells, indexed [x, y], so any cell not given in the array becomes empty.
	/// </summary>
	void SetBoard(int[,] cells) {
		Array board = Get<Array>("board");
		for (int y = 0; y < 9; y++)
			for (int x = 0; x < 9; x++)
				board.SetValue(Enum.ToObject(ColorType, cells[x, y]), x, y);
	}

	int BallCount() {
		int count = 0;
		foreach (object cell in Get<Array>("board"))
			if ((int)cell != 0)
				count++;
		return count;
	}

	/// <summary>
	/// Reads (x, y, colour) triples; for example Board(0, 0, RED) sets cells[0,0] to 1 and leaves
	/// the other 80 cells at 0.
	/// </summary>
	static int[,] Board(params int[] cellsAndColors) {
		int[,] cells = new int[9, 9];
		for (int i = 0; i < cellsAndColors.Length; i += 3)
			cells[cellsAndColors[i], cellsAndColors[i + 1]] = cellsAndColors[i + 2];
		return cells;
	}

	string LabelText(string field) {
		return Get<Label>(field).Text;
	}

	static byte[] Pixel(Gdk.Pixbuf image, int x, int y) {
		// Finds the pixel through the rowstride and channel count and reads only its first three
		// bytes, R, G and B; alpha is ignored.
		IntPtr at = new IntPtr(image.Pixels.ToInt64() + y * image.Rowstride + x * image.NChannels);
		return new byte[] { Marshal.ReadByte(at), Marshal.ReadByte(at, 1), Marshal.ReadByte(at, 2) };
	}

	[Test]
	public void StartShowsTheIntroAndSeedsTheTopTen() {
		StartGame();
		Assert.IsTrue(Get<Gtk.Window>("window1").Visible);
		// A 9 by 9 board of 40-pixel cells gives the expected 360 by 360 area.
		Gdk.Rectangle board = Get<DrawingArea>("drawingarea1").Allocation;
		Assert.AreEqual(360, board.Width);
		Assert.AreEqual(360, board.Height);
		Assert.IsFalse(Get<bool>("gameIsInProgress"));
		NORRELIX.Sprites.Sprite red = Get<NORRELIX.Sprites.Sprite>("sprRed");
		// A non-zero position shows the intro animation ran during the 300 ms loop.
		Assert.IsTrue(red.X > 0 || red.Y > 0, "the intro balls bounce");
		// The temporary folder started with no high-score table, so this file was written by the
		// game at start.
		string table = File.ReadAllText("highscores.hcl");
		foreach (string name in new string[] { "Beginner", "Not bad!", "Great", "Wow!", "Insane." })
			StringAssert.Contains(name, table);
	}

	[Test]
	public void NewGamePlacesThreeBallsAndShowsTheNextThree() {
		StartGame();
		// A non-zero score before the new game shows that the labels are reset to zero.
		Set("score", 42);
		((MenuItem)Widget("new_game1")).Activate();
		Assert.IsTrue(Get<bool>("gameIsInProgress"));
		Assert.AreEqual(3, BallCount());
		// Pump first so the strip is drawn before its pixels are read from the screen.
		Pump();
		Gtk.Image strip = Get<Gtk.Image>("imgNext");
		// The 120 by 40 strip holds three 40-pixel balls. The centre of ball i is compared with
		// the centre of the first frame of that colour's animation, whose folder name is the enum
		// name in lower case.
		Gdk.Pixbuf shown = Gdk.Pixbuf.FromDrawable(strip.GdkWindow, strip.Colormap, strip.Allocation.X, strip.Allocation.Y, 0, 0, 120, 40);
		Array next = Get<Array>("next");
		for (int i = 0; i < 3; i++) {
			Assert.AreNotEqual(0, (int)next.GetValue(i));
			Gdk.Pixbuf ball = new Gdk.Pixbuf("Thoruses/default/anim-" + next.GetValue(i).ToString().ToLower() + "/0001.png");
			Assert.AreEqual(Pixel(ball, 20, 20), Pixel(shown, i * 40 + 20, 20), "next ball " + i);
		}
		Assert.AreEqual("00000", LabelText("lblPoints"));
		Assert.AreEqual("00000", LabelText("lblRemoved"));
	}

	[Test]
	public void SelectedBallMovesAlongAFreePathAndThreeMoreCome() {
		StartGame();
		Press("toolbutton1");
		// Replaces whatever balls the press placed with a single red one.
		SetBoard(Board(0, 0, RED));
		Click(0, 0);
		Assert.AreEqual(0, Get<int>("lastClickedX"));
		Click(4, 4);
		Assert.AreEqual(RED, Cell(4, 4));
		// Four balls means the red moved, leaving (0,0) empty, and three new balls were added.
		Assert.AreEqual(4, BallCount(), "the ball moved, not copied, and three came");

		// A ball walled into its corner stays where it is.
		SetBoard(Board(8, 8, RED, 7, 8, BLUE, 8, 7, BLUE));
		// The two blue neighbours leave (8,8) with no free path, so the move is refused and no new
		// balls arrive.
		Click(8, 8);
		Click(0, 0);
		Assert.AreEqual(RED, Cell(8, 8));
		Assert.AreEqual(0, Cell(0, 0));
		Assert.AreEqual(3, BallCount());
	}

	[Test]
	public void LineOfFiveIsRemovedAndScoredWithNoNewBalls() {
		StartGame();
		((MenuItem)Widget("new_game1")).Activate();
		// Red at (0..3,4) plus the red moved from (4,8) to (4,4) makes a row of five. After it is
		// removed only the blue should be left, which shows that no new balls were added.
		SetBoard(Board(0, 4, RED, 1, 4, RED, 2, 4, RED, 3, 4, RED, 4, 8, RED, 7, 7, BLUE));
		Click(4, 8);
		Click(4, 4);
		Assert.AreEqual(1, BallCount());
		Assert.AreEqual(BLUE, Cell(7, 7));
		Assert.AreEqual("00005", LabelText("lblRemoved"));
		Assert.AreEqual("00005", LabelText("lblPoints"));
	}

	[Test]
	public void FullBoardEndsTheGameAndSavesTheNamedScore() {
		StartGame();
		((MenuItem)Widget("new_game1")).Activate();
		// No two neighbours share a colour, so the last balls can make no line.
		int[,] cells = new int[9, 9];
		for (int y = 0; y < 9; y++)
			for (int x = 0; x < 9; x++)
				cells[x, y] = (x + 3 * y) % 6 + 1;
		cells[0, 0] = cells[8, 8] = cells[8, 0] = 0;
		SetBoard(cells);
		// Set high enough to qualify for the table, so the name dialog appears.
		Set("score", 150);
		WhenShown(ResponseType.Ok, delegate(Dialog nameInput) {
			Assert.AreSame(Get<Dialog>("dlgNameInput"), nameInput);
			Get<Entry>("edtName").Text = "Tester";
		});
		// Moving (7,0) into (8,0) leaves three holes, (0,0), (8,8) and (7,0). The three new balls
		// fill them and the game ends.
		Click(7, 0);
		Click(8, 0);
		Assert.AreEqual(1, answered, "the name dialog was shown");
		Assert.IsFalse(Get<bool>("gameIsInProgress"));
		Assert.AreEqual(0, BallCount());
		// The test expects the score two lines after the player's name in the saved table.
		string[] table = File.ReadAllLines("highscores.hcl");
		int at = Array.IndexOf(table, "Tester");
		Assert.AreEqual("150", table[at + 2]);
	}

	[Test]
	public void PreferencesAreSavedOnOkAndLeftOnCancel() {
		Directory.CreateDirectory("Backgrounds");
		// A 40 by 40 background filled with opaque red (RGBA 0xff0000ff) is offered as a second
		// tile named other.
		Gdk.Pixbuf red = new Gdk.Pixbuf(Gdk.Colorspace.Rgb, false, 8, 40, 40);
		red.Fill(0xff0000ff);
		red.Save("Backgrounds/other.png", "png");
		StartGame();
		object settings = Get<object>("globalSettings");

		WhenShown(ResponseType.Cancel, delegate {
			((CheckButton)Get(settings, "cbxShowPath")).Active = false;
		});
		((MenuItem)Widget("preferences1")).Activate();
		Assert.AreEqual(1, answered);
		// Cancel must write nothing and keep the show-path setting on.
		Assert.IsFalse(File.Exists("preferences.xml"));
		Assert.IsTrue(((UserSettings)settings).preferences.showMoveTrail);

		WhenShown(ResponseType.Ok, delegate {
			ComboBox backgrounds = (ComboBox)Get(settings, "cbxBackground");
			TreeIter row;
			int i = 0;
			// Selects the combo row whose first column reads other.
			for (bool more = backgrounds.Model.GetIterFirst(out row); more; more = backgrounds.Model.IterNext(ref row), i++)
				if ((string)backgrounds.Model.GetValue(row, 0) == "other")
					backgrounds.Active = i;
			((CheckButton)Get(settings, "cbxShowPath")).Active = false;
		});
		Press("toolbutton2");
		Assert.AreEqual(2, answered);
		Pump();
		// Pump first so the board is redrawn with the chosen tile before the corner pixel is read.
		byte[] corner = Pixel(Get<Gdk.Pixbuf>("backgroundImage"), 1, 1);
		Assert.AreEqual(new byte[] { 255, 0, 0 }, corner, "the board is redrawn with the new tile");

		// A new UserSettings reads the preferences back from the file written on Ok.
		Preferences readBack = new UserSettings().preferences;
		Assert.AreEqual("Backgrounds/other.png", readBack.backgroundTile);
		Assert.AreEqual("Thoruses/default/", readBack.thorusType);
		Assert.IsFalse(readBack.showMoveTrail);
		Assert.IsTrue(readBack.showAnimation);
	}

	[Test]
	public void AboutShowsItsMessageBox() {
		StartGame();
		string text = null;
		WhenShown(ResponseType.Ok, delegate(Dialog box) {
			text = ((MessageDialog)box).Text;
		});
		((MenuItem)Widget("about1")).Activate();
		StringAssert.Contains("Gtk# Lines Version 1.0", text);
	}

	[Test]
	public void QuitEndsTheMainLoop() {
		StartGame();
		Gtk.Window window = Get<Gtk.Window>("window1");
		System.Action[] quits = {
			delegate { Press("toolbutton3"); },
			delegate { ((MenuItem)Widget("quit1")).Activate(); },
			delegate { window.ProcessEvent(Gdk.EventHelper.New(Gdk.EventType.Delete)); },
		};
		foreach (System.Action quit in quits) {
			bool timedOut = false;
			GLib.Timeout.Add(10, delegate { quit(); return false; });
			// If the quit action does not end the loop within 3 seconds, this fallback ends it and
			// marks the test failed. It is removed afterwards so it cannot fire in the next loop.
			uint fallback = GLib.Timeout.Add(3000, delegate { timedOut = true; Application.Quit(); return false; });
			Application.Run();
			GLib.Source.Remove(fallback);
			Assert.IsFalse(timedOut);
		}
	}

	[Test]
	public void FindPathGoesRoundWallsAndNotThroughThem() {
		StartGame();
		int[,] cells = new int[9, 9];
		// Column 1 is walled for y 0 to 7, so (1,8) is the only gap and the path from (0,0) to
		// (2,0) must pass through it.
		for (int y = 0; y < 8; y++)
			cells[1, y] = BLUE;
		SetBoard(cells);
		MethodInfo findPath = DriverType.GetMethod("FindPath");
		Type entry = DriverType.GetNestedType("PathEntry");
		object start = Activator.CreateInstance(entry), end = Activator.CreateInstance(entry);
		foreach (object at in new object[] { start, end })
			entry.GetField("y").SetValue(at, 0);
		entry.GetField("x").SetValue(start, 0);
		entry.GetField("x").SetValue(end, 2);
		// Passed as an array so the list that FindPath fills can be read back.
		object[] args = { new System.Collections.ArrayList(), start, end };
		Assert.IsTrue((bool)findPath.Invoke(driver, args));
		// Starting at (-1,0) forces the first step to be the start cell (0,0).
		int lastX = -1, lastY = 0;
		foreach (object step in (System.Collections.ArrayList)args[0]) {
			int x = (int)entry.GetField("x").GetValue(step), y = (int)entry.GetField("y").GetValue(step);
			Assert.AreEqual(1, Math.Abs(x - lastX) + Math.Abs(y - lastY), "one step at a time");
			Assert.AreEqual(0, cells[x, y], "only over empty cells");
			lastX = x;
			lastY = y;
		}
		Assert.AreEqual(2, lastX);
		Assert.AreEqual(0, lastY);

		// Closing the gap leaves no path at all.
		cells[1, 8] = BLUE;
		SetBoard(cells);
		Assert.IsFalse((bool)findPath.Invoke(driver, args));
	}

	[Test]
	public void CheckBoardRemovesLinesOnEveryDiagonalOnce() {
		StartGame();
		// Animation is turned off before CheckBoard is called directly.
		Get<UserSettings>("globalSettings").preferences.showAnimation = false;
		MethodInfo checkBoard = DriverType.GetMethod("CheckBoard");
		int[][,] lines = {
			new int[,] { {0,0}, {1,1}, {2,2}, {3,3}, {4,4} },	// down-right, the long one
			new int[,] { {2,0}, {3,1}, {4,2}, {5,3}, {6,4} },	// down-right, above it
			new int[,] { {0,2}, {1,3}, {2,4}, {3,5}, {4,6} },	// down-right, below it
			new int[,] { {1,7}, {2,6}, {3,5}, {4,4}, {5,3} },	// up-right, the long one
			new int[,] { {0,4}, {1,3}, {2,2}, {3,1}, {4,0} },	// up-right, above it
			new int[,] { {3,8}, {4,7}, {5,6}, {6,5}, {7,4} },	// up-right, below it
			new int[,] { {0,0}, {1,0}, {2,0}, {3,0}, {4,0} },	// a row, with four more under it
		};
		for (int n = 0; n < lines.Length; n++) {
			int[,] line = lines[n];
			string which = "line " + n;
			int[,] cells = new int[9, 9];
			for (int i = 0; i < 5; i++)
				cells[line[i, 0], line[i, 1]] = GREEN;
			// Only the row has y 0 at its second point. Four greens are added under it at
			// (1..4,1), which makes no line of five, so exactly five of nine balls must go.
			if (line[1, 1] == 0)
				for (int x = 1; x < 5; x++)
					cells[x, 1] = GREEN;
			SetBoard(cells);
			int balls = BallCount();
			// Score and count are reset so that each line must score exactly 5 from zero.
			Set("score", 0);
			Set("removedCount", 0);
			Assert.IsTrue((bool)checkBoard.Invoke(driver, null), which);
			Assert.AreEqual(5, Get<int>("removedCount"), which);
			Assert.AreEqual(5, Get<int>("score"), which);
			Assert.AreEqual(balls - 5, BallCount(), which);
			for (int i = 0; i < 5; i++)
				Assert.AreEqual(0, Cell(line[i, 0], line[i, 1]), which);
		}
	}
}
}
