/*
 * Checks two game parts that need no window: the HighScore table's ranking and saving to a file,
 * and how a Sprite loads and cycles frames from a folder.
 */
using System;
using System.IO;
using NORRELIX.Sprites;
using NUnit.Framework;

namespace GThorusLines.Tests {

[TestFixture]
public class RulesTest {

	string folder;

	[SetUp]
	public void MakeFolder() {
		folder = Path.Combine(Path.GetTempPath(), "gthoruslines-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(folder);
	}

	[TearDown]
	public void RemoveFolder() {
		Directory.Delete(folder, true);
	}

	[Test]
	public void HighScoreKeepsTheTenBestInOrderAcrossLoads() {
		string file = Path.Combine(folder, "highscores.hcl");
		HighScore table = new HighScore(10, file);
		// Twelve scores go into a ten-place table, so 120 down to 30 are kept. 30 does not qualify
		// but 31 does, so a new score must beat the lowest one kept.
		for (int score = 10; score <= 120; score += 10)
			table.AddScore(score, score / 10, "player" + score);
		Assert.IsFalse(table.ScoreQualifies(30));
		Assert.IsTrue(table.ScoreQualifies(31));
		table.AddScore(30, 3, "too low");

		// A second table loaded from the same file shows the ranking was saved, and that the tied
		// 30 was not added.
		HighScore loaded = new HighScore(10, file);
		Assert.AreEqual(10, loaded.Count());
		for (int i = 0; i < 10; i++) {
			Assert.AreEqual(120 - 10 * i, loaded.GetAt(i).score);
			Assert.AreEqual("player" + (120 - 10 * i), loaded.GetAt(i).name);
		}
	}

	[Test]
	public void SpriteTakesTheImagesOfItsFolderAndCyclesThem() {
		Gdk.Pixbuf frame = new Gdk.Pixbuf(Gdk.Colorspace.Rgb, true, 8, 4, 4);
		frame.Save(Path.Combine(folder, "0001.png"), "png");
		frame.Save(Path.Combine(folder, "0002.png"), "png");
		// A non-image file in the folder must not become a frame.
		File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a frame");
		Sprite sprite = new Sprite();
		sprite.AddImageFolder(folder);
		Assert.AreEqual(2, sprite.FrameCount);
		sprite.CurrentImage += 1;
		Assert.AreEqual(1, sprite.CurrentImage);
		// With two frames, stepping past frame 1 wraps back to 0.
		sprite.CurrentImage += 1;
		Assert.AreEqual(0, sprite.CurrentImage, "past the last frame it starts over");
	}
}
}
