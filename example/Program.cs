using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using AlleNex.Utility;

namespace AlleNex.Utility.Example
{
	// What a page saving an article does: its remote images saved locally, watermarked, and a list thumbnail made.
	// Usage: mono AlleNex.Utility.Example.exe <site folder> <article.html> [mark image, a path in the site]
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.Error.WriteLine("usage: AlleNex.Utility.Example.exe <site folder> <article.html> [mark image in the site]");
				return 2;
			}
			// the ASP.NET host's part: a request context rooted at the site folder
			AppDomain.CurrentDomain.SetData(".appPath", Path.GetFullPath(args[0]) + "/");
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			HttpContext.Current = new HttpContext(new SimpleWorkerRequest("default.aspx", "", TextWriter.Null));

			ImageToLocal saver = new ImageToLocal();
			saver.Text = File.ReadAllText(args[1]);
			saver.Get();
			if (args.Length > 2)
				foreach (string file in saver.Files)
					try
					{
						WbImage.ImageMark(file, args[2]);
					}
					catch (ArgumentException e) // libgdiplus reads no dpi from some JPEG and BMP files
					{
						Console.Error.WriteLine("not marked: " + file + ": " + e.Message);
					}
			string thumbnail = WbImage.ImageFromHtml(saver.Text, saver.Folder + "/", 120);

			Console.WriteLine(saver.Text);
			Console.WriteLine("thumbnail: " + thumbnail);
			Console.WriteLine("summary: " + WbText.StringLeft(WbText.NoHtml(saver.Text), 60, "..."));
			Console.WriteLine("images saved: " + saver.DownNum + ", failed: " + saver.FailNum);
			return 0;
		}
	}
}
