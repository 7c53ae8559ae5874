/*
 * Runs a GTK# ball-lines game on a 9 by 9 board. The player selects a ball, then clicks an empty
 * cell to move it along a path of empty cells, and runs of five or more equal colors in a row,
 * column or diagonal are removed and scored. The constructor builds the window from a Glade file,
 * loads the ball sprites into a SpritePad drawn on drawingarea1, and starts two GLib timers: one
 * bounces the balls around an intro screen until a game starts, the other sometimes shows a star
 * during play. The board, the three-ball preview in next and the emptyTiles list are shared state.
 * StartNewGame fills them; the click handler moves a ball through FindPath, then CheckBoard
 * removes lines and rebuilds emptyTiles before PutNext drops the preview balls into free cells.
 * DrawBackground renders the board, and optionally the high-score table, into backgroundImage,
 * which most later drawing builds on.
 */
using System;
using System.Collections;
using System.Text;
using Gdk;
using Gtk;
using Glade;
using Pango;
using NORRELIX.Sprites;

namespace GThorusLines {
	/// <summary>
	/// Holds all game and drawing state and acts as the handler object for the Glade signals, so
	/// the on_* method names must match the handlers declared in the Glade file for Autoconnect to
	/// bind them.
	/// </summary>
	class Driver {
		// Widget stuff...
		[Widget] private Gtk.Window window1;
		[Widget] private Gtk.DrawingArea drawingarea1;
		[Widget] private Gtk.ToolButton toolbutton1;
		[Widget] private Gtk.Label lblRemoved;
		[Widget] private Gtk.Label lblPoints;
		[Widget] private Gtk.Image imgNext;
		[Widget] private Gtk.Dialog dlgNameInput;
		[Widget] private Gtk.Entry edtName;
		// Stuffy variables.
		public enum ElementColor { EMPTY=0, RED, BLUE, GREEN, YELLOW, PINK, WHITE };
		public enum MoveDirection { None=0, Left, Right, Up, Down };
		/// <summary>
		/// Drives one intro ball: keeps a fractional position, steps it by a fixed velocity and
		/// bounces it off the edges at 0 and at maxX or maxY.
		/// </summary>
		public class SpriteMovement {
			/// <summary>
			/// Shared across instances and incremented per construction, so the first movement gets
			/// seed 0, the next seed 1, and so on; the intro paths are therefore the same on every
			/// run but differ between the six balls.
			/// </summary>
			static int seed = 0;
			public double deltaX;
			public double deltaY;
			public double realX;
			public double realY;
			public int x;
			public int y;
			public int maxX;
			public int maxY;
			public SpriteMovement(int mX, int mY) {
				Random r = new Random(seed);
				seed++;
				// Each speed is (0.2 to under 1.2) times an integer from 2 to 5, giving roughly
				// 0.4 to just under 6 pixels per tick, always positive at the start.
				deltaX = (r.NextDouble()+0.2)*(r.Next(2,6));
				deltaY = (r.NextDouble()+0.2)*(r.Next(2,6));
				realX = 0;
				realY = 0;
				x = 0;
				y = 0;
				maxX = mX;
				maxY = mY;
			}
			/// <summary>
			/// Called once per intro frame; the caller copies x and y into the sprite position
			/// afterwards.
			/// </summary>
			public void Move() {
				realX += deltaX;
				realY += deltaY;
				x = Convert.ToInt32(realX);
				// Check for calibration...
				if (x>=maxX) {
					x = maxX;
					realX = maxX;
					deltaX = -deltaX;
				}
				if (x<0) {
					x = 0;
					realX = 0;
					deltaX = -deltaX;
				}
				y = Convert.ToInt32(realY);
				if (y>=maxY) {
					y = maxY;
					realY = maxY;
					deltaY = -deltaY;
				}
				if (y<0) {
					y = 0;
					realY = 0;
					deltaY = -deltaY;
				}
			}
		}
		// Formats a path to a certain spot...
		public class PathEntry {
			/// <summary>
			/// A board cell (x, y), also used as a path step in FindPath, where directionCount
			/// counts how many directions have been tried from this cell and nextDirection is the
			/// one to try next; -1 coordinates mean unset.
			/// </summary>
			public int x;
			public int y;
			public int directionCount; // 1,2,3,4
			public MoveDirection nextDirection; // None, Left, Right, Up, Down
			public PathEntry() {
				x = -1;
				y = -1;
				directionCount = 0;
				nextDirection = MoveDirection.None;
			}
			/// <summary>
			/// Rotates clockwise through the four directions (Down, Left, Up, Right, back to Down)
			/// so that four calls from any start visit each direction once; None maps to None.
			/// </summary>
			public static MoveDirection GetNextDirection(MoveDirection currentDirection) {
				MoveDirection retval = MoveDirection.None;
				switch(currentDirection) {
					case MoveDirection.Down:
						retval = MoveDirection.Left;
						break;
					case MoveDirection.Left:
						retval = MoveDirection.Up;
						break;
					case MoveDirection.Up:
						retval = MoveDirection.Right;
						break;
					case MoveDirection.Right:
						retval = MoveDirection.Down;
						break;
				}
				return retval;
			}
		}
		// Game variables...
		UserSettings globalSettings;
		// SPrite stuff
		bool alreadyAnimating;
		/// <summary>
		/// True while the star sprite is playing; AnimateDuringGame advances it and clears this
		/// flag when the star's frame counter returns to 0.
		/// </summary>
		bool starIsAnimating;
		/// <summary>
		/// Cell of the currently selected ball, or -1 in both when nothing is selected (set by
		/// StartNewGame and after each move).
		/// </summary>
		int lastClickedX;
		int lastClickedY;
		int animationFrames;
		Sprite sprRed;
		Sprite sprGreen;
		Sprite sprBlue;
		Sprite sprYellow;
		Sprite sprPink;
		Sprite sprWhite;
		Sprite sprWow;
		Sprite sprGreat;
		Sprite spr5;
		Sprite sprStar;
		int starX;
		int starY;
		SpritePad padMain;
		// Graphic object data
		private Gdk.Pixbuf backgroundImage;
		private HighScore highScore;
		private int score;
		private int removedCount;
		private Gdk.Pixbuf tile;
		private Gdk.Pixbuf imgTraceDot;
		// Game variables...
		private ElementColor [,] board;
		/// <summary>
		/// The three colors shown in the preview and placed by the next PutNext call.
		/// </summary>
		private ElementColor [] next;
		/// <summary>
		/// PathEntry objects for the currently empty cells; rebuilt by StartNewGame and at the end
		/// of CheckBoard, and consumed by PutNext, which removes each cell it fills.
		/// </summary>
		private ArrayList emptyTiles; // < Driver.PathEntry>
		private bool gameIsInProgress;
		// Other...
		private Random mainRandomGenerator;
		// Movement variables...
		SpriteMovement mvRed;
		/// <summary>
		/// One movement per ball color for the intro animation; each is bounded so its sprite stays
		/// inside the nine-tile board area.
		/// </summary>
		SpriteMovement mvBlue;
		SpriteMovement mvYellow;
		SpriteMovement mvPink;
		SpriteMovement mvGreen;
		SpriteMovement mvWhite;
		/// <summary>
		/// Constructing the Driver never returns until the GTK main loop ends, because the
		/// constructor itself calls Gtk.Application.Run.
		/// </summary>
		[STAThread] static void Main (string[] args) { new Driver(args); }
		/// <summary>
		/// The order matters: Autoconnect must bind the widget fields before the SpritePad uses
		/// drawingarea1, and the sprites and movements must exist before the timers fire.
		/// </summary>
		public Driver (string[] args) {
			// Initialize the Gtk stuff...
			Gtk.Application.Init();
			Glade.XML gxml = new Glade.XML(null, "gladesharp1.glade", "window1", null);
			gxml.Autoconnect(this);
			// Initialize stuff...
			globalSettings = new UserSettings();
			gameIsInProgress = false;
			mainRandomGenerator = new Random();
			emptyTiles = new ArrayList();
			// Initialize board...
			board = new ElementColor[9,9];
			for (int y=0;y<9;y++) {
				for (int x=0;x<9;x++) {
					board[x,y] = ElementColor.EMPTY;
				}
			}
			// Starts as all EMPTY, so the preview shows plain tiles until a game begins.
			next = new ElementColor[3];
			// Misc stuff
			highScore = new HighScore(10,"highscores.hcl");
			// A table whose first entry has score 0 is treated as empty and seeded with five
			// default entries.
			if (highScore.Count()>0 && highScore.GetAt(0).score==0) {
				highScore.AddScore(  100,   80, "Beginner");
				highScore.AddScore(  500,  400, "Not bad!");
				highScore.AddScore( 1000,  800, "Great");
				highScore.AddScore( 2000, 1800, "Wow!");
				highScore.AddScore( 3000, 2800, "Insane.");
			}
			// Falls back to the default tile when the configured file is missing and stores that
			// path back into the preferences.
			if (System.IO.File.Exists(globalSettings.preferences.backgroundTile))
				tile = new Gdk.Pixbuf(globalSettings.preferences.backgroundTile);
			else {
				tile = new Gdk.Pixbuf("Backgrounds/default.png");
				globalSettings.preferences.backgroundTile = "Backgrounds/default.png";
			}
			// Loads an image scaled to nine tiles square; its pixels are overwritten by
			// DrawBackground, so it mainly fixes the board size in pixels.
			backgroundImage = new Gdk.Pixbuf(globalSettings.preferences.thorusType+"anim-blue/0001.png",tile.Width*9,tile.Height*9);
			imgTraceDot = new Gdk.Pixbuf("trace-dot.png");
			// Sprite stuff
			sprStar = new Sprite();
			sprStar.AddImageFolder("star");
			sprStar.Visible = false;
			starIsAnimating = false;
			sprRed = new Sprite();
			sprRed.AddImageFolder(globalSettings.preferences.thorusType+"anim-red");
			sprBlue = new Sprite();
			sprBlue.AddImageFolder(globalSettings.preferences.thorusType+"anim-blue");
			sprGreen = new Sprite();
			sprGreen.AddImageFolder(globalSettings.preferences.thorusType+"anim-green");
			sprYellow = new Sprite();
			sprYellow.AddImageFolder(globalSettings.preferences.thorusType+"anim-yellow");
			sprPink = new Sprite();
			sprPink.AddImageFolder(globalSettings.preferences.thorusType+"anim-pink");
			sprWhite = new Sprite();
			sprWhite.AddImageFolder(globalSettings.preferences.thorusType+"anim-white");
			sprWow = new Sprite();
			sprWow.AddImageFolder("wow");
			sprWow.Visible = false;
			sprGreat = new Sprite();
			sprGreat.AddImageFolder("great");
			sprGreat.Visible = false;
			spr5 = new Sprite();
			spr5.AddImageFolder("5");
			spr5.Visible = false;
			// Sprites are drawn over the pad background in the order they are added.
			padMain = new SpritePad(drawingarea1);
			padMain.AddSprite(sprStar);
			padMain.AddSprite(sprRed);
			padMain.AddSprite(sprBlue);
			padMain.AddSprite(sprGreen);
			padMain.AddSprite(sprYellow);
			padMain.AddSprite(sprPink);
			padMain.AddSprite(sprWhite);
			padMain.AddSprite(sprWow);
			padMain.AddSprite(sprGreat);
			padMain.AddSprite(spr5);
			// During intro..
			mvRed = new SpriteMovement(backgroundImage.Width-tile.Width,backgroundImage.Height-tile.Height);
			// The maxima are the board size minus one tile, so a sprite placed at the maximum
			// still fits inside the board.
			mvGreen = new SpriteMovement(backgroundImage.Width-tile.Width,backgroundImage.Height-tile.Height);
			mvBlue = new SpriteMovement(backgroundImage.Width-tile.Width,backgroundImage.Height-tile.Height);
			mvYellow = new SpriteMovement(backgroundImage.Width-tile.Width,backgroundImage.Height-tile.Height);
			mvPink = new SpriteMovement(backgroundImage.Width-tile.Width,backgroundImage.Height-tile.Height);
			mvWhite = new SpriteMovement(backgroundImage.Width-tile.Width,backgroundImage.Height-tile.Height);
			// Draw the board then...
			score = 0;
			removedCount = 0;
			UpdateScoreBoard();
			// InitialAnimation runs every 30 ms until it returns false once a game is in progress;
			// ForeverLoop runs every second for the life of the program.
			GLib.Timeout.Add(30,new GLib.TimeoutHandler(InitialAnimation));
			GLib.Timeout.Add(1000,new GLib.TimeoutHandler(ForeverLoop));
			DrawBackground(!gameIsInProgress);
			Gtk.Application.Run();
		}
		public void on_window1_delete_event(object o, DeleteEventArgs args) {
			Gtk.Application.Quit();
			args.RetVal = true;
		}
		public void on_drawingarea1_motion_notify_event(object o, MotionNotifyEventArgs args) {
		}
		/// <summary>
		/// Both configure and expose simply repaint the sprite pad from its current background and
		/// sprites.
		/// </summary>
		public void on_drawingarea1_configure_event (object obj, ConfigureEventArgs args) {
			padMain.Update(false);
			args.RetVal = true;
 		}
 		public void on_drawingarea1_expose_event (object obj, ExposeEventArgs args) {
 			padMain.Update(false);
			args.RetVal = true;
 		}
 		/// <summary>
 		/// A click on a ball selects it and starts its animation; a click on an empty cell while a
 		/// ball is selected tries to move that ball there.
 		/// </summary>
 		public void on_drawingarea1_button_press_event(object obj, ButtonPressEventArgs args) {
 			if (gameIsInProgress) {
				// Converts pixels to board cells by integer division by the tile size, e.g. with
				// 40-pixel tiles a click at (95, 130) gives cell (2, 3).
				int x = (int)(args.Event.X/tile.Width);
				int y = (int)(args.Event.Y/tile.Width);
				// Selecting a ball redraws the board, then paints a plain tile over that cell in
				// backgroundImage so the static ball does not show under the animated sprite.
				if (board[x,y]!=ElementColor.EMPTY) {
					// Draw the board
					HideAllSprites();
					DrawBackground(false);
					// Save this stuff
					lastClickedX = x;
					lastClickedY = y;
					// Draw some stuff.
					tile.CopyArea(0,0,tile.Width,tile.Height,backgroundImage,x*tile.Width,y*tile.Height);
					Sprite sprTemp = GetSpriteFromColor(board[x,y]);
					sprTemp.X = x*tile.Width;
					sprTemp.Y = y*tile.Height;
					sprTemp.CurrentImage = 0;
					sprTemp.Visible = true;
					padMain.Update(false);
					// If the star timer is already running it also advances the ball frames once
					// alreadyAnimating is set, so a second timer is not added then.
					if (!alreadyAnimating) {
						if (!starIsAnimating) // We want to check a few things now.
							GLib.Timeout.Add(30,new GLib.TimeoutHandler(AnimateDuringGame));
						alreadyAnimating = true;
						animationFrames = 0;
					}
				}else {
					if (lastClickedX>-1) {
						// Here is the crap. FindPath will set the ArrayList of PathEntrys...
						PathEntry start = new PathEntry();
						start.x = lastClickedX;
						start.y = lastClickedY;
						PathEntry end = new PathEntry();
						end.x = x;
						end.y = y;
						ArrayList path = new ArrayList();
						// FindPath fills path from the selected cell to the target through empty
						// cells only; on failure nothing on the board changes and the selection
						// stays.
						bool foundPath = FindPath(ref path,start,end);
						if (foundPath) {
							// Move it...
							board[x,y] = board[lastClickedX,lastClickedY];
							board[lastClickedX,lastClickedY] = ElementColor.EMPTY;
							// Draws a dot for each path step except the last (the target cell)
							// straight onto the window, centred in each cell.
							if (globalSettings.preferences.showMoveTrail) {
								for (int z=0;z<path.Count-1;z++) {
									PathEntry tempBall = path[z] as PathEntry;
									// Draw a little dot or something...
									drawingarea1.GdkWindow.DrawPixbuf(null,imgTraceDot,0,0,tempBall.x*tile.Width+(tile.Width/2-imgTraceDot.Width/2),tempBall.y*tile.Height+(tile.Height/2-imgTraceDot.Height/2),imgTraceDot.Width,imgTraceDot.Height,RgbDither.None,0,0);
									System.Threading.Thread.Sleep(1);
								}
							}
							alreadyAnimating = false;
							lastClickedX = -1;
							lastClickedY = -1;
							HideAllSprites();
							// CheckBoard must run before PutNext because it rebuilds emptyTiles;
							// only when the move formed no line are the three preview balls
							// placed, a new preview drawn, and the board checked again since
							// placed balls can complete a line or fill the board.
							DrawBackground(false);
							// Now check stuff on the board...
							if (!CheckBoard()) {
								// generate a new next listing!
								PutNext();
								GenerateNewNext();
								imgNext.QueueDraw();
								DrawBackground(false);
								// Click Check!
								CheckBoard();
							}
						}
					}
				}
 			}
 			args.RetVal = true;
 		}
 		/// <summary>
 		/// Timer callback every 30 ms during play; it keeps running while either the selected ball
 		/// or the star is animating.
 		/// </summary>
 		bool AnimateDuringGame() {
 			// See if we need to do the other animations...
 			if (animationFrames<5) {
 				padMain.Update(false);
 			}else {
 				animationFrames++;
 				padMain.Update(true);
 			}
			// All six ball sprites are advanced, but after HideAllSprites only the selected one is
			// visible.
			if (alreadyAnimating) {
				sprRed.CurrentImage+=1;
				sprBlue.CurrentImage+=1;
				sprGreen.CurrentImage+=1;
				sprYellow.CurrentImage+=1;
				sprPink.CurrentImage+=1;
				sprWhite.CurrentImage+=1;
	 		} 
	 		// The star is kept centred on starX, starY, because its width and height can differ
	 		// between frames.
	 		if (starIsAnimating) {
	 			sprStar.CurrentImage+=1;
	 			sprStar.X = starX-sprStar.Width/2;
	 			sprStar.Y = starY-sprStar.Height/2;
	 			// A frame counter that reads 0 after an increment is taken as the end of the star
	 			// animation, so the star is hidden and its flag cleared.
	 			if (sprStar.CurrentImage==0) {
	 				sprStar.Visible = false;
	 				starIsAnimating = false;
	 				padMain.Update(true);
	 			}
	 		}
 			// Returning false removes this GLib timeout, so the timer stops once neither animation
 			// is active.
 			return (alreadyAnimating || starIsAnimating);
 		}	
 		/// <summary>
 		/// Once per second during play there is a one in five chance (Next(5) returning 3) of
 		/// starting a star animation.
 		/// </summary>
 		bool ForeverLoop() {
 			if (gameIsInProgress) {
	 			if (mainRandomGenerator.Next(5)==3) {
	 				// Draw the star...
	 				sprStar.CurrentImage = 0;
	 				// Next(1,9) gives 1 to 8, so the star centre is at a multiple of 40 from 40 to
	 				// 320 on each axis.
	 				starX = mainRandomGenerator.Next(1,9) * 40;
	 				starY = mainRandomGenerator.Next(1,9) * 40;
	 				sprStar.Visible = true;
	 				starIsAnimating = true;
	 				if (!alreadyAnimating)
	 					GLib.Timeout.Add(30,new GLib.TimeoutHandler(AnimateDuringGame));
	 			}
	 		}
 			return true;
 		}
 		public void on_imgNext_expose_event(object obj, ExposeEventArgs args) {
 			// Do the background for the next area.
 			Gdk.Pixbuf pixNext = new Gdk.Pixbuf(globalSettings.preferences.backgroundTile);
			// Draws three background tiles side by side, then the three preview balls over them;
			// the background tile is reloaded from its file on every expose.
			imgNext.GdkWindow.DrawPixbuf(imgNext.Style.BlackGC,pixNext,0,0,
				imgNext.Allocation.X,imgNext.Allocation.Y,
				pixNext.Width,pixNext.Height,
				RgbDither.None,0,0);
			imgNext.GdkWindow.DrawPixbuf(imgNext.Style.BlackGC,pixNext,0,0,
				imgNext.Allocation.X+pixNext.Width,imgNext.Allocation.Y,
				pixNext.Width,pixNext.Height,
				RgbDither.None,0,0);
			imgNext.GdkWindow.DrawPixbuf(imgNext.Style.BlackGC,pixNext,0,0,
				imgNext.Allocation.X+pixNext.Width+pixNext.Width,imgNext.Allocation.Y,
				pixNext.Width,pixNext.Height,
				RgbDither.None,0,0);
			// GetTileFromColor returns the plain tile for EMPTY, so an empty preview slot shows
			// the background again.
			pixNext = GetTileFromColor(next[0]);
			if (pixNext!=null)
				imgNext.GdkWindow.DrawPixbuf(imgNext.Style.BlackGC,pixNext,0,0,
					imgNext.Allocation.X+(0*pixNext.Width),imgNext.Allocation.Y,
					pixNext.Width,pixNext.Height,
					RgbDither.None,0,0);
			pixNext = GetTileFromColor(next[1]);
			if (pixNext!=null)
				imgNext.GdkWindow.DrawPixbuf(imgNext.Style.BlackGC,pixNext,0,0,
					imgNext.Allocation.X+(1*pixNext.Width),imgNext.Allocation.Y,
					pixNext.Width,pixNext.Height,
					RgbDither.None,0,0);
			pixNext = GetTileFromColor(next[2]);
			if (pixNext!=null)
				imgNext.GdkWindow.DrawPixbuf(imgNext.Style.BlackGC,pixNext,0,0,
					imgNext.Allocation.X+(2*pixNext.Width),imgNext.Allocation.Y,
					pixNext.Width,pixNext.Height,
					RgbDither.None,0,0);
 			args.RetVal = true;
 		}
 		/// <summary>
 		/// Intro frame: moves each ball, copies the rounded positions into the sprites, repaints,
 		/// then advances each sprite's frame.
 		/// </summary>
 		bool InitialAnimation() {
			// Move the spritesss
			mvRed.Move();
			mvGreen.Move();
			mvBlue.Move();
			mvYellow.Move();
			mvPink.Move();
			mvWhite.Move();
			// Blit the sprites now...
			sprRed.X = mvRed.x;
			sprRed.Y = mvRed.y;
			sprBlue.X = mvBlue.x;
			sprBlue.Y = mvBlue.y;
			sprGreen.X = mvGreen.x;
			sprGreen.Y = mvGreen.y;
			sprYellow.X = mvYellow.x;
			sprYellow.Y = mvYellow.y;
			sprPink.X = mvPink.x;
			sprPink.Y = mvPink.y;
			sprWhite.X = mvWhite.x;
			sprWhite.Y = mvWhite.y;
			padMain.Update(true);
			// Go to next image.
			sprRed.CurrentImage+=1;
			sprBlue.CurrentImage+=1;
			sprGreen.CurrentImage+=1;
			sprYellow.CurrentImage+=1;
			sprPink.CurrentImage+=1;
			sprWhite.CurrentImage+=1;
			// Returning false stops this timer, so the intro animation ends on the first tick
			// after a game starts; DoGameOver adds it again.
			return (!gameIsInProgress);
		}
		// Edit Preferences
		private void EditPreferences() {
			// Only when the preferences dialog reports a change are the tile and all six ball
			// image sets reloaded and the board redrawn.
			if (globalSettings.EditPreferences()) {
				tile = new Gdk.Pixbuf(globalSettings.preferences.backgroundTile);
				imgNext.QueueDraw();
				sprRed.ClearAllImages();
				sprRed.AddImageFolder(globalSettings.preferences.thorusType+"anim-red");
				sprBlue.ClearAllImages();
				sprBlue.AddImageFolder(globalSettings.preferences.thorusType+"anim-blue");
				sprGreen.ClearAllImages();
				sprGreen.AddImageFolder(globalSettings.preferences.thorusType+"anim-green");
				sprYellow.ClearAllImages();
				sprYellow.AddImageFolder(globalSettings.preferences.thorusType+"anim-yellow");
				sprPink.ClearAllImages();
				sprPink.AddImageFolder(globalSettings.preferences.thorusType+"anim-pink");
				sprWhite.ClearAllImages();
				sprWhite.AddImageFolder(globalSettings.preferences.thorusType+"anim-white");

				DrawBackground(!gameIsInProgress);
			}
		}
		protected void on_toolbutton1_clicked(object o,EventArgs args) {
			// "New Game" ...
			StartNewGame();
		}
		protected void on_toolbutton2_clicked(object o,EventArgs args) {
			EditPreferences();
		}
		protected void on_toolbutton3_clicked(object o,EventArgs args) {
			Gtk.Application.Quit();
		}
		protected void on_new_game1_activate(object o,EventArgs args) {
			StartNewGame();
		}
		protected void on_preferences1_activate(object o,EventArgs args) {
			EditPreferences();
		}
		protected void on_quit1_activate(object o,EventArgs args) {
			Gtk.Application.Quit();
		}
		protected void on_about1_activate(object o,EventArgs args) {
			StringBuilder sbAbout = new StringBuilder();
			sbAbout.Append("Gtk# Lines Version 1.0\n\n");
			sbAbout.Append("\n");
			sbAbout.Append("Copyright (c) 2005 Example Games, Inc.\n\n");
			MessageDialog msg = new MessageDialog(window1,DialogFlags.DestroyWithParent,MessageType.Info,ButtonsType.Ok,sbAbout.ToString());
			msg.Run();
			msg.Hide();
		}
		/// <summary>
		/// Composes the whole board into an offscreen pixmap, then converts it back into
		/// backgroundImage and hands that to the sprite pad.
		/// </summary>
		public void DrawBackground(bool includeHighScores) {
			// This function simply redraws the background...
			Gdk.Pixbuf pixTemp = null;
			// The pixmap is sized from backgroundImage, so the board area keeps the size fixed at
			// startup.
			Gdk.Pixmap drawingPix = new Gdk.Pixmap (drawingarea1.GdkWindow, backgroundImage.Width, backgroundImage.Height);
			// Draw the background image...
			drawingPix.DrawPixbuf(null,backgroundImage,0,0,0,0,backgroundImage.Width,backgroundImage.Height,RgbDither.None,0,0);
			// Each cell first gets a plain tile, then the ball image for its color; the tiles
			// cover the full nine-tile area.
			for(int y=0;y<9;y++) {
				for(int x=0;x<9;x++) {
					drawingPix.DrawPixbuf(null,tile,0,0,x*tile.Width,y*tile.Height,tile.Width,tile.Height,RgbDither.None,0,0);
					pixTemp = GetTileFromColor(board[x,y]);
					if (pixTemp!=null) {
						drawingPix.DrawPixbuf(null,pixTemp,0,0,x*pixTemp.Width,y*pixTemp.Height,pixTemp.Width,pixTemp.Height,RgbDither.None,0,0);
					}
				}
			}
			// Do we really want these high scores showing up, lol.
			if (includeHighScores) {
				// Each text is drawn twice, in light gray and then in black offset by one pixel
				// right and down.
				Pango.Layout layout = new Pango.Layout(drawingarea1.PangoContext);
				layout.Wrap = Pango.WrapMode.Word;
				layout.SetMarkup("<span font_desc=\"20\" foreground=\"#F0F0F0\" underline=\"none\">Top 10 Players</span>");
				drawingPix.DrawLayout(drawingarea1.Style.TextGC(StateType.Normal),80,5,layout);
				layout.SetMarkup("<span font_desc=\"20\" foreground=\"black\" underline=\"none\">Top 10 Players</span>");
				drawingPix.DrawLayout(drawingarea1.Style.TextGC(StateType.Normal),80+1,5+1,layout);
				layout.SetMarkup("<span font_desc=\"14\" foreground=\"#F0F0F0\" underline=\"single\">Score</span>");
				drawingPix.DrawLayout(drawingarea1.Style.TextGC(StateType.Normal),10,40,layout);
				layout.SetMarkup("<span font_desc=\"14\" foreground=\"black\" underline=\"single\">Score</span>");
				drawingPix.DrawLayout(drawingarea1.Style.TextGC(StateType.Normal),10+1,40+1,layout);
				layout.SetMarkup("<span font_desc=\"14\" foreground=\"#F0F0F0\" underline=\"single\">Removed</span>");
				drawingPix.DrawLayout(drawingarea1.Style.TextGC(StateType.Normal),100,40,layout);
				layout.SetMarkup("<span font_desc=\"14\" foreground=\"black\" underline=\"single\">Removed</span>");
				drawingPix.DrawLayout(drawingarea1.Style.TextGC(StateType.Normal),100+1,40+1,layout);
				layout.SetMarkup("<span font_desc=\"14\" foreground=\"#F0F0F0\" underline=\"single\">Name</span>");
				drawingPix.DrawLayout(drawingarea1.Style.TextGC(StateType.Normal),200,40,layout);
				layout.SetMarkup("<span font_desc=\"14\" foreground=\"black\" underline=\"single\">Name</span>");
				drawingPix.DrawLayout(drawingarea1.Style.TextGC(StateType.Normal),200+1,40+1,layout);
				int rowHeight = 25;
				int startY = 65;
				// Rows start at y 65 and are 25 pixels apart, e.g. the third entry (x = 2) is
				// drawn at y 115, with score, removed count and name in columns at x 10, 100 and
				// 200.
				for (int x=0;x<highScore.Count();x++) {
					ScoreEntry scoreTemp = highScore.GetAt(x);
					layout.SetMarkup("<span font_desc=\"14\" foreground=\"#F0F0F0\">"+scoreTemp.score.ToString()+"</span>");
					drawingPix.DrawLayout(drawingarea1.Style.TextGC(StateType.Normal),10,startY+(rowHeight*x),layout);
					layout.SetMarkup("<span font_desc=\"14\" foreground=\"black\">"+scoreTemp.score.ToString()+"</span>");
					drawingPix.DrawLayout(drawingarea1.Style.TextGC(StateType.Normal),10+1,startY+(rowHeight*x)+1,layout);
					layout.SetMarkup("<span font_desc=\"14\" foreground=\"#F0F0F0\">"+scoreTemp.removed.ToString()+"</span>");
					drawingPix.DrawLayout(drawingarea1.Style.TextGC(StateType.Normal),100,startY+(rowHeight*x),layout);
					layout.SetMarkup("<span font_desc=\"14\" foreground=\"black\">"+scoreTemp.removed.ToString()+"</span>");
					drawingPix.DrawLayout(drawingarea1.Style.TextGC(StateType.Normal),100+1,startY+(rowHeight*x)+1,layout);
					layout.SetMarkup("<span font_desc=\"14\" foreground=\"#F0F0F0\">"+scoreTemp.name+"</span>");
					drawingPix.DrawLayout(drawingarea1.Style.TextGC(StateType.Normal),200,startY+(rowHeight*x),layout);
					layout.SetMarkup("<span font_desc=\"14\" foreground=\"black\">"+scoreTemp.name+"</span>");
					drawingPix.DrawLayout(drawingarea1.Style.TextGC(StateType.Normal),200+1,startY+(rowHeight*x)+1,layout);
				}
			}
			// Converting the pixmap back makes the freshly drawn board the new backgroundImage,
			// which later redraws and animations start from.
			backgroundImage = Gdk.Pixbuf.FromDrawable(drawingPix,Gdk.Colormap.System,0,0,0,0,backgroundImage.Width,backgroundImage.Height);
			// Draw it...
			padMain.SetBackground(backgroundImage);
		}
		private void HideAllSprites() {
			sprRed.Visible = false;
			sprBlue.Visible = false;
			sprGreen.Visible = false;
			sprYellow.Visible = false;
			sprPink.Visible = false;
			sprWhite.Visible = false;
		}
		private void ShowAllSprites() {
			sprRed.Visible = true;
			sprBlue.Visible = true;
			sprGreen.Visible = true;
			sprYellow.Visible = true;
			sprPink.Visible = true;
			sprWhite.Visible = true;
		}
		/// <summary>
		/// Clears the score, fills emptyTiles with all 81 cells, then places one preview set on the
		/// board and draws a second set as the new preview.
		/// </summary>
		public void StartNewGame() {
			HideAllSprites();
			score = 0;
			removedCount = 0;
			UpdateScoreBoard();
			// Empty the board.
			emptyTiles.Clear();
			for(int y=0;y<9;y++) {
				for(int x=0;x<9;x++) {
					board[x,y] = ElementColor.EMPTY;
					PathEntry pathEmptyTemp = new PathEntry();
					pathEmptyTemp.x = x;
					pathEmptyTemp.y = y;
					emptyTiles.Add(pathEmptyTemp);
				}
			}
			// The first GenerateNewNext/PutNext pair puts three balls on the board; the second
			// GenerateNewNext fills the preview shown to the player.
			GenerateNewNext();
			PutNext();
			GenerateNewNext();
			// Set before DrawBackground so the high-score table is left out, and before the intro
			// timer's next tick so that timer stops.
			gameIsInProgress = true;
			// Just in case we paint things afterwards...
			DrawBackground(!gameIsInProgress);
			padMain.Update(false);
			imgNext.QueueDraw();
			alreadyAnimating = false;
			lastClickedX = -1;
			lastClickedY = -1;
		}
		public void GenerateNewNext() {
			for(int x=0;x<3;x++) {
				// Next(1,7) returns 1 to 6, so each preview slot is one of the six ball colors and
				// never EMPTY.
				next[x] = (ElementColor)mainRandomGenerator.Next(1,7);
			}
		}
		/// <summary>
		/// Places up to three preview balls on random empty cells taken from emptyTiles.
		/// </summary>
		public void PutNext() {
			int amountOfNext = 3;
			// With fewer than three free cells only that many are placed, e.g. two free cells take
			// next[0] and next[1].
			if (emptyTiles.Count<3) {
				amountOfNext = emptyTiles.Count;
			}
			for(int x=0;x<amountOfNext;x++) {
				// Each chosen cell is removed from emptyTiles, so two preview balls never land on
				// the same cell.
				int tileIndex = mainRandomGenerator.Next(0,emptyTiles.Count);
				PathEntry pathTemp = emptyTiles[tileIndex] as PathEntry;
				board[pathTemp.x,pathTemp.y] = next[x];
				emptyTiles.RemoveAt(tileIndex);
			}
		}
		/// <summary>
		/// Maps a board color to its animated sprite; EMPTY and any other value give null.
		/// </summary>
		private Sprite GetSpriteFromColor(ElementColor colorID) {
			// Return a color...
			Sprite spriteTemp = null;
			switch(colorID) {
				case ElementColor.EMPTY:
					spriteTemp = null;
					break;
				case ElementColor.RED:
					spriteTemp = sprRed;
					break;
				case ElementColor.BLUE:
					spriteTemp = sprBlue;
					break;
				case ElementColor.GREEN:
					spriteTemp = sprGreen;
					break;
				case ElementColor.YELLOW:
					spriteTemp = sprYellow;
					break;
				case ElementColor.PINK:
					spriteTemp = sprPink;
					break;
				case ElementColor.WHITE:
					spriteTemp = sprWhite;
					break;
			}
			return spriteTemp;
		}
		/// <summary>
		/// Returns the plain tile for an empty cell and the ball sprite's preview image otherwise,
		/// so callers can draw either without a separate case.
		/// </summary>
		private Gdk.Pixbuf GetTileFromColor(ElementColor colorID) {
			// Return a color...
			Sprite spriteTemp = GetSpriteFromColor(colorID);
			if (spriteTemp==null)
				return tile;
			return spriteTemp.GetPreviewImage();
		}
		/// <summary>
		/// Picks the first direction to try from start toward end: horizontal while the columns
		/// differ, else vertical, and Down when both cells coincide.
		/// </summary>
		public MoveDirection GetBestNextDirection(PathEntry start,PathEntry end) {
			MoveDirection retval;
			if (start.x!=end.x) {
				if (start.x>end.x) {
					retval = MoveDirection.Left;
				}else{
					retval = MoveDirection.Right;
				}
			}else {
				if (start.y>end.y) {
					retval = MoveDirection.Up;
				}else{
					retval = MoveDirection.Down;
				}
			}
			return retval;
		}
		/// <summary>
		/// Depth-first search from start to end over empty cells, with path used as the stack; each
		/// step first tries the direction pointing at the goal and then rotates through the others.
		/// </summary>
		public bool FindPath(ref ArrayList path,PathEntry start, PathEntry end) {

			bool foundPath = false;
			// Marks cells already entered; marks are never cleared on backtracking, so each cell
			// is entered at most once per search.
			bool[,] tried = new bool[9,9]; // make it just like the board size.
			int x,y;
			for(x=0;x<9;x++) {
				for(y=0;y<9;y++) {
					tried[y,x] = false;
				}
			}
			// The start cell is the bottom of the stack and counts as tried even though it holds
			// the moving ball.
			path.Clear(); // Clear out the arrayList given
			PathEntry el = new PathEntry();
			el.x = start.x;
			el.y = start.y;
			el.directionCount = 1;
			// The first direction attempted is the one toward the target; GetNextDirection then
			// supplies the rest in clockwise order.
			el.nextDirection = GetBestNextDirection(start,end);
			path.Add(el);
			tried[start.x,start.y] = true;
			int curX,curY;
			curX = 0;
			curY = 0;
			// foundPath also serves as the loop exit when the search runs out of options; the
			// return value tells the two cases apart.
			while (!foundPath) {
				el = path[path.Count-1] as PathEntry;
				// Go into the direction
				switch(el.nextDirection) {
					case MoveDirection.Down:
						curX = el.x;
						curY = el.y+1;
						break;
					case MoveDirection.Left:
						curX = el.x-1;
						curY = el.y;
						break;
					case MoveDirection.Up:
						curX = el.x;
						curY = el.y-1;
						break;
					case MoveDirection.Right:
						curX = el.x+1;
						curY = el.y;
						break;
				}
				// is this empty?
				bool checkCurrentBoardSpot = (curX<0 || curX>8 || curY<0 || curY>8 || tried[curX,curY]);
				if (!checkCurrentBoardSpot && board[curX,curY]==ElementColor.EMPTY) {
					// it's valid and empty...
					el = new PathEntry();
					el.x = curX;
					el.y = curY;
					el.directionCount = 1;
					el.nextDirection = GetBestNextDirection(el,end);
					path.Add(el);
					tried[curX,curY] = true;
					// Reaching the target ends the search with the target as the last entry in
					// path.
					if (el.x==end.x && el.y==end.y) {
						// We are done!
						foundPath = true;
					}
				}else {
					// try the next one.
					if (el.directionCount<4) {
						// The current cell still has untried directions, so rotate to the next one
						// and retry from it.
						el.directionCount++;
						el.nextDirection = PathEntry.GetNextDirection(el.nextDirection);
					}else {
						// trace back now until we find a spot that we can work with
						// process first...
						if (path.Count==1) {
							// The start itself has tried all four directions, so no path exists;
							// the loop ends and the result is false because path holds only the
							// start.
							foundPath = true;
							continue;
						}else {
							// Pops the exhausted cell and looks at its parent, which becomes the
							// cell to continue from.
							el = path[path.Count-2] as PathEntry;
							path.RemoveAt(path.Count-1);
						}
						// Keeps popping while the parent has also used all four directions,
						// stopping at the start entry.
						while(el.directionCount>3 && path.Count>1) {
							el = path[path.Count-2] as PathEntry;
							path.RemoveAt(path.Count-1);
						}
						// If only the start remains and it is exhausted the search fails;
						// otherwise the surviving cell moves on to its next direction.
						if (path.Count==1 && el.directionCount>3) {
							foundPath = true;
						}else {
							// Now go onto what we found
							el.directionCount++;
							el.nextDirection = PathEntry.GetNextDirection(el.nextDirection);
						}
						// Go back one...
					}
				}
			}
			// True only when the target was reached, since a failed search ends with just the
			// start in path.
			return foundPath && path.Count>1;
		}
		// CheckBoard and see if a group could be found.
		public bool CheckBoard() {
			// Shared across all scans to remember where the current run began.
			PathEntry pathStart = new PathEntry();
			// Make our removal queue...
			ArrayList removalQueue = new ArrayList();
			// Length of the current run of equal colors; the first matching pair sets it to 2 and
			// each further match adds 1.
			int queueCounter = 0;
			// Check the horizontals...
			for(int y=0;y<9;y++) {
				// Compares each cell with its right neighbour; e.g. a row of five reds at x 0 to 4
				// followed by blue counts up to 5 at x 3 and queues cells 0 to 4 when x 4 fails to
				// match.
				for(int x=0;x<8;x++) {
					if (board[x,y]==ElementColor.EMPTY)
						queueCounter = 0;
					else {
						// Check to the right
						if (board[x,y]==board[x+1,y]) {
							// A run can only end on a ball next to a different color or an empty
							// cell, so the EMPTY reset above never discards a run that has not
							// already been flushed.
							if (queueCounter==0) {
								pathStart.x = x;
								pathStart.y = y;
								queueCounter = 2;
							}else
								queueCounter++;
						}else {
							if (queueCounter>=5) {
								// Queue them up...
								for(int z=0;z<queueCounter;z++) {
									PathEntry tempPath = new PathEntry();
									tempPath.x = pathStart.x + z;
									tempPath.y = pathStart.y;
									removalQueue.Add(tempPath);
								}
							}
							queueCounter=0;
						}
					}
				}
				// Flushes a run that reaches the right edge of the row, where no mismatch triggers
				// the queueing.
				if (queueCounter>=5) {
					// Queue them up...
					for(int z=0;z<queueCounter;z++) {
						PathEntry tempPath = new PathEntry();
						tempPath.x = pathStart.x + z;
						tempPath.y = pathStart.y;
						removalQueue.Add(tempPath);
					}
				}
				queueCounter=0;
			}
			// Check verticals
			queueCounter = 0;
			// Same run counting down each column, comparing each cell with the one below it.
			for(int x=0;x<9;x++) {
				for(int y=0;y<8;y++) {
					if (board[x,y]==ElementColor.EMPTY)
						queueCounter = 0;
					else {
						if (board[x,y]==board[x,y+1]) {
							// We have a positive match.
							if (queueCounter==0) {
								pathStart.x = x;
								pathStart.y = y;
								queueCounter = 2;
							}else
								queueCounter++;
						}else {
							if (queueCounter>=5) {
								// Queue them up...
								for(int z=0;z<queueCounter;z++) {
									PathEntry tempPath = new PathEntry();
									tempPath.x = pathStart.x;
									tempPath.y = pathStart.y+z;
									removalQueue.Add(tempPath);
								}
							}
							queueCounter=0;
						} // End of match or not...
					} // End of comparison with empty
				} // End of Y
				if (queueCounter>=5) {
					// Queue them up...
					for(int z=0;z<queueCounter;z++) {
						PathEntry tempPath = new PathEntry();
						tempPath.x = pathStart.x;
						tempPath.y = pathStart.y+z;
						removalQueue.Add(tempPath);
					}
				}
				queueCounter=0;
			}
			// Check diagonal PS-Top to PS-Bottom...
			queueCounter = 0;
			// Scans down-right diagonals that start on the top row at column x, i.e. cell (x+y,
			// y); together with the last scan this covers every down-right diagonal of length two
			// or more.
			for(int x=0;x<8;x++) {
				for(int y=0;y<8;y++) {
					// Past the board edge the diagonal ends, so the else branch flushes any run of
					// five or more and resets the counter.
					if (x+y<8) {
						if (board[x+y,y]==ElementColor.EMPTY)
							queueCounter = 0;
						else {
						if (board[x+y,y]==board[x+y+1,y+1]) {
							// We have a positive match.
							if (queueCounter==0) {
								pathStart.x = x+y;
								pathStart.y = y;
								queueCounter = 2;
							}else
								queueCounter++;
						}else {
							if (queueCounter>=5) {
								// Queue them up...
								for(int z=0;z<queueCounter;z++) {
									PathEntry tempPath = new PathEntry();
									tempPath.x = pathStart.x+z;
									tempPath.y = pathStart.y+z;
									removalQueue.Add(tempPath);
								}
							}
							queueCounter=0;
						} // End of match or not...
						} // End of comparison with empty
					}else {
						if (queueCounter>=5) {
							// Queue them up...
							for(int z=0;z<queueCounter;z++) {
								PathEntry tempPath = new PathEntry();
								tempPath.x = pathStart.x+z;
								tempPath.y = pathStart.y+z;
								removalQueue.Add(tempPath);
							}
						}
						queueCounter=0;
					}
				} // End of X
				// Flushes a run that reaches the bottom-right corner on the main diagonal (x = 0),
				// where the inner else branch is never hit.
				if (queueCounter<5)
					queueCounter=0;
				else {
					// Queue them up...
					for(int z=0;z<queueCounter;z++) {
						PathEntry tempPath = new PathEntry();
						tempPath.x = pathStart.x+z;
						tempPath.y = pathStart.y+z;
						removalQueue.Add(tempPath);
					}
					queueCounter=0;
				}
			}
			// Check diagonal PS-Top to PS-Bottom-BACKWORDS ;) ;) ;)
			queueCounter = 0;
			// Scans down-left diagonals starting on the top row at column x from 8 to 1, i.e. cell
			// (x-y, y) compared with (x-y-1, y+1).
			for(int x=8;x>0;x--) {
				for(int y=0;y<8;y++) {
					if (x-y>0) {
						if (board[x-y,y]==ElementColor.EMPTY)
							queueCounter = 0;
						else {
						if (board[x-y,y]==board[x-y-1,y+1]) {
							// We have a positive match.
							if (queueCounter==0) {
								pathStart.x = x-y;
								pathStart.y = y;
								queueCounter = 2;
							}else
								queueCounter++;
						}else {
							if (queueCounter>=5) {
								// Queue them up...
								for(int z=0;z<queueCounter;z++) {
									PathEntry tempPath = new PathEntry();
									tempPath.x = pathStart.x-z;
									tempPath.y = pathStart.y+z;
									removalQueue.Add(tempPath);
								}
							}
							queueCounter=0;
						} // End of match or not...
						} // End of comparison with empty
					}else {
						if (queueCounter>=5) {
							// Queue them up...
							for(int z=0;z<queueCounter;z++) {
								PathEntry tempPath = new PathEntry();
								tempPath.x = pathStart.x-z;
								tempPath.y = pathStart.y+z;
								removalQueue.Add(tempPath);
							}
						}
						queueCounter=0;
					}
				} // End of X
				if (queueCounter>=5) {
					// Queue them up...
					for(int z=0;z<queueCounter;z++) {
						PathEntry tempPath = new PathEntry();
						tempPath.x = pathStart.x-z;
						tempPath.y = pathStart.y+z;
						removalQueue.Add(tempPath);
					}
				}
				queueCounter=0;
			}
			// Check diagonals PS-Middle-Left to PS-Middle-Right...
			queueCounter = 0;
			// Scans up-right diagonals starting on the bottom row at column x from 1 to 6, i.e.
			// cell (x+y, 8-y); these are the down-left diagonals not reached by the previous scan.
			for(int x=1;x<7;x++) {
				for(int y=0;y<8;y++) {
					if (x+y<8) {
						if (board[x+y,8-y]==ElementColor.EMPTY)
							queueCounter = 0;
						else {
						if (board[x+y,8-y]==board[x+y+1,8-y-1]) {
							// We have a positive match.
							if (queueCounter==0) {
								pathStart.x = x+y;
								pathStart.y = 8-y;
								queueCounter = 2;
							}else
								queueCounter++;
						}else {
							if (queueCounter>=5) {
								// Queue them up...
								for(int z=0;z<queueCounter;z++) {
									PathEntry tempPath = new PathEntry();
									tempPath.x = pathStart.x+z;
									tempPath.y = pathStart.y-z;
									removalQueue.Add(tempPath);
								}
							}
							queueCounter=0;
						} // End of match or not...
						} // End of comparison with empty
					}else {
						if (queueCounter>=5) {
							// Queue them up...
							for(int z=0;z<queueCounter;z++) {
								PathEntry tempPath = new PathEntry();
								tempPath.x = pathStart.x+z;
								tempPath.y = pathStart.y-z;
								removalQueue.Add(tempPath);
							}
						}
						queueCounter=0;
					}
				} // End of X
				queueCounter=0;
			}
			// Check diagonals PS-Middle-Left to PS-Middle-Right-BACKWARDS!
			queueCounter = 0;
			// Scans up-left diagonals starting on the bottom row at column x from 7 to 1, covering
			// the down-right diagonals below the main one.
			for(int x=7;x>0;x--) {
				for(int y=0;y<8;y++) {
					if (x-y>0) {
						if (board[x-y,8-y]==ElementColor.EMPTY)
							queueCounter = 0;
						else {
						if (board[x-y,8-y]==board[x-y-1,8-y-1]) {
							// We have a positive match.
							if (queueCounter==0) {
								pathStart.x = x-y;
								pathStart.y = 8-y;
								queueCounter = 2;
							}else
								queueCounter++;
						}else {
							if (queueCounter>=5) {
								// Queue them up...
								for(int z=0;z<queueCounter;z++) {
									PathEntry tempPath = new PathEntry();
									tempPath.x = pathStart.x-z;
									tempPath.y = pathStart.y-z;
									removalQueue.Add(tempPath);
								}
							}
							queueCounter=0;
						} // End of match or not...
						} // End of comparison with empty
					}else {
						if (queueCounter>=5) {
							// Queue them up...
							for(int z=0;z<queueCounter;z++) {
								PathEntry tempPath = new PathEntry();
								tempPath.x = pathStart.x-z;
								tempPath.y = pathStart.y-z;
								removalQueue.Add(tempPath);
							}
						}
						queueCounter=0;
					}
				} // End of X
				queueCounter=0;
			}
			// A cell lying in two lines is queued once per line, so it counts twice here and in
			// the score.
			removedCount+=removalQueue.Count;
			// Score grows by (n-4)*n for n queued cells, e.g. 5 cells give 5 points, 6 give 12,
			// and two crossing lines of five (10 entries) give 60; with nothing queued it adds 0.
			score+=(removalQueue.Count-4)*removalQueue.Count;
			UpdateScoreBoard();
			// Clears every queued cell; the try block keeps one failed entry from stopping the
			// removal of the rest.
			if (removalQueue.Count>0) {
				// okay, let's look at this.
				for (int x=0;x<removalQueue.Count;x++) {
					try {
					PathEntry convertingPath = removalQueue[x] as PathEntry;
					board[convertingPath.x,convertingPath.y] = ElementColor.EMPTY;
					}catch(Exception e) {
						Console.WriteLine("{0} Exception caught.",e);
					}
				}
				// The removal animation builds several copies of the board image shifted by
				// unitWidth pixels and cycles them as the pad background while a word sprite plays
				// over the centre.
				if (globalSettings.preferences.showAnimation) {
					Gdk.Pixbuf backup = backgroundImage.Copy();
					Gdk.Pixbuf expandLeft = backgroundImage.Copy();
					Gdk.Pixbuf expandRight = backgroundImage.Copy();
					Gdk.Pixbuf expandUp = backgroundImage.Copy();
					int unitWidth = 4;
					// This copy is taken before the redraw, so it still shows the removed balls,
					// shifted 4 pixels left with the rightmost 4-pixel strip kept in place.
					backgroundImage.CopyArea(unitWidth,0,backgroundImage.Width-unitWidth,backgroundImage.Height,backup,0,0);
					backgroundImage.CopyArea(backgroundImage.Width-unitWidth,0,unitWidth,backgroundImage.Height,backup,backgroundImage.Width-unitWidth,0);
					// Redraws without the removed balls, so the remaining copies show the new
					// board.
					DrawBackground(false);
					// A copy shifted 4 pixels right with the rightmost strip wrapped to the left
					// edge.
					backgroundImage.CopyArea(0,0,backgroundImage.Width-unitWidth,backgroundImage.Height,expandLeft,unitWidth,0);
					backgroundImage.CopyArea(backgroundImage.Width-unitWidth,0,unitWidth,backgroundImage.Height,expandLeft,0,0);
					// A copy shifted 4 pixels down with the bottom strip wrapped to the top; the
					// next copy is shifted 4 pixels up with the bottom strip kept.
					backgroundImage.CopyArea(0,0,backgroundImage.Width,backgroundImage.Height-unitWidth,expandUp,0,unitWidth);
					backgroundImage.CopyArea(0,backgroundImage.Height-unitWidth,backgroundImage.Width,unitWidth,expandUp,0,0);
					backgroundImage.CopyArea(0,unitWidth,backgroundImage.Width,backgroundImage.Height-unitWidth,expandRight,0,0);
					backgroundImage.CopyArea(0,backgroundImage.Height-unitWidth,backgroundImage.Width,unitWidth,expandRight,0,backgroundImage.Height-unitWidth);
					Sprite sprAnimation;
					// Picks the overlay by the number of queued cells: 5 shows spr5, 7 and 9 show
					// sprGreat, and any other count shows sprWow.
					switch(removalQueue.Count) {
						case 5:
							sprAnimation = spr5;
							break;
						case 6:
							sprAnimation = sprWow;
							break;
						case 7:
							sprAnimation = sprGreat;
							break;
						case 8:
							sprAnimation = sprWow;
							break;
						case 9:
							sprAnimation = sprGreat;
							break;
						default:
							sprAnimation = sprWow;
							break;
					}
					sprAnimation.CurrentImage = 0;
					sprAnimation.Visible = true;
					// Runs n-4 rounds of four frames with 10 ms sleeps each, e.g. 6 cells give 2
					// rounds; the sleeps run on the GTK thread, so no other events are handled
					// meanwhile.
					for(int z=0;z<(removalQueue.Count-4);z++) {
						sprAnimation.X = backgroundImage.Width/2-sprAnimation.Width/2;
						sprAnimation.Y = backgroundImage.Height/2-sprAnimation.Height/2;
						padMain.SetBackground(backup);
						System.Threading.Thread.Sleep(10);
						sprAnimation.CurrentImage+=1;
						sprAnimation.X = backgroundImage.Width/2-sprAnimation.Width/2;
						sprAnimation.Y = backgroundImage.Height/2-sprAnimation.Height/2;
						padMain.SetBackground(expandUp);
						System.Threading.Thread.Sleep(10);
						sprAnimation.CurrentImage+=1;
						sprAnimation.X = backgroundImage.Width/2-sprAnimation.Width/2;
						sprAnimation.Y = backgroundImage.Height/2-sprAnimation.Height/2;
						padMain.SetBackground(expandLeft);
						System.Threading.Thread.Sleep(10);
						sprAnimation.CurrentImage+=1;
						sprAnimation.X = backgroundImage.Width/2-sprAnimation.Width/2;
						sprAnimation.Y = backgroundImage.Height/2-sprAnimation.Height/2;
						padMain.SetBackground(expandRight);
						System.Threading.Thread.Sleep(10);
						sprAnimation.CurrentImage+=1;
					}
					sprAnimation.Visible = false;
				}
			}
			// Redraws the board once more so the sprite pad ends on the final state.
			DrawBackground(false);
			// Check the board for emptyness...
			emptyTiles.Clear();
			// Rebuilds emptyTiles from the board, which PutNext relies on; no free cell means the
			// board is full and the game ends.
			for(int y=0;y<9;y++) {
				for(int x=0;x<9;x++) {
					if (board[x,y]==ElementColor.EMPTY) {
						PathEntry pathEmptyTemp = new PathEntry();
						pathEmptyTemp.x = x;
						pathEmptyTemp.y = y;
						emptyTiles.Add(pathEmptyTemp);
					}
				}
			}
			// If the board is full, perish thy thought!...
			if (emptyTiles.Count==0) {
				// Game Over...
				DoGameOver();
			}
			// True when any line was removed, which the click handler uses to skip placing new
			// balls after a scoring move.
			return (removalQueue.Count>0);
		}
		/// <summary>
		/// Ends a game: shows the game-over image, waits two seconds, clears the board and preview,
		/// records a qualifying score, then returns to the intro screen.
		/// </summary>
		private void DoGameOver() {
			// The game-over image is composed into backgroundImage centred on the board.
			Gdk.Pixbuf pixBoard = new Gdk.Pixbuf("game-over.png");
			// Draw the game...
			int middleX = backgroundImage.Width/2-pixBoard.Width/2;
			int middleY = backgroundImage.Height/2-pixBoard.Height/2;
			Gdk.Pixmap drawingPix = new Gdk.Pixmap (drawingarea1.GdkWindow, backgroundImage.Width, backgroundImage.Height);
			// Draw the background image...
			drawingPix.DrawPixbuf(null,backgroundImage,0,0,0,0,backgroundImage.Width,backgroundImage.Height,RgbDither.None,0,0);
			// Draw the game over...
			drawingPix.DrawPixbuf(null,pixBoard,0,0,middleX,middleY,pixBoard.Width,pixBoard.Height,RgbDither.None,0,0);
			backgroundImage = Gdk.Pixbuf.FromDrawable(drawingPix,Gdk.Colormap.System,0,0,0,0,backgroundImage.Width,backgroundImage.Height);
			// RunIteration lets GTK handle a pending event so the game-over image can appear
			// before the blocking two-second sleep.
			padMain.SetBackground(backgroundImage);
			// Process...
			Gtk.Application.RunIteration(true);
			// Sleep some
			System.Threading.Thread.Sleep(2000);
			// Cleared before the redraw at the end so DrawBackground includes the high-score
			// table, and before the intro timer is added again so that timer keeps running.
			gameIsInProgress = false;
			ShowAllSprites();
			// Clear the board...
			for(int y=0;y<9;y++) {
				for(int x=0;x<9;x++) {
					board[x,y] = ElementColor.EMPTY;
				}
			}
			// An EMPTY preview is drawn as plain tiles by the preview expose handler.
			next[0] = ElementColor.EMPTY;
			next[1] = ElementColor.EMPTY;
			next[2] = ElementColor.EMPTY;
			imgNext.QueueDraw();
			// The name dialog is loaded from the Glade file and bound to this object, so
			// dlgNameInput and edtName refer to the newly loaded widgets; Run blocks until the
			// dialog is closed.
			if (highScore.ScoreQualifies(score)) {
				Glade.XML gxml = new Glade.XML(null, "gladesharp1.glade", "dlgNameInput", null);
				gxml.Autoconnect(this);
				dlgNameInput.Show();
				dlgNameInput.Run();
				string playerName = edtName.Text;
				dlgNameInput.Hide();
				highScore.AddScore(score,removedCount,playerName);
			}
			DrawBackground(!gameIsInProgress);
			// Restarts the intro animation; it keeps running until the next StartNewGame sets
			// gameIsInProgress.
			GLib.Timeout.Add(30,new GLib.TimeoutHandler(InitialAnimation));
		}
		/// <summary>
		/// Both counters are zero-padded to five digits, e.g. a score of 42 shows as 00042.
		/// </summary>
		private void UpdateScoreBoard() {
			lblRemoved.Markup = "<span font_desc=\"24\" foreground=\"gray\">"+removedCount.ToString("d5")+"</span>";
			lblPoints.Markup = "<span font_desc=\"24\" foreground=\"black\">"+String.Format("{0:d5}",score)+"</span>";
		}
	}
}
