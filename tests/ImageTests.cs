/*
 * Checks ImageToLocal and WbImage against a temporary folder that acts as the ASP.NET site root,
 * so site-relative paths like "upload/..." resolve inside it. A static field builds the folder
 * once and records it as the app path. Each test instance then sets a fresh HttpContext. Helpers
 * write solid-colour PNGs under the root and read single pixels back. The download test serves
 * fixed bytes from an HttpListener on a free loopback port. The other tests check where the mark
 * lands, which files are left untouched, and which image becomes a thumbnail and at what size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using AlleNex.Utility;
using Xunit;

namespace AlleNex.Utility.Tests
{
	public class ImageTests
	{
		// one site folder for the test run: the ASP.NET host's part, as NOTES.md shows it under Mono
		static readonly string Root = MakeSite();

		/// <summary>
		/// Gives each run a unique folder, so runs never see each other's files. Only the upload
		/// and img subfolders are created, so every Save path must sit in one of them or at the
		/// root. Root's initializer runs before the first constructor, so the path data exists
		/// before any HttpContext is built.
		/// </summary>
		static string MakeSite()
		{
			string root = Path.Combine(Path.GetTempPath(), "site-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Path.Combine(root, "upload"));
			Directory.CreateDirectory(Path.Combine(root, "img"));
			AppDomain.CurrentDomain.SetData(".appPath", root + "/");
			AppDomain.CurrentDomain.SetData(".appVPath", "/");
			return root;
		}

		/// <summary>
		/// xUnit creates a new instance for every test, so each test starts with a context built
		/// after Root is set up.
		/// </summary>
		public ImageTests()
		{
			HttpContext.Current = new HttpContext(new SimpleWorkerRequest("default.aspx", "", TextWriter.Null));
		}

		/// <summary>
		/// Fills a width by height bitmap with one colour and returns it encoded in the given
		/// format. The Graphics is released before the bitmap is saved.
		/// </summary>
		static byte[] Picture(int width, int height, Color color, ImageFormat format)
		{
			using (Bitmap bitmap = new Bitmap(width, height))
			using (MemoryStream stream = new MemoryStream())
			{
				using (Graphics g = Graphics.FromImage(bitmap))
					g.Clear(color);
				bitmap.Save(stream, format);
				return stream.ToArray();
			}
		}

		/// <summary>
		/// Returns the site-relative name it was given, so the call can be nested wherever that
		/// path is needed.
		/// </summary>
		static string Save(string name, int width, int height, Color color)
		{
			File.WriteAllBytes(Path.Combine(Root, name), Picture(width, height, color, ImageFormat.Png));
			return name;
		}

		/// <summary>
		/// Disposes the bitmap right after reading, so the file is not left open.
		/// </summary>
		static Color Pixel(string name, int x, int y)
		{
			using (Bitmap bitmap = new Bitmap(Path.Combine(Root, name)))
				return bitmap.GetPixel(x, y);
		}

		/// <summary>
		/// The text mixes every case. a.png appears twice, srcs use double and single quotes, a
		/// webp comes from a URL without an extension, one URL is a 404, one host is listed in
		/// LocalDomains, and one src is relative.
		/// </summary>
		[Fact]
		public void GetSavesRemoteImagesAndRewritesText()
		{
			Dictionary<string, KeyValuePair<string, byte[]>> served = new Dictionary<string, KeyValuePair<string, byte[]>>();
			served["/a.png"] = new KeyValuePair<string, byte[]>("image/png", Picture(3, 3, Color.Red, ImageFormat.Png));
			served["/b.gif"] = new KeyValuePair<string, byte[]>("image/gif", Picture(4, 4, Color.Blue, ImageFormat.Gif));
			served["/c"] = new KeyValuePair<string, byte[]>("image/webp", new byte[] { 1, 2, 3 });
			served["/one.png"] = new KeyValuePair<string, byte[]>("image/png", Picture(5, 5, Color.Green, ImageFormat.Png));
			// Binding port 0 gets a free loopback port. It is released at once because
			// HttpListener needs a concrete port in its prefix.
			System.Net.Sockets.TcpListener probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			string site = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(site + "/");
			listener.Start();
			// Answers every request from the served table and returns 404 otherwise. Once the
			// listener is closed, GetContext throws and the thread returns. The thread is a
			// background thread, so a blocked call cannot keep the process alive.
			new Thread(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext request;
					try { request = listener.GetContext(); } catch { return; }
					KeyValuePair<string, byte[]> image;
					if (served.TryGetValue(request.Request.Url.AbsolutePath, out image))
					{
						request.Response.ContentType = image.Key;
						request.Response.OutputStream.Write(image.Value, 0, image.Value.Length);
					}
					else
						request.Response.StatusCode = 404;
					request.Response.Close();
				}
			}) { IsBackground = true }.Start();
			try
			{
				ImageToLocal saver = new ImageToLocal();
				saver.LocalDomains = new string[] { "static.example.com" };
				saver.Text = "<p><img src=\"" + site + "/a.png\"> <img alt=x src='" + site + "/b.gif' />"
					+ "<img src=\"" + site + "/c\"><img src=\"" + site + "/a.png\" /><img src=\"" + site + "/missing.png\">"
					+ "<img src=\"http://static.example.com/d.png\"><img src=\"img/e.png\"></p>";
				saver.Get();

				// a.png counts once despite its two tags, so a, b and c give 3 downloads.
				// missing.png is the single failure.
				Assert.Equal(3, saver.DownNum);
				Assert.Equal(1, saver.FailNum);
				Assert.Equal(3, saver.Files.Length);
				string[] names = new string[3];
				int n = 0;
				// Saved names are generated, so each file is matched to its source by its bytes.
				// The names array then holds a, b, c in that order for the extension checks.
				foreach (string path in new string[] { "/a.png", "/b.gif", "/c" })
				{
					string file = Array.Find(saver.Files, f => File.ReadAllBytes(Path.Combine(Root, f)).SequenceEqual(served[path].Value));
					Assert.NotNull(file);
					Assert.StartsWith("upload/", file);
					names[n++] = file;
				}
				Assert.EndsWith(".png", names[0]);
				Assert.EndsWith(".gif", names[1]);
				// The extensionless image/webp response is expected to be saved with ".jpg".
				Assert.EndsWith(".jpg", names[2]);
				// Only downloaded srcs change, and both a.png tags get the same file. Quotes,
				// other attributes, the 404, the local-domain URL and the relative path stay
				// exactly as written.
				Assert.Equal("<p><img src=\"" + names[0] + "\"> <img alt=x src='" + names[1] + "' />"
					+ "<img src=\"" + names[2] + "\"><img src=\"" + names[0] + "\" /><img src=\"" + site + "/missing.png\">"
					+ "<img src=\"http://static.example.com/d.png\"><img src=\"img/e.png\"></p>", saver.Text);

				// GetImage saves one URL without touching Text and still adds to DownNum: 3
				// becomes 4.
				string one = saver.GetImage(site + "/one.png");
				Assert.StartsWith("upload/", one);
				Assert.EndsWith(".png", one);
				Assert.Equal(served["/one.png"].Value, File.ReadAllBytes(Path.Combine(Root, one)));
				Assert.Equal(4, saver.DownNum);

				// failed saves (no such folder) let their connections go; a second Get reuses a.png's saved file
				saver.Folder = "nofolder";
				// Each null result counts as a failure. With the earlier one, FailNum reaches 1 +
				// 2 = 3, as checked after the next Get.
				Assert.Null(saver.GetImage(site + "/one.png"));
				Assert.Null(saver.GetImage(site + "/one.png"));
				saver.Folder = "upload";
				saver.Text = "<img src=\"" + site + "/a.png\"><img src=\"" + site + "/one.png\">";
				saver.Get();
				// Only one.png is fetched again, so DownNum goes from 4 to 5. Files keeps earlier
				// entries: three from the first Get plus one from GetImage. The new file therefore
				// sits at index 4.
				Assert.Equal(5, saver.DownNum);
				Assert.Equal(3, saver.FailNum);
				Assert.Equal("<img src=\"" + names[0] + "\"><img src=\"" + saver.Files[4] + "\">", saver.Text);
			}
			finally
			{
				// Closing the listener also ends the server thread.
				listener.Close();
			}
		}

		/// <summary>
		/// A 10x10 red mark on a 60x40 blue image. By default it fills the bottom-right corner, x
		/// 50..59 and y 30..39, with (49,29) still blue. "LT" puts it at 0..9 on both axes.
		/// </summary>
		[Fact]
		public void ImageMarkDrawsInTheCornerAsked()
		{
			Save("mark.png", 10, 10, Color.Red);
			Save("img/rb.png", 60, 40, Color.Blue);
			Save("img/lt.png", 60, 40, Color.Blue);

			WbImage.ImageMark("img/rb.png", "mark.png");
			WbImage.ImageMark("img/lt.png", "mark.png", "LT");

			Assert.Equal(Color.Red.ToArgb(), Pixel("img/rb.png", 59, 39).ToArgb());
			Assert.Equal(Color.Red.ToArgb(), Pixel("img/rb.png", 50, 30).ToArgb());
			Assert.Equal(Color.Blue.ToArgb(), Pixel("img/rb.png", 49, 29).ToArgb());
			Assert.Equal(Color.Blue.ToArgb(), Pixel("img/rb.png", 0, 0).ToArgb());
			Assert.Equal(Color.Red.ToArgb(), Pixel("img/lt.png", 0, 0).ToArgb());
			Assert.Equal(Color.Red.ToArgb(), Pixel("img/lt.png", 9, 9).ToArgb());
			Assert.Equal(Color.Blue.ToArgb(), Pixel("img/lt.png", 59, 39).ToArgb());
		}

		/// <summary>
		/// A 60x19 image and a .htm file holding PNG bytes are both expected to stay byte-for-byte
		/// unchanged.
		/// </summary>
		[Fact]
		public void ImageMarkLeavesWhatItCannotMark()
		{
			Save("mark2.png", 10, 10, Color.Red);
			byte[] small = File.ReadAllBytes(Path.Combine(Root, Save("img/low.png", 60, 19, Color.Blue)));
			File.WriteAllBytes(Path.Combine(Root, "img/page.htm"), small);

			WbImage.ImageMark("img/low.png", "mark2.png");
			WbImage.ImageMark("img/page.htm", "mark2.png");

			Assert.Equal(small, File.ReadAllBytes(Path.Combine(Root, "img/low.png")));
			Assert.Equal(small, File.ReadAllBytes(Path.Combine(Root, "img/page.htm")));
		}

		/// <summary>
		/// Scaling 200x100 to width 50 keeps the ratio and gives 50x25. The result is written as
		/// JPEG to the path given, and that path is returned.
		/// </summary>
		[Fact]
		public void ThumbnailOfFirstFittingImage()
		{
			Save("img/wide.png", 200, 100, Color.Green);
			Assert.Equal("img/wide_s.jpg", WbImage.GetThumbnail("img/wide.png", 50, "img/wide_s.jpg"));
			using (Image thumbnail = Image.FromFile(Path.Combine(Root, "img/wide_s.jpg")))
			{
				Assert.Equal(ImageFormat.Jpeg, thumbnail.RawFormat);
				Assert.Equal(new Size(50, 25), thumbnail.Size);
			}

			Save("img/first.png", 200, 150, Color.Green);
			Save("upload/tiny.png", 99, 150, Color.Green);
			Save("upload/tall.png", 100, 201, Color.Green);
			Save("upload/fits.png", 200, 120, Color.Green);
			string html = "<img src=\"/img/first.png\"><p><img src=\"upload/none.png\"><img src=\"upload/tiny.png\">"
				+ "<img alt='' src='upload/tall.png' /> <img src=upload/fits.png ></p>";
			// /img/first.png does not start with the "upload/" prefix, none.png does not exist,
			// tiny.png is 99 wide (below 100), and tall.png is skipped. fits.png (200x120) becomes
			// 100x60, named by replacing ".png" with "t.jpg".
			Assert.Equal("upload/fitst.jpg", WbImage.ImageFromHtml(html, "upload/", 100));
			using (Image thumbnail = Image.FromFile(Path.Combine(Root, "upload/fitst.jpg")))
				Assert.Equal(new Size(100, 60), thumbnail.Size);

			// An empty string means no image qualified, either because none fits or because no src
			// starts with the prefix.
			Assert.Equal("", WbImage.ImageFromHtml("<img src=\"upload/none.png\"><img src=\"upload/tiny.png\">", "upload/", 100));
			Assert.Equal("", WbImage.ImageFromHtml(html, "files/", 100));
		}
	}
}
