using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using AllaRo.plugin;

namespace AllaRo.api
{
	/// <summary>
	/// Utility class that checks for version differences against a known 
	/// version file on the website.
	/// </summary>
	public class VersionChecker
	{
		/// <summary>
		/// This static flag limits the check to one attempt per process, even if that attempt fails
		/// or times out.
		/// </summary>
		private static bool versionChecked = false;
		
		public VersionChecker()
		{
		}
		
		
		/// <summary>
		/// Returns true only when the online version is newer, comparing major, minor, service pack
		/// and patch in turn; any exception returns false.
		/// </summary>
		public static bool checkVersion(PluginManagerInterface pluginManager) {
			if(!versionChecked) {
				
				// The flag is set before the request, so a failed check is never retried.
				versionChecked = true;
				try {
					StringBuilder sb = new StringBuilder();
					
					byte[] buffer = new byte[8192];
					HttpWebRequest httpWReq = (HttpWebRequest)WebRequest.Create("http://www.updates.example/downloads/software.ver");
					// A two-second timeout keeps a slow network from stalling the caller for long.
					httpWReq.Timeout = 2000;
					using HttpWebResponse httpWResp = (HttpWebResponse)httpWReq.GetResponse();
					Stream stream = httpWResp.GetResponseStream();
					string resultStr = null;
					int count = 0;
					do
					{
						count = stream.Read(buffer, 0, buffer.Length);
						if (count != 0)
						{
							// Each chunk is decoded as ASCII on its own, which works here because
							// ASCII is one byte per character.
							resultStr = Encoding.ASCII.GetString(buffer, 0, count);
							sb.Append(resultStr);
						}
					}
					while (count > 0); // any more data to read?
					// A reply with fewer than four dot-separated parts throws on the index below,
					// and that exception is swallowed. A non-numeric part parses as 0.
					string[] liveVersion = sb.ToString().Split('.');
					int liveMajorVersion = 0;
					int.TryParse(liveVersion[0], out liveMajorVersion);
					int liveMinorVersion = 0;
					int.TryParse(liveVersion[1], out liveMinorVersion);
					
					int liveSp = 0;
					int.TryParse(liveVersion[2], out liveSp);
					int livePatch = 0;
					int.TryParse(liveVersion[3], out livePatch);
					
					string[] appVersionArray = pluginManager.getVersion().Split('.');
					
					int appMajorVersion = 0;
					int.TryParse(appVersionArray[0], out appMajorVersion);
					int appMinorVersion = 0;
					int.TryParse(appVersionArray[1], out appMinorVersion);
					int appSp = 0;
					int.TryParse(appVersionArray[2], out appSp);
					int appPatch = 0;
					int.TryParse(appVersionArray[3], out appPatch);
					
					if(new Version(liveMajorVersion, liveMinorVersion, liveSp, livePatch) > new Version(appMajorVersion, appMinorVersion, appSp, appPatch)) {
						return true;
					}
				}
				catch(Exception) { // want to ignore if can't always connect
				}
			}
			return false;
		}
	}
}
