/*
 * Posts one XML string as a single HTTP request to the host and port given on each call, then
 * reads the whole reply as text. No state is kept between calls.
 */
using System.IO;
using System.Net;
using System.Text;

namespace BrariVia
{
    /// <summary>
    /// Sends one XML request to Tally's HTTP port, as UTF-16 like TallyXml.ExecuteXml, and
    /// returns the reply text.
    /// </summary>
    class clsTally
    {
        /// <summary>
        /// The host and port are not stored; sendRequest takes them on every call.
        /// </summary>
        public clsTally(string host, string port)
        {
        }

        public string sendRequest(string host, string port, string method, ref string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + host + ":" + port);
            request.Method = method;
            request.Proxy = null;
            request.ContentType = "text/xml; charset=utf-16";
            // Encoding.Unicode writes two bytes per UTF-16 code unit, so "<A/>" becomes 8 bytes,
            // and ContentLength is that byte count.
            byte[] data = Encoding.Unicode.GetBytes(body);
            request.ContentLength = data.Length;
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(data, 0, data.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
