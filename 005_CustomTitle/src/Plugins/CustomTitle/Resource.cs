/*
 * Supplies the text of a starter rules file: comment lines only, each starting with #, that
 * describe the tab-separated columns.
 */
using System;

namespace Plugins.CustomTitle;

/// <summary>
/// The final empty element makes Join end the text with a newline, so a rule appended to the file
/// starts on its own line.
/// </summary>
internal static class Resource
{
	/// <summary>
	/// The template written as the local rules file when there is none.
	/// </summary>
	public static readonly string LocalizedString = string.Join(Environment.NewLine,
		"# Custom title rules: one rule a line, its columns separated by tabs. Lines starting with # are skipped.",
		"# Column 0: process name, without extension (notepad).",
		"# Column 1: window title pattern (a regular expression); its first non-empty group is the document group name.",
		"# Columns 2 and 3: not read.",
		"# Column 4: document pattern (optional); its first non-empty group is the document name, else the group name is.",
		"# Column 5: not read.",
		"# Column 6: document replacement for the document pattern (optional).",
		"# Column 7: title replacement for the title pattern (optional); it gives the group name instead of the groups.",
		"");
}
