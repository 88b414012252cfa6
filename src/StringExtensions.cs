/// <summary>
/// String helpers: Slice returns one character as a string, and ToPaddedString prefixes
/// "application_zero" to single-character numbers such as 7, but not to 12 or -5.
/// </summary>
internal static class StringExtensions {
	public static string Slice(this string inStr, int inInt) {
		return inStr.Substring(inInt, 1);
	}

	public static string ToPaddedString(this int inInt) {
		string text = inInt.ToString();
		if (text.Length == 1) {
			text = StringTable.GetString("application_zero") + text;
		}
		return text;
	}
}
