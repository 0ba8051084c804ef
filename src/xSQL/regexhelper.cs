/*
 * Escapes regular-expression metacharacters in a string by putting a backslash before each one, so
 * the text can be matched literally inside a pattern.
 */
using System;

namespace Sage.Data.Pervasive
{
	public class regexhelper
	{
		public static string EscapeSpecialChars(string source)
		{
            // Backslashes are doubled first; doing it later would also double the backslashes that
            // the following replacements insert.
            source = source.Replace("\\", "\\\\");
            source = source.Replace("[", "\\[");
            source = source.Replace("]", "\\]");
            source = source.Replace("(", "\\(");
            source = source.Replace(")", "\\)");
            source = source.Replace("{", "\\{");
            source = source.Replace("}", "\\}");
            source = source.Replace("^", "\\^");
            source = source.Replace("$", "\\$");
            source = source.Replace(".", "\\.");
            source = source.Replace("|", "\\|");
            source = source.Replace("?", "\\?");
            source = source.Replace("*", "\\*");
            source = source.Replace("+", "\\+");

            return source;
		}
	}

}
