/*
 * Checks the text helpers by comparing exact output strings. It covers Pager HTML for the first, a
 * middle, the last and an out-of-range page, Time.FormatTime by the age of a date, the encoding
 * helpers, truncation by GBK width, and tag stripping.
 */
using System;
using AlleNex.Utility;
using Xunit;

namespace AlleNex.Utility.Tests
{
	public class TextTests
	{
		[Fact]
		public void PagerRendersNavigationInGroupsOfFive()
		{
			// 120 rows at 10 per page give 12 pages. The query suffix is HTML-escaped in every
			// href. Page links come in groups of five, so page 1 shows 1 to 5 and [>>] leads to 6.
			string first = new Pager(1, 120, 10, "&kw=a\"b").Text;
			Assert.Contains("<span class=\"gray\">First</span> | <span class=\"gray\">Prev</span> | <a href=\"?page=2&amp;kw=a&quot;b\">Next</a> | <a href=\"?page=12&amp;kw=a&quot;b\">Last</a>", first);
			Assert.Contains("Pages 1/12&nbsp; &nbsp;<span class=\"gray\">[1]</span> <a href=\"?page=2&amp;kw=a&quot;b\">[2]</a>", first);
			Assert.Contains("[5]</a> <a href=\"?page=6&amp;kw=a&quot;b\">[>>]</a> </td>", first);
			Assert.DoesNotContain("[<<]", first);

			// Page 7 is in the group 6 to 10, so [<<] leads to 5 and [>>] to 11.
			string later = new Pager(7, 120, 10, "").Text;
			Assert.Contains("<a href=\"?page=5\">[<<]</a> <a href=\"?page=6\">[6]</a> <span class=\"gray\">[7]</span>", later);
			Assert.Contains("<a href=\"?page=10\">[10]</a> <a href=\"?page=11\">[>>]</a>", later);

			Pager last = new Pager(12, 120, 10, "");
			last.Next = "下一页";
			Assert.Contains("<a href=\"?page=11\">Prev</a> | <span class=\"gray\">下一页</span> | <span class=\"gray\">Last</span>", last.Text);
			Assert.Contains("Pages 12/12&nbsp; &nbsp;<a href=\"?page=10\">[<<]</a> <a href=\"?page=11\">[11]</a> <span class=\"gray\">[12]</span> </td>", last.Text);

			// Page 30 is past the 12 pages, so the pager falls back to page 1.
			Pager beyond = new Pager(30, 120, 10, "");
			Assert.Contains("Pages 1/12", beyond.Text);

			// RewriteTo builds links as the name plus "p" plus the page number before the
			// extension, and the query suffix is dropped.
			Pager rewritten = new Pager(3, 120, 10, "&kw=a");
			rewritten.RewriteTo = "list.aspx";
			Assert.Contains("<a href=\"listp2.aspx\">Prev</a> | <a href=\"listp4.aspx\">Next</a> | <a href=\"listp12.aspx\">Last</a>", rewritten.Text);
			Assert.DoesNotContain("?page=", rewritten.Text);
		}

		[Fact]
		public void FormatTimeByAgeOrFormat()
		{
			DateTime today = DateTime.Today;
			Assert.Equal("今 09:30", Time.FormatTime(today.AddHours(9.5)));
			Assert.Equal("昨 23:05", Time.FormatTime(today.AddDays(-1).AddHours(23).AddMinutes(5)));
			// The guard keeps January 1 from being today or yesterday, which would take the other
			// formats.
			if (today.DayOfYear > 2)
				Assert.Equal("01月01日", Time.FormatTime(new DateTime(today.Year, 1, 1, 8, 0, 0)));
			// A date in an earlier year is shown as year-month-day.
			Assert.Equal((today.Year - 1) + "-12-31", Time.FormatTime(new DateTime(today.Year - 1, 12, 31, 23, 59, 0)));
			Assert.Equal("2020/03/04 05:06", Time.FormatTime(new DateTime(2020, 3, 4, 5, 6, 7), "yyyy/MM/dd HH:mm"));
		}

		[Fact]
		public void EncodeAndDecodeHelpers()
		{
			// Trailing spaces, tabs and newlines are trimmed, while leading spaces stay.
			Assert.Equal("  a b", WbText.StrEncode("  a b \t\n"));
			Assert.Equal("select 'O''Brien'", "select '" + WbText.SqlEncode("O'Brien") + "'");
			Assert.Equal("a&nbsp; b<br/>c", WbText.HtmlEncode("a  b\nc"));
			// HtmlDecode also adds click, wheel and resized attributes to img tags.
			Assert.Equal("<img src=\"a.png\" onclick=\"ImgClick(this)\" onmousewheel=\"return bbimg(this)\" resized=\"0\"/> & \"", WbText.HtmlDecode("&lt;img src=&quot;a.png&quot;&gt; &amp; &quot;"));
		}

		[Fact]
		public void StringLeftCutsToGbkWidth()
		{
			// CJK characters count 2 and ASCII characters 1, so 2+2+1+1 = 6.
			Assert.Equal(6, WbText.StringLength("中文ab"));
			Assert.Equal("中文字", WbText.StringLeft("中文字符串abc", 6));
			Assert.Equal("中文a", WbText.StringLeft("中文abc", 5));
			// The suffix counts toward the width. 中 (2) plus "..." (3) is 5, and adding 文 would
			// make 7.
			Assert.Equal("中...", WbText.StringLeft("中文字符串abc", 6, "..."));
			Assert.Equal("中文ab", WbText.StringLeft("中文ab", 6, "..."));
		}

		[Fact]
		public void NoHtmlStripsTagsEntitiesAndPageMarker()
		{
			// Tags, page markers and a trailing unclosed fragment are removed, and &#32; becomes a
			// space. Other entities stay encoded.
			Assert.Equal("标题 &amp; B&gt;C", WbText.NoHtml("<p class=\"t\">标题&#32;&amp; <b>B</b>&gt;</p>[allenex_page]C<a hr"));
			Assert.Equal("ab", WbText.NoHtml("a[allenex_page=2]b[allen"));
			// NoHiddenHtml drops p and span tags and the page marker, but escapes img and iframe
			// as visible text.
			Assert.Equal("x&lt;img src=&quot;a.png&quot;&gt;y&lt;iframe&gt; &amp;", WbText.NoHiddenHtml("<p>x<img src=\"a.png\"></p>[allenex_page=2]y<iframe> <span>&amp;</span>"));
		}
	}
}
