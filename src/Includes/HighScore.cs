/*
 * Keeps a high-score table sorted by descending score and stored in a text file. The constructor
 * loads the file, pads the table with zero-score "Empty" entries and sorts it. AddScore accepts a
 * score only if it beats the lowest entry, then re-sorts and rewrites the file, and ScoreQualifies
 * applies the same test.
 */
using System;
using System.IO;
using System.Collections;

namespace GThorusLines {

public class ScoreEntry {

	public int score;
	public int removed;
	public string name;

}

public class HighScore {

	ArrayList slScores;
	string fileName;	
	
	public class MyScoreSort : IComparer  {
		/// <summary>
		/// Ranks higher scores first; equal scores compare as 0, so ties keep no guaranteed order
		/// after sorting.
		/// </summary>
		int IComparer.Compare(Object x, Object y)  {
			int result = 0;
		
			if ((x as ScoreEntry).score < (y as ScoreEntry).score) 
				result = 1;
			else if ((x as ScoreEntry).score > (y as ScoreEntry).score)
				result = -1;

			return result;
		}
	}
	public HighScore(int maxItems, string fName) {

		slScores = new ArrayList(maxItems);
		fileName = fName;
		Load();

		if (slScores.Count < maxItems) {
			// Padding starts at Count+1, so with maxItems 10 and 3 loaded entries it adds 6,
			// leaving 9.
			for (int a = slScores.Count + 1; a < maxItems; a++) {
				ScoreEntry e;
				e = new ScoreEntry();
				e.score = 0;
				e.removed = 0;
				e.name ="Empty";
				slScores.Add(e);
			}
		}

		Sort();
	}
	
	public void AddScore(int score, int removed, string name) {
		// After the descending sort the last entry is the lowest, so a new score must strictly
		// beat it.
		if ((slScores.Count == 0) || ((slScores[(slScores.Count - 1)] as ScoreEntry).score < score)) {
			ScoreEntry e;
			e = new ScoreEntry();
			e.score = score;
			e.removed = removed;
			e.name = name;
			// When the list is full, the lowest entry is dropped before the new one is added.
			if (slScores.Count == slScores.Capacity)
				slScores.RemoveAt(slScores.Count - 1);
			slScores.Add(e);
			Sort();
			Save();
		}
	}

	void Load() {
		if (File.Exists(fileName)) {
			using (StreamReader f = new StreamReader (fileName)) {
				string line;
				// Each entry takes three lines: name, removed, score; a missing or non-numeric
				// line makes Int32.Parse throw.
				while ((line = f.ReadLine()) != null) {
					ScoreEntry e;
					e = new ScoreEntry();
					e.name = line;
					line = f.ReadLine();
					e.removed = Int32.Parse(line);
					line = f.ReadLine();
					e.score = Int32.Parse(line);
					slScores.Add(e);
				}
			}
			Sort();
		}
	}

	public void Save() {
		using (StreamWriter s = new StreamWriter(fileName, false)) {
			for(int i = 0; i < slScores.Count; i++) {
				ScoreEntry e;
				e = slScores[i] as ScoreEntry;
				s.WriteLine(e.name);
				s.WriteLine(e.removed);
				s.WriteLine(e.score);
			}
		}
	}

	public void Sort() {
		IComparer myComparer = new MyScoreSort();
		slScores.Sort(myComparer);
	}

	public int Count() {
		return slScores.Count;
	}

	public ScoreEntry GetAt(int index) {
		
		// Out-of-range indexes return null instead of throwing.
		if ((index > -1) && (index < slScores.Count))
			return slScores[index] as ScoreEntry;
		
		return null;
	}

	public bool ScoreQualifies(int score) {
		if ((slScores.Count == 0) || ((slScores[(slScores.Count - 1)] as ScoreEntry).score < score))
			return true;
		return false;
	}
}
}
