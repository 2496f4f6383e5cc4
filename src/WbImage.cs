/*
 * Static GDI+ helpers working on site-relative paths mapped through HttpContext.Current.Server.
 * ImageMark stamps a watermark image onto a file in place at one of five positions and re-encodes
 * it at quality 90. GetThumbnail scales an image to a given width, keeps its aspect ratio and
 * saves it as JPEG. ImageFromHtml finds the first img under a given path that is big enough and
 * not too elongated, then makes its thumbnail beside it. GetEncoderInfo supplies the encoder for
 * each save.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;

namespace AlleNex.Utility
{
	public class WbImage
	{
		public static void ImageMark(string imgLoc,string wmLoc)
		{
			ImageMark(imgLoc,wmLoc,"RB");
		}
		public static void ImageMark(string imgLoc,string wmLoc,string wmAlign)
		{
			// The type comes from the last three characters, so ".jpeg" yields "peg" and the file
			// is left untouched.
			string Ext=imgLoc.Substring(imgLoc.Length-3,3).ToLower();
			Image Img;
			switch(Ext)
			{
				case "jpg":
				case "gif":
				case "png":
				case "bmp":
					Img=Image.FromFile(HttpContext.Current.Server.MapPath(imgLoc));
					// Animated GIFs are skipped, since redrawing would flatten them to a single
					// frame.
					if(Ext=="gif" && GetFrameCount(Img)>1)
					{
						Img.Dispose();
						return;
					}
					break;
				default:
					return;
			}
			int img_w=Img.Width;
			int img_h=Img.Height;
			Bitmap bitmap = new Bitmap(Img,img_w,img_h);
			bitmap.SetResolution(72,72);
			Image markimg = new Bitmap(HttpContext.Current.Server.MapPath(wmLoc));
			// Skips images narrower than the mark or shorter than twice its height.
			if(img_w<markimg.Width || img_h<markimg.Height*2)
			{
				Img.Dispose();
				bitmap.Dispose();
				markimg.Dispose();
				return;
			}
			Bitmap img_bak=new Bitmap(bitmap);
			img_bak.SetResolution(Img.HorizontalResolution,Img.VerticalResolution);

			Graphics markgraphic = Graphics.FromImage(img_bak);
			ImageAttributes waterimgAttributes = new ImageAttributes();
			int x;
			int y;
			// Any unrecognised code, including "RB", means bottom-right. Example: a 400x300 image
			// with a 100x40 mark at "CT" gives x=150, y=130.
			switch(wmAlign)
			{
				case "LT":
					x=0;
					y=0;
					break;
				case "CT":
					x=(img_w-markimg.Width)/2;
					y=(img_h-markimg.Height)/2;
					break;
				case "RT":
					x=img_w-markimg.Width;
					y=0;
					break;
				case "LB":
					x=0;
					y=img_h-markimg.Height;
					break;
				default:
					x=img_w-markimg.Width;
					y=img_h-markimg.Height;
					break;
			}
			markgraphic.DrawImage(markimg,new Rectangle(x,y,markimg.Width,markimg.Height),0,0,markimg.Width,markimg.Height,GraphicsUnit.Pixel,waterimgAttributes);
			// Image.FromFile keeps the source file locked, so Img must be disposed before Save
			// overwrites the same path.
			Img.Dispose();
			Img=img_bak;
			markgraphic.Dispose();
			bitmap.Dispose();

			string imgType="jpeg";
			switch(Ext)
			{
				case "gif":
					imgType="gif";
					break;
				case "png":
				case "bmp":
					imgType=Ext;
					break;
			}
			ImageCodecInfo myImageCodecInfo = GetEncoderInfo("image/"+imgType);
			Encoder myEncoder = Encoder.Quality;
			EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder,(long)90);
			EncoderParameters myEncoderParameters = new EncoderParameters(1);
			myEncoderParameters.Param[0] = myEncoderParameter;
			Img.Save(HttpContext.Current.Server.MapPath(imgLoc),myImageCodecInfo, myEncoderParameters);
			Img.Dispose();
			markimg.Dispose();
		}

		public static string GetThumbnail(string imgloc,int nwidth,string thumbnailloc)
		{
			HttpServerUtility server = HttpContext.Current.Server;
			Image image = Image.FromFile(server.MapPath(imgloc));
			Image.GetThumbnailImageAbort callb = new Image.GetThumbnailImageAbort(ThumbnailCallback);
			ImageCodecInfo 	myImageCodecInfo = GetEncoderInfo("image/jpeg");
			Encoder myEncoder = Encoder.Quality;		
			EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder,(long)90);
			EncoderParameters myEncoderParameters = new EncoderParameters(1);
			myEncoderParameters.Param[0]=myEncoderParameter;
			int img_w=image.Width;
			int img_h=image.Height;
			// Integer math: 800x600 at width 200 gives height 150. A result below 1 returns an
			// empty string before drawing.
			int nheight=img_h*nwidth/img_w;
			if(nwidth<1 || nheight<1)
			{
				image.Dispose();
				return "";
			}
			Bitmap bitmap = new Bitmap(nwidth,nheight,PixelFormat.Format32bppArgb);
			Graphics g = Graphics.FromImage(bitmap);
			g.Clear(Color.Transparent);
			g.DrawImage(image,new Rectangle(0,0,nwidth,nheight));
			image.Dispose();
			try{	
				bitmap.Save(HttpContext.Current.Server.MapPath(thumbnailloc),myImageCodecInfo, myEncoderParameters);
			}
			catch{
				thumbnailloc="";
			}
			bitmap.Dispose();
			g.Dispose();
			return thumbnailloc;

		}

		private static bool ThumbnailCallback()
		{
			return false;
		}

		/// <summary>
		/// Linear search over the installed encoders; null when the MIME type has none.
		/// </summary>
		private static ImageCodecInfo GetEncoderInfo(String mimeType)
		{
			int j;
			ImageCodecInfo[] encoders;
			encoders = ImageCodecInfo.GetImageEncoders();
			for(j = 0; j < encoders.Length; ++j)
				if(encoders[j].MimeType == mimeType)
					return encoders[j];
			return null;
		}

		private static int GetFrameCount(Image img)
		{
			return img.GetFrameCount(new System.Drawing.Imaging.FrameDimension(img.FrameDimensionsList[0]));
		}

		public static string ImageFromHtml(string con,string path,int maxWidth)
		{
			string pathfile="";
			// The path is escaped so it matches as a literal prefix of src, and a space must come
			// before src.
			MatchCollection m = Regex.Matches(con, @"<img[^>]*? src=(?<quot>['""]?)(?<url>"+Regex.Escape(path)+@".+?)\k<quot>[ >/]", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);
			if(m.Count==0)
				return "";
			foreach(Match mmatch in m)
			{
				string mpath="";
				try
				{
					// MapPath failures, such as absolute URLs, and missing files skip to the next
					// match.
					mpath=HttpContext.Current.Server.MapPath(mmatch.Groups["url"].Value);
					if(!File.Exists(mpath))
						continue;
				}
				catch
				{
					continue;
				}
				Image img=Image.FromFile(mpath);
				int imgW=img.Width;
				int imgH=img.Height;
				img.Dispose();
				if(imgW<100)
					continue;
				// Requires both sides of at least 100 and a side ratio between 1:2 and 2:1;
				// 300x120 gives 0.4 and is skipped.
				if(imgH<100 || (double)imgW/(double)imgH<0.5 || (double)imgH/(double)imgW<0.5)
					continue;
				pathfile=mmatch.Groups["url"].Value;
				break;
			}
			if(pathfile!="")
			{
				// "a/b.jpg" becomes "a/bt.jpg"; the result is empty when nothing qualifies or the
				// save fails.
				string tbimg=pathfile.Substring(0,pathfile.LastIndexOf("."))+"t.jpg";
				pathfile=WbImage.GetThumbnail(pathfile,maxWidth,tbimg);
			}
			return pathfile;
		}
	}
}
