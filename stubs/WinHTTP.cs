// Stand-in for WinHTTP's proxy auto-configuration: downloads the PAC file and takes the first
// "PROXY host:port" in it, without running its script.
using System.Net;
using System.Text.RegularExpressions;

namespace ElriBex.Telbevio.Util.AutoProxy
{
    public class WinHTTP
    {
        /// <summary>
        /// Returns "http://host:port" for the first PROXY entry of the PAC file, or null for DIRECT or a failure.
        /// </summary>
        public static string GetProxyForUrlUsingPac(string url, string pacUrl)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Proxy = null;
                    Match m = Regex.Match(client.DownloadString(pacUrl), @"PROXY\s+([^;""'\s]+)|DIRECT");
                    return m.Success && m.Groups[1].Success ? "http://" + m.Groups[1].Value : null;
                }
            }
            catch (WebException)
            {
                return null;
            }
        }
    }
}
