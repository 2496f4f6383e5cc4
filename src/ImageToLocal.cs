/*
 * Downloads the images referenced by <img src> in an HTML string into a server folder and rewrites
 * the HTML to point at the local copies. Get pulls out the absolute URLs, removes case-insensitive
 * duplicates into _geted, then runs up to five threads of ThreadGet, which share _index as a work
 * counter and each claim the next URL until the list runs out. GetImage skips URLs on local
 * domains, non-http(s) URLs and swf files, picks an extension from the content type, writes the
 * file under the mapped application path and records it in Files and the counters. _replace
 * outlives each Get, so a URL seen before reuses its earlier file.
 */
using System;
using System.Net;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
 
namespace AlleNex.Utility
{
	public class ImageToLocal
	{	
		/// <summary>
		/// DownNum and FailNum are raised with Interlocked by the worker threads; this class never
		/// resets them.
		/// </summary>
		public int DownNum;
		public int FailNum;
		private string _text;
		private string[] _localdomains;
		private string _folder;
		/// <summary>
		/// Maps a lower-cased remote URL to the relative path it was saved as.
		/// </summary>
		private Hashtable _replace;
		private ArrayList _savedfiles;
		/// <summary>
		/// URL queue for the current Get call; _index is the next slot to claim, and both are reset
		/// when Get ends.
		/// </summary>
		private ArrayList _geted;
		private int _index;
		/// <summary>
		/// File-name prefix shared by every image saved in one Get call.
		/// </summary>
		private string _rund;
		private string _ppath;
		
		public string Text
		{
			set{ _text=value;}
			get{ return _text;}
		}

		public string[] LocalDomains
		{
			set{ _localdomains=value;}
			get{ return _localdomains;}
		}

		public string Folder
		{
			set{ _folder=value;}
			get{ return _folder;}
		}

		public string[] Files
		{
			// Returns a new array of the relative paths saved so far.
			get{ return (string[])_savedfiles.ToArray(Type.GetType("System.String"));}
		}

		public ImageToLocal()
		{
			DownNum=0;
			FailNum=0;
			_text="";
			_localdomains=new string[0];
			_folder="upload";
			_replace=new Hashtable();
			_savedfiles=new ArrayList();
			_geted=new ArrayList();
			_index=0;
			// Needs HttpContext.Current, so the class can only be built inside a request; the
			// script timeout is raised to 480 seconds for slow downloads.
			_ppath=HttpContext.Current.Server.MapPath("");
			HttpContext.Current.Server.ScriptTimeout=480;
		}

		public void Get()
		{
			Regex regeximg=new Regex(@"<img",RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
			if(!regeximg.IsMatch(_text))
				return;

			_rund=GetSavedFile();
			ArrayList ugetedfi=new ArrayList();
			// The optional opening quote is captured and must be matched again after the URL; an
			// unquoted src ends at the first space, > or /.
			regeximg=new Regex(@"<img[^>]*?\ssrc=(?<quot>['""]?)(?<url>.+?)\k<quot>[ >/]",RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.Compiled);
			MatchCollection matches=regeximg.Matches(_text);
			for(int i=0;i<matches.Count;i++)
			{
				try
				{
					// Relative URLs make the Uri constructor throw and are dropped silently.
					Uri u=new Uri(matches[i].Result("${url}"));
					ugetedfi.Add(u.ToString());
				}
				catch
				{
				}
			}
			ugetedfi.Sort();
			for(int i=0;i<ugetedfi.Count;i++)
			{
				if(_geted.Count!=0)
				{
					bool notget=false;
					for(int j=0;j<_geted.Count;j++)
					{
						string fi=_geted[j].ToString();
						if(fi.ToLower()==ugetedfi[i].ToString().ToLower())
							notget=true;
					}
					if(notget)
						continue;
				}
				_geted.Add(ugetedfi[i]);
			}
			ugetedfi.Clear();
			// No URLs means a zero-length thread array and nothing runs.
			int Num =_geted.Count<5?_geted.Count:5;
			Thread[] threads=new Thread[Num];
			for(int n=0;n<threads.Length;n++)
			{
				threads[n]=new Thread(new ThreadStart(ThreadGet));
			}
			for(int n=0;n<threads.Length;n++)
			{
				threads[n].Start();
			}
			for(int n=0;n<threads.Length;n++)
			{
				threads[n].Join();
			}
			_geted.Clear();
			_index=0;
		}

		public void ThreadGet()
		{
			// Interlocked.Increment returns the new value, so one is subtracted for a zero-based
			// slot: the first caller gets 1 and uses index 0. Each call handles one URL and then
			// recurses for the next.
			ArrayList ugeted=ArrayList.Synchronized(_geted);
			Hashtable replace=Hashtable.Synchronized(_replace);
			int index2=Interlocked.Increment(ref _index);
			index2--;
			if(index2>=ugeted.Count)
				return;
			string weburl=ugeted[index2].ToString();
			// Example: prefix P and slot 2 give "upload/P3" before the extension is added.
			string newfile=GetImage(weburl,_folder+"/"+_rund+(index2+1).ToString());
			if(newfile!=null && newfile!="")
			{
				replace[ugeted[index2].ToString().ToLower()]=newfile;
				// The lock serializes the read-modify-write of the immutable _text string so
				// concurrent replacements are not lost.
				lock(this)
				{
					_text=_text.Replace(ugeted[index2].ToString(),newfile);
				}
			}
			ThreadGet();
		}

		private bool IsSave(string url)
		{
			for(int i=0;i<_localdomains.Length;i++)
			{
				if(_localdomains[i]!="" && url.IndexOf(_localdomains[i])>-1)
					return false;
			}
			return true;
		}

		private string GetImage(string url,string saveFile)
		{
			ArrayList savedfiles=ArrayList.Synchronized(_savedfiles);
			// A cached URL returns its earlier path without downloading or touching the counters.
			if(_replace[url.ToLower()]!=null)
				return _replace[url.ToLower()].ToString();
		
			if(!IsSave(url))
				return null;
			HttpWebResponse hp=null;
			FileStream fs=null;
			try
			{
				if(url.IndexOf("http://")!=0 && url.IndexOf("https://")!=0)
					return null;
				// Only the last three characters are checked.
				if(url.Substring(url.Length-3,3).ToLower()=="swf")
					return null;
				HttpWebRequest webrq=(HttpWebRequest)WebRequest.Create(url);
				webrq.Referer=url.Substring(0,url.LastIndexOf("/")+1);
				webrq.Timeout = 120000;
				hp=(HttpWebResponse)webrq.GetResponse();
				Stream sk=hp.GetResponseStream();
				BinaryReader br= new BinaryReader(sk);
				byte[] bt=new byte[256];
				// The first 256 bytes are read before the type is chosen; the write loop below
				// continues from them.
				int n=br.Read(bt,0,256);
				string fileType;
				// Only exact content types match; anything else, including "image/jpeg" with
				// parameters, is saved as jpg.
				switch(hp.ContentType)
				{
					case "image/gif":
						fileType="gif";
						break;
					case "image/png":
						fileType="png";
						break;
					case "image/bmp":
						fileType="bmp";
						break;
					case "image/tiff":
						fileType="tif";
						break;
					default:
						fileType="jpg";
						break;
				}
				saveFile+="."+fileType;
				// CreateNew throws if the file exists, which ends in the catch, counts a failure
				// and returns null.
				fs = new FileStream(_ppath+"\\"+saveFile,FileMode.CreateNew);
				BinaryWriter bf = new BinaryWriter(fs);
				while(n>0)
				{
					bf.Write(bt,0,n);
					n=br.Read(bt,0,256);
				}
				hp.Close();
				fs.Close();
				savedfiles.Add(saveFile);
				System.Threading.Interlocked.Increment(ref DownNum);
				return saveFile;
			}
			catch
			{
				if(hp!=null)
					hp.Close();
				if(fs!=null)
					fs.Close();
				System.Threading.Interlocked.Increment(ref FailNum);
				return null;
			}
		}

		public string GetImage(string url)
		{
			return GetImage(url,_folder+"/"+GetSavedFile());
		}

		private string GetSavedFile()
		{
			// Minute timestamp plus a random number from 1000 to 9998, since Next excludes its
			// upper bound.
			string filename=System.DateTime.Now.ToString("yyMMddHHmm");
			Random r = new Random();
			filename+=r.Next(1000,9999).ToString();
			return filename;
		}
	}
}
