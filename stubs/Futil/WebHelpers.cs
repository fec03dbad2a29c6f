// Stand-in for the maker's Futil library (not available): answers through the current
// HttpContext (JSON, file downloads) and signed, expiring file URLs (TokenHelper).
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Futil
{
    public static class HttpHelper
    {
        /// <summary>
        /// Writes json as application/json (utf-8) to the current response and ends the response.
        /// </summary>
        public static void ResponseJsonWrite(string json)
        {
            HttpResponse response = HttpContext.Current.Response;
            response.ContentType = "application/json";
            response.ContentEncoding = Encoding.UTF8;
            response.Charset = "utf-8";
            response.Write(json);
            EndResponse(response);
        }

        /// <summary>
        /// Sends the file at filePath as an attachment named fileName (URL-encoded when it holds
        /// non-ASCII characters) and ends the response. Success false when the file does not exist.
        /// </summary>
        public static Result DownLoadFile(string fileName, string filePath)
        {
            Result result = new Result();
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                result.Success = false;
                result.ErrorString = "文件不存在：" + fileName;
                return result;
            }
            result.Success = true;
            WriteDownload(File.ReadAllBytes(filePath), fileName, "application/octet-stream");
            return result;
        }

        /// <summary>
        /// Clears the current response, sends data as an attachment and ends the response.
        /// </summary>
        internal static void WriteDownload(byte[] data, string fileName, string contentType)
        {
            string name = fileName ?? string.Empty;
            if (name.Any(c => c > 127))
            {
                name = HttpUtility.UrlEncode(name, Encoding.UTF8).Replace("+", "%20");
            }
            HttpResponse response = HttpContext.Current.Response;
            response.Clear();
            response.ContentType = contentType;
            response.AddHeader("Content-Disposition", "attachment; filename=" + name);
            response.BinaryWrite(data);
            EndResponse(response);
        }

        /// <summary>
        /// Response.End(), after sending what was written and suppressing anything written later
        /// (callers catch the ThreadAbortException of End and may still write an error message).
        /// </summary>
        private static void EndResponse(HttpResponse response)
        {
            response.Flush();
            response.SuppressContent = true;
            response.End();
        }
    }

    public static class TokenHelper
    {
        /// <summary>
        /// url + "?expire=&lt;unix seconds, now + hours&gt;&amp;token=&lt;hex HMAC-SHA256 over path and expire&gt;".
        /// The key is appSettings "TokenKey".
        /// </summary>
        public static string GenerateUrl(string url, int hours)
        {
            string path = url ?? string.Empty;
            int query = path.IndexOf('?');
            if (query >= 0)
            {
                path = path.Substring(0, query);
            }
            long expire = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + hours * 3600L;
            return url + (query >= 0 ? "&" : "?") + "expire=" + expire + "&token=" + Sign(path, expire);
        }

        /// <summary>
        /// True when expire has not passed and token is the signature of path and expire.
        /// </summary>
        public static bool ValidateToken(string path, long expire, string token)
        {
            if (string.IsNullOrEmpty(token) || expire < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
            {
                return false;
            }
            return string.Equals(Sign(path ?? string.Empty, expire), token, StringComparison.OrdinalIgnoreCase);
        }

        private static string Sign(string path, long expire)
        {
            string key = ConfigurationManager.AppSettings["TokenKey"];
            if (string.IsNullOrEmpty(key))
            {
                throw new ConfigurationErrorsException("appSettings \"TokenKey\" is missing from web.config: TokenHelper needs it to sign and check file URLs.");
            }
            // Paths are compared lower-cased: the application hands out lower-cased file URLs.
            byte[] message = Encoding.UTF8.GetBytes(path.ToLowerInvariant() + "\n" + expire);
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                byte[] hash = hmac.ComputeHash(message);
                StringBuilder hex = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }
    }
}
