using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace FillOnce
{
    // A failed server call: the server's "error" text, and the HTTP status (0 when no answer came).
    internal class ApiException : Exception
    {
        public readonly int Status;

        public ApiException(string message, int status) : base(message) { Status = status; }
    }

    // The server's HTTP API: JSON both ways, the desk's token as a bearer token.
    internal class Api
    {
        public string BaseUrl = "", Token = "";

        public bool Configured { get { return !string.IsNullOrEmpty(BaseUrl) && !string.IsNullOrEmpty(Token); } }

        public object Get(string path) { return Json(Send("GET", path, null, null)); }

        public object Post(string path, object body)
        {
            return Json(Send("POST", path, "application/json", Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body))));
        }

        // One file as multipart/form-data.
        public object PostFile(string path, string fileName, byte[] bytes, string contentType)
        {
            // A fresh GUID in the boundary makes it unlikely that the boundary text turns up
            // inside the file bytes, which would cut the part short.
            string boundary = "----FillOnce" + Guid.NewGuid().ToString("N");
            MemoryStream body = new MemoryStream();
            byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" +
                                                 fileName + "\"\r\nContent-Type: " + contentType + "\r\n\r\n");
            // The CRLF before the closing boundary belongs to the delimiter and not to the file,
            // so the file bytes arrive unchanged.
            byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
            body.Write(head, 0, head.Length);
            body.Write(bytes, 0, bytes.Length);
            body.Write(tail, 0, tail.Length);
            return Json(Send("POST", path, "multipart/form-data; boundary=" + boundary, body.ToArray()));
        }

        public byte[] GetBytes(string path) { return Send("GET", path, null, null); }

        public void Delete(string path) { Send("DELETE", path, null, null); }

        static object Json(byte[] answer)
        {
            string text = Encoding.UTF8.GetString(answer);
            // An empty or all-blank answer gives null instead of a parse error. MaxJsonLength is
            // raised past the serializer's default limit so large answers still parse.
            return text.Trim().Length == 0 ? null : new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text);
        }

        byte[] Send(string method, string path, string contentType, byte[] body)
        {
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(BaseUrl.TrimEnd('/') + path);
                req.Method = method;
                // 30000 ms is 30 seconds.
                req.Timeout = 30000;
                if (!string.IsNullOrEmpty(Token)) req.Headers["Authorization"] = "Bearer " + Token;
                if (body != null)
                {
                    req.ContentType = contentType;
                    // The body is written and its stream closed before GetResponse sends the
                    // request.
                    using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                }
                using (WebResponse resp = req.GetResponse()) return Read(resp);
            }
            catch (WebException e)
            {
                HttpWebResponse resp = e.Response as HttpWebResponse;
                // A WebException with no response means no HTTP answer came, such as a refused
                // connection or a timeout. It gets status 0.
                if (resp == null) throw new ApiException("Couldn't reach the server: " + e.Message, 0);
                using (resp)
                {
                    string error = "";
                    // This uses the server's {"error": …} text when the body is JSON with that
                    // key. Any parse failure leaves error empty and falls back to the status line.
                    try { error = J.Str(Json(Read(resp)) as System.Collections.Generic.Dictionary<string, object>, "error"); }
                    catch (Exception) { }
                    // This ApiException leaves Send as is. The catch (Exception) below is a
                    // sibling clause and does not catch it.
                    throw new ApiException(error.Length > 0 ? error : "The server answered " + (int)resp.StatusCode + " " + resp.StatusDescription + ".",
                                           (int)resp.StatusCode);
                }
            }
            catch (Exception e)
            {
                // Any other failure before an answer, such as an unusable URL from an empty
                // BaseUrl, also counts as unreachable with status 0.
                throw new ApiException("Couldn't reach the server: " + e.Message, 0);
            }
        }

        static byte[] Read(WebResponse resp)
        {
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }
    }
}
