/*
 * Builds a whole multipart/form-data body in memory and then posts it in one request. Each
 * dictionary entry becomes one part: a FileParameter is written as a file part with its name,
 * content type and raw bytes, and any other value as a text part from its string form. The
 * response is returned still open, so the caller owns it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace BrariVia
{
    /// <summary>
    /// Posts files and fields as multipart/form-data with the same Basic authorization as
    /// Globals.PostApi.
    /// </summary>
    public static class FormUpload
    {
        /// <summary>
        /// One file part. Its bytes are copied into the body unchanged, under the given file name
        /// and content type.
        /// </summary>
        public class FileParameter
        {
            public byte[] File;
            public string FileName;
            public string ContentType;

            public FileParameter(byte[] file, string fileName, string contentType)
            {
                File = file;
                FileName = fileName;
                ContentType = contentType;
            }
        }

        /// <summary>
        /// A non-empty compId goes along as one more field. A reply other than 2xx throws a
        /// WebException.
        /// </summary>
        public static HttpWebResponse MultipartFormDataPost(string postUrl, string userAgent, Dictionary<string, object> postParameters, string compId)
        {
            // The boundary is ten dashes plus the 32 hex digits of a new Guid, so each request
            // gets its own separator.
            string boundary = "----------" + Guid.NewGuid().ToString("N");
            if (compId != "")
            {
                // This writes into the caller's dictionary. The compId entry stays there after the
                // call and replaces any compId the caller already set.
                postParameters["compId"] = compId;
            }
            MemoryStream body = new MemoryStream();
            foreach (KeyValuePair<string, object> param in postParameters)
            {
                FileParameter file = param.Value as FileParameter;
                // Example: for a text field a = 5 the part reads --boundary, then
                // Content-Disposition: form-data; name="a", a blank line and 5. A file part
                // instead adds filename and Content-Type, and its bytes are written next.
                string header = "--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + param.Key + "\"" + (file == null
                    ? "\r\n\r\n" + param.Value
                    : "; filename=\"" + file.FileName + "\"\r\nContent-Type: " + file.ContentType + "\r\n\r\n");
                byte[] bytes = Encoding.UTF8.GetBytes(header);
                body.Write(bytes, 0, bytes.Length);
                if (file != null)
                {
                    body.Write(file.File, 0, file.File.Length);
                }
                // The CRLF ends every part and sets the next boundary line on a line of its own.
                body.Write(Encoding.UTF8.GetBytes("\r\n"), 0, 2);
            }
            // The closing boundary takes two trailing dashes, which end the body.
            byte[] footer = Encoding.UTF8.GetBytes("--" + boundary + "--\r\n");
            body.Write(footer, 0, footer.Length);

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(postUrl);
            request.Method = "POST";
            request.Proxy = null;
            request.UserAgent = userAgent;
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Headers.Add("Authorization", "Basic " + Globals.basicAuth);
            // Because the body is buffered first, ContentLength is set to its exact byte count
            // before the request stream opens.
            request.ContentLength = body.Length;
            using (Stream requestStream = request.GetRequestStream())
            {
                body.WriteTo(requestStream);
            }
            return (HttpWebResponse)request.GetResponse();
        }
    }
}
