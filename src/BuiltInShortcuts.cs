/*
 * Keeps the app's keyboard shortcuts as headed sections of key and action pairs, and turns them
 * into plain strings for a list. Lines goes through the sections in order and puts out each
 * heading followed by that section's shortcuts as "Keys: Does" text, and it can leave out the
 * tab-switching shortcut. IsHeading lets a caller tell a heading string from a shortcut string by
 * matching it exactly against the section headings.
 */
namespace ExplorerNative;

internal static class BuiltInShortcuts {
	/// <summary>
	/// The order of the sections and of the lines within them is the order Lines puts out. A
	/// heading must never read the same as any "Keys: Does" string, or IsHeading would take that
	/// shortcut for a heading. Every shortcut string contains ": ", so keeping ": " out of headings
	/// is enough. The same keys, such as Escape, can appear in more than one section.
	/// </summary>
	public static readonly (string Heading, Line[] Lines)[] Sections = {
		("Moving around", new[] {
			new Line ("Up and Down arrows", "move through the list"),
			new Line ("Home and End", "first or last item"),
			new Line ("Letters", "jump to the item whose name starts with what you type"),
			new Line ("Enter", "open the folder or file, or play an audio file"),
			new Line ("Shift+Enter", "open the file in its own app instead of the built-in player"),
			new Line ("Backspace or Alt+Up", "up one level"),
			new Line ("Alt+D", "the list of drives"),
			new Line ("Alt+Home", "your home folder"),
			new Line ("Ctrl+L", "go to a folder by typing its path"),
			new Line ("Ctrl+D", "make the folder you are in a favourite"),
			new Line ("Ctrl+Shift+1 to Ctrl+Shift+9", "go to favourite folder 1 to 9"),
			new Line ("Tab or Ctrl+Tab", "switch to the other tab"),
			new Line ("F5", "refresh the folder"),
			new Line ("Ctrl+Shift+A", "say which folder you are in"),
		}),
		("Selecting", new[] {
			new Line ("Space", "select or unselect the item you are on, leaving the rest as they are"),
			new Line ("Ctrl+Up and Ctrl+Down", "move without changing what is selected"),
			new Line ("Ctrl+Space", "select or unselect the item you are on; letting go of Ctrl says how many are selected"),
			new Line ("Shift+arrows, Shift+Home, Shift+End", "select everything from here to there"),
			new Line ("Ctrl+A", "select all"),
		}),
		("Files and folders", new[] {
			new Line ("F7", "new file"),
			new Line ("Ctrl+N or F8", "new folder"),
			new Line ("F2", "rename"),
			new Line ("Delete", "move to the Recycle Bin (Google Drive: to its trash)"),
			new Line ("Shift+Delete", "delete permanently"),
			new Line ("Ctrl+C", "copy"),
			new Line ("Ctrl+X", "cut"),
			new Line ("Ctrl+V", "paste"),
			new Line ("Alt+C", "copy the path"),
			new Line ("Alt+L", "copy the Google Drive link"),
			new Line ("Alt+Shift+L", "copy a public Google Drive link"),
			new Line ("Alt+Enter", "properties"),
			new Line ("Ctrl+Shift+S", "work out the size of a folder"),
			new Line ("Shift+F10 or the Applications key", "the menu for the item you are on: compress, extract, convert audio and more"),
			new Line ("Ctrl+Shift+Y", "sync all Google Drive folders now"),
			new Line ("Ctrl+Alt+Shift+T", "running transfers: every copy, move, compress, extract and convert still going; Enter shows its window, P pauses or resumes it, Delete cancels it"),
			new Line ("Ctrl+Alt+T", "say how far every running transfer has got, without leaving the list"),
			new Line ("P in a transfer window", "pause or resume a copy, move or Google Drive upload"),
		}),
		("Searching", new[] {
			new Line ("F1", "search this folder and every folder in it (in Apple Music, searches Apple Music)"),
			new Line ("Escape", "stop a search that is still running, or leave the results and go back"),
			new Line ("Enter on a result", "go to the folder it is in, landing on it"),
			new Line ("Words", "type words in any order: greedy tate finds Tate McRae - greedy.flac"),
			new Line ("Folder names", "a word can also be in the folders a file is in: tate greedy finds greedy.flac in a Tate McRae folder"),
			new Line ("Quotes", "keep words together: \"i love\" finds I Love You, not Love I"),
			new Line ("Star and question mark", "patterns: *.flac finds every FLAC file, t??.mp3 finds t07.mp3"),
			new Line ("Minus", "leave things out: love -remix skips anything with remix in its name or folder"),
			new Line ("Size", "size>100mb or size<1mb finds files bigger or smaller than that; kb and gb work too"),
			new Line ("Date", "modified:today, modified:yesterday, modified:thisweek, modified:thismonth, modified:7d for the last 7 days, or modified:2025 for a year"),
			new Line ("Ctrl+F", "filter this folder as you type, with the same words; Enter keeps the filter, Escape clears it"),
			new Line ("Escape in a filtered list", "show everything again"),
			new Line ("Kind", "kind:folder, kind:file, kind:audio, kind:video, kind:image, kind:document or kind:archive"),
		}),
		("Describing pictures", new[] {
			new Line ("Enter on a picture", "describe it with the AI set up in Preferences, AI image describer"),
			new Line ("Shift+F10, AI description", "the same, from the menu"),
			new Line ("Typing, then Enter", "ask a question about the picture"),
			new Line ("Enter on an empty box", "ask again after a problem"),
			new Line ("Shift+Tab", "the conversation, a line at a time"),
			new Line ("Ctrl+C in the conversation", "copy the line you are on"),
			new Line ("Ctrl+A, then Ctrl+C", "copy the whole conversation"),
			new Line ("Tab after the edit box", "what the conversation has cost so far"),
			new Line ("Escape", "close the window"),
		}),
		("The app", new[] {
			new Line ("Ctrl+P", "Preferences, where the audio player's keys can be changed"),
			new Line ("Ctrl+R", "restart the app"),
			new Line ("Shift+F1", "what's new in each version"),
			new Line ("Ctrl+F1", "this list of keyboard shortcuts"),
			new Line ("Alt or F10", "the menu bar"),
		}),
		("In this list", new[] {
			new Line ("Ctrl+Down and Ctrl+Up", "next or previous section"),
			new Line ("Ctrl+C", "copy the line you are on"),
			new Line ("Escape or Enter", "close"),
		}),
	};

	/// <summary>
	/// Keys is also used as a match key: Lines finds the tab-switching line by comparing its Keys
	/// text exactly.
	/// </summary>
	internal sealed record Line (string Keys, string Does) {
		/// <summary>
		/// For example, new Line ("F5", "refresh the folder") gives "F5: refresh the folder".
		/// </summary>
		public override string ToString () => Keys + ": " + Does;
	}

	/// <summary>
	/// Every line, with a line saying which section it is in. With <paramref name="twoTabs"/>
	/// false the line for switching tabs is left out.
	/// </summary>
	public static List<string> Lines (bool twoTabs = true) {
		// A new list is built on every call, so a caller can change it without touching Sections.
		var lines = new List<string> ();
		foreach ((string heading, Line[] section) in Sections) {
			// The heading goes in before its lines are filtered. A section whose every line was
			// left out would still show its heading, though no section here is made only of the
			// tab line.
			lines.Add (heading);
			foreach (Line line in section) {
				// This is an exact, case-sensitive match on the Keys text. If that text is
				// reworded without changing this string, the tab line quietly stops being left
				// out. With twoTabs false, "Moving around" gives its heading and 13 lines instead
				// of 14.
				if (twoTabs || line.Keys != "Tab or Ctrl+Tab")
					lines.Add (line.ToString ());
			}
		}
		// With the sections as written, this holds 7 headings and 67 shortcut lines, 74 strings in
		// all, or 73 when twoTabs is false.
		return lines;
	}

	public static bool IsHeading (string line) {
		foreach ((string heading, _) in Sections) {
			// Uses ordinal, case-sensitive equality, so "moving around" is not a heading.
			if (line == heading)
				return true;
		}
		return false;
	}
}
