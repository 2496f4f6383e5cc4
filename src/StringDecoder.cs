// Stand-in, not a decoder: the library hides some of its strings, and by the owner's rule
// no working decoder is written for them. DecodeString returns the text it is given unchanged.
namespace AlleNex.Utility
{
	public static class StringDecoder
	{
		public static string DecodeString(string str, int key)
		{
			return str;
		}
	}
}
