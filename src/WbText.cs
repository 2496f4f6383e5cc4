/*
 * String helpers for stored and displayed text: trimming, doubling quotes, turning spaces and
 * newlines into HTML, decoding a few entities and adding handlers to img tags, truncating by byte
 * length, and stripping tags.
 */
using System;
using System.Text.RegularExpressions;
using System.Text;
using System.Web;

namespace AlleNex.Utility
{
	public sealed class WbText
	{
		/// <summary>
		/// 字符解码
		/// </summary>
		static public string StrEncode(string str) 
		{ 
			// Only removes trailing whitespace.
			str = str.TrimEnd();
			return str;
		}
		/// <summary>
		/// 数据库字段解码
		/// </summary>
		static public string SqlEncode(string str)
		{
			// Doubles single quotes for use inside a single-quoted SQL literal.
			str = str.Replace("'","''");
			return str;
		}
		/// <summary>
		/// HTML编码
		/// </summary>
		static public string HtmlEncode(string str)
		{
			// Each pair of spaces becomes "&nbsp; " so runs keep their width; "\r" is left as is.
			str = str.Replace("  ","&nbsp; ");
			str = str.Replace("\n","<br/>");
			return str;
		}
		/// <summary>
		/// HTML解码
		/// </summary>
		static public string HtmlDecode(string str)
		{
			str = str.Replace("&gt;",">");
			str = str.Replace("&lt;","<");
			str = str.Replace("&quot;","\"");
			// &amp; is decoded last, so "&amp;lt;" ends as "&lt;" rather than "<".
			str = str.Replace("&amp;","&");

			str = Regex.Replace(str,@"\<img (?<img>.+?)>",@"<img ${img} onclick=""ImgClick(this)"" onmousewheel=""return bbimg(this)"" resized=""0""/>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

			return str;
		}
		/// <summary>
		/// 截取指定长度的字符串
		/// </summary>
		/// <param name="str">要截取的字符串</param>
		/// <param name="len">要截取的长度</param>
		/// <param name="ellipsis">省略符号</param>
		static public string StringLeft(string str,int len,string ellipsis)
		{
			Encoding chinese=Encoding.GetEncoding(936);
			int strlen=chinese.GetByteCount(str);
			if(strlen>len)
			{
				// Lengths are code page 936 byte counts, where Chinese characters take two bytes.
				// Characters are removed one at a time until the text fits len minus the ellipsis
				// bytes: "abcdef", 4, ".." gives "ab..".
				while(str.Length>0 && strlen>len-StringLength(ellipsis))
				{
					str = str.Substring(0,str.Length-1);
					strlen=chinese.GetByteCount(str);
				}
				str+=ellipsis;
			}
			return str;
		}
		static public string StringLeft(string str,int len)
		{
			return StringLeft(str,len,"");
		}
		/// <summary>
		/// 获得字符串长度
		/// </summary>
		/// <param name="str">字符串</param>
		/// <returns>字符串长度</returns>
		static public int StringLength(string str)
		{
			Encoding chinese=Encoding.GetEncoding(936);
			return chinese.GetByteCount(str);
		}
		/// <summary>
		/// 去HTML标记
		/// </summary>
		static public string NoHtml(string str)
		{
			str = HttpUtility.HtmlDecode(str);
			str = Regex.Replace(str,@"<.+?>","",RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
			str = str.Replace("&nbsp;"," ");
			str = str.Replace("&amp;","&");
			// After complete tags are gone, a trailing unclosed "<..." and a trailing partial
			// entity of up to four characters are cut, for text truncated mid-tag.
			str = Regex.Replace(str,@"<.*?\z","",RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
			str = Regex.Replace(str,@"&.{0,4}?\z","",RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
			str = HttpUtility.HtmlEncode(str);

			str = Regex.Replace(str,@"\[allenex_page(=.+?)?]","",RegexOptions.IgnoreCase | RegexOptions.Compiled);

			// A trailing "[" with up to 12 characters after it is cut, for a page marker cut
			// short.
			str = Regex.Replace(str,@"\[.{0,12}?\z","",RegexOptions.IgnoreCase | RegexOptions.Compiled);
			return str;
		}
		/// <summary>
		/// 去隐藏HTML标记
		/// </summary>
		static public string NoHiddenHtml(string str)
		{
			str = HttpUtility.HtmlDecode(str);
			// The lookahead keeps tags starting with the listed names, such as img or iframe, and
			// drops all others; the kept tags are then entity-encoded along with the rest.
			str = Regex.Replace(str,@"<(?!img|input|embed|/embed|object|/object|param|iframe|/iframe|select|/select|option|/option|textarea|/textarea).*?>","",RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
			str = str.Replace("&nbsp;","");
			str = str.Replace("&amp;","&");
			str = HttpUtility.HtmlEncode(str);

			str = Regex.Replace(str,@"\[allenex_page(=.+?)?]",@"",RegexOptions.IgnoreCase | RegexOptions.Compiled);
			return str;
		}
	}
}
