namespace NORRELIX.Sprites {

using System;
using System.IO;
using Gtk;
using Gdk;
using System.Collections;

public class Sprite {

	ArrayList gImageList;
	int currentImage;
	int prevImage;
	int x;
	int prevX;
	int y;
	int prevY;
	bool visible;

	public bool Visible {
		
	  set {
		visible = value;
	  }
	  get {
		return visible;
	  }
	}

	public int CurrentImage {
		set {
			prevImage = currentImage;
			if (value < 0 || value > gImageList.Count - 1) {
				currentImage = 0;
			} else {
				currentImage = value;
			}
		}
		get {
			return currentImage;
		}
	}

	public int PrevWidth {
		get {
			Pixbuf img;
			img = gImageList[prevImage] as Pixbuf;
			return img.Width;			
		}
	}

	public int PrevHeight {
		get {
			Pixbuf img;
			img = gImageList[prevImage] as Pixbuf;
			return img.Height;
		}
	}

	public int Width {
		get {
			Pixbuf img;
			img = gImageList[currentImage] as Pixbuf;
			return img.Width;			
		}
	}
	
	public int Height {
		get {
			Pixbuf img;
			img = gImageList[currentImage] as Pixbuf;
			return img.Height;
		}
	}

	public int FrameCount {
		get {
			return gImageList.Count;
		}
	}

	public int X 
	{	set {
			prevX = x;
			x = value;
		}

	  	get {
			return x;
		}
	}

	public int Y 
	{	set {
			prevY = y;
			y = value;
		}
	  	get {
			return y;
		}
	}

	public int PrevX 
	{
	  get {
		return prevX;
	  }
	}
	
	public int PrevY 
	{
	  get {
			return prevY;
	  }
	}

	public Sprite() 
	{
		currentImage =0;
		prevImage = 0;
		x = 0;
		y = 0;
		prevX = 0;
		prevY = 0;
		visible = true;
		gImageList = new ArrayList();
	}

	public Pixbuf GetPreviewImage() {
		if (gImageList.Count > 0) {
			return (gImageList[0] as Pixbuf);
		}
		return null;
	}

	public void AddImage(Pixbuf imgInput) {
		if (imgInput != null) {
			gImageList.Add(imgInput);
		}
	}

	public void AddImage(string fileName) {
		
		Pixbuf img;

		if (File.Exists(fileName)) {
			img = new Pixbuf(fileName);
			AddImage(img);
		}
	}

	public void AddImageFolder(string path, string filePattern) {

		DirectoryInfo img = new DirectoryInfo(path);

		foreach (FileInfo f in img.GetFiles(filePattern)) {
		  
			if (f.Name.EndsWith("gif") || (f.Name.EndsWith("png")))
				AddImage(f.FullName);
		}
	}

	public void AddImageFolder(string path) {
		AddImageFolder(path, "*.*");
	}

	/// <summary>
	/// Draws the sprite on a surface.
	/// </summary>
	/// <param name="surface">The drawable to draw upon.</param>
	public void Draw(Drawable surface) 
	{
		Pixbuf img;
		if (visible)
		{
			img = gImageList[currentImage] as Pixbuf;
			if (((x + img.Width) > 0) && ((y + img.Height) > 0)) {
				if (x < surface.ClipRegion.Clipbox.Width) {
				  if (y < surface.ClipRegion.Clipbox.Height) {
					surface.DrawPixbuf(null, 			/* GC - we don't need one */
										img, 			/* Image to draw */
										0, 0, 			/* source x,y */ 
										x, y, 			/* dest x,y */
										img.Width, 		/* width (source) */
										img.Height, 	/* height (source) */
										RgbDither.None, /* dither method */
										0, 0);			/* dither x,y offsets */
				  }
				}
			}
		}
	}

	/// <summary>
	/// For Double Buffering.
	/// </summary>
	public void Draw(Pixbuf surface) {

		Pixbuf img;

		if (visible) {
		   img = gImageList[currentImage] as Pixbuf;

			img.CopyArea(0,0,
						img.Width, img.Height,
						surface,
						0, 0);
		}
	}

	public void ClearAllImages() {

		gImageList.Clear();	


	}
}
public class SpritePad 
{	
	Gtk.DrawingArea mainDisplay;
	Gdk.Pixbuf imgBackground;
	Gdk.Pixmap imgBackSurface;
	Gdk.GC gcBack;
	int width, height;
	ArrayList spriteList;
	int memoryClearFlag;

	public int Width {
		get {
			return width;
		}
	}

	public int Height {
		get {
			return height;
		}
	}

	public SpritePad(Gtk.DrawingArea drawingArea, int padWidth, int padHeight) 
	{
		memoryClearFlag = 0;
		spriteList = new ArrayList();

		mainDisplay = drawingArea;

		if (padWidth == 0 || padHeight == 0) {
			width = mainDisplay.Allocation.Width;
			height = mainDisplay.Allocation.Height;
		} else {
			width = padWidth;
			height = padHeight;
		}
		
		imgBackSurface = new Gdk.Pixmap(mainDisplay.GdkWindow, width, height);
		gcBack = new Gdk.GC(imgBackSurface);
		gcBack.Copy(mainDisplay.Style.WhiteGC);

		imgBackground = null;

		Clear(false);
	}
	
	public SpritePad(Gtk.DrawingArea drawingArea) : this(drawingArea, 0, 0) {
	}
	
	/// <param name="selectiveClear">True = only clear areas where sprites are</param>
	public void Clear(bool selectiveClear) 
	{

		if (imgBackground == null)
		{
			if (!selectiveClear) {
				imgBackSurface.DrawRectangle(gcBack, true, 
					0, 0, 
					width, height);
			} else {
				foreach (Sprite s in spriteList) {
					imgBackSurface.DrawRectangle(gcBack, true, 
					s.PrevX, s.PrevY, 
					s.PrevWidth,  s.PrevHeight);
				}
			}
		} else {
			if (!selectiveClear) {
				imgBackSurface.DrawPixbuf(null,
						imgBackground,
						0, 0,
						0, 0,
						imgBackground.Width, imgBackground.Height,
						RgbDither.None, 0, 0);
			} else {

			int cX, cY;

				foreach (Sprite s in spriteList) {

			  		cX = s.PrevX; 
					cY = s.PrevY; 
				
					if (cX < 0)
						cX = 0;
					if (cY < 0)
						cY = 0;

					if ((cX + s.PrevWidth)> width)
						cX = width - s.PrevWidth;
					if ((cY + s.PrevHeight) > height) 
	  					cY = height - s.PrevHeight;

					imgBackSurface.DrawPixbuf(null,			/* GC - we don't need one */
					imgBackground,
					cX, cY, 			//source x,y 
					cX, cY, 			//dest x,y
					s.PrevWidth,		//width (source)
					s.PrevHeight,	 	//height (source)
					RgbDither.None, 	//dither method
					0, 0);				//dither x,y offsets
				}
			}
		}
	}
	
	/// <summary>
	/// Replaces the "working" drawing area (imgBackSurface)
	/// with the one that is actually being displayed (mainDisplay)
	/// <para>Call this at the end of updating the vertexMap and drawing sprites.</para>
	/// </summary>
	public void Flip() 
	{
		memoryClearFlag++;
		if (memoryClearFlag == 100) {
		  memoryClearFlag = 0;
		  System.GC.Collect();
		}

		mainDisplay.GdkWindow.DrawDrawable(mainDisplay.Style.WhiteGC,
					imgBackSurface,
					0, 0,	// source x,y
					0, 0,	// Destination x,y
					width, height);	//width, height

	}

	/// <summary>
	/// Adds a Sprite to the vector for processing.
	/// </summary>
	/// <param name="sprite"></param>
	public void AddSprite(Sprite sprite) {
		spriteList.Add(sprite);
	}

	/// <summary>
	/// Calls the Draw() routine on each sprite in the vector.
	/// </summary>
	public void DrawSprites() 
	{
		foreach (Sprite s in spriteList) 
		{
			s.Draw(imgBackSurface);
		}
	}

	/// <param name="selective">True: only update sprites, false draw the whole pad.</param>
	public void Update(bool selective) {

		Clear(selective);
		DrawSprites();
		Flip();
	}
	
	/// <summary>
	/// Loads a background from file.
	/// </summary>
	/// <param name="fileName">full file name for the image</param>
	public void LoadBackground(string fileName)
	{
		ClearBackground();

		if (File.Exists(fileName))
		  imgBackground = new Gdk.Pixbuf(fileName);

		Update(false);
	}

	/// <param name="newBackground">New image to use as the background</param>
	public void SetBackground(Pixbuf newBackground)
	{
		if (newBackground != null)
		  imgBackground = newBackground;

		Update(false);
	}

	public Pixbuf GetBackground()
	{
		return imgBackground;
	}

	/// <summary>
	/// Clears the image buffer, replaces it with solid white.
	/// </summary>
	public void ClearBackground() 
	{
		imgBackground = null;
		Update(false);
	}
}
}
