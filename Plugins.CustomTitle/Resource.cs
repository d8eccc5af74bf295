/*
 * Gives the starter text for a new custom-title rules file: comment lines describing the
 * tab-separated rule format and a sample, joined with the platform's line break. The final empty
 * item makes the text end with a line break.
 */
using System;

namespace Plugins.CustomTitle
{
    public static class Resource
    {
        /// <summary>
        /// The text of a new rules file.
        /// </summary>
        public static readonly string DefaultText = string.Join(Environment.NewLine,
            "# Custom titles: one rule per line, columns separated by tabs:",
            "# process\ttitle pattern\tdocument pattern (optional)\ttitle replacement (optional)\tdocument replacement (optional)",
            "# Patterns are regular expressions matched against the window title. Without a replacement, the first non-empty",
            "# group of the match is the value; without a document pattern, the document is the title's value.",
            "# Example:",
            "# notepad\t^(.*) - Notepad$",
            "");
    }
}
