/*
 * Formats a DateTime with an invariant-culture pattern when one is given, otherwise relative to
 * today: years before this one as yyyy-MM-dd, earlier this year as month and day, and yesterday or
 * today as a one-character prefix plus HH:mm.
 */
using System;

namespace AlleNex.Utility
{
	public class Time
	{
		public Time()
		{
		}
	
		/// <summary>
		/// 按指定的日期格式转换时间
		/// </summary>
		public static string FormatTime(DateTime theTime, string dateFormat)
		{
			if (dateFormat != "")
				return theTime.ToString(dateFormat,System.Globalization.DateTimeFormatInfo.InvariantInfo);

			DateTime YesterDay = DateTime.Today.AddDays(-1);
			DateTime StartDate = new DateTime(DateTime.Today.Year,1,1);

			string DateStr;

			// The checks run in order, so exactly midnight yesterday falls in the yesterday
			// branch, and any future time gets the today form.
			if (theTime<StartDate)
				DateStr=theTime.ToString("yyyy-MM-dd");
			else if (theTime < YesterDay )
				DateStr=theTime.ToString("MM月dd日");
			else if (theTime < DateTime.Today)
				DateStr="昨 "+theTime.ToString("HH:mm");
			else
				DateStr="今 "+theTime.ToString("HH:mm");

			return DateStr;
		}
		public static string FormatTime(DateTime theTime)
		{
			return FormatTime(theTime,"");
		}
		public readonly static string UserID = string.Intern(string.Empty);
	}
}
