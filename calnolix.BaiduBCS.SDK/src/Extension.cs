using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace calnolix.BaiduBCS.SDK
{
    static class Extension
    {
        public static void CheckNullOrEmptyString(this string anyString, string stringIdentity)
        {
            if (string.IsNullOrWhiteSpace(anyString))
            {
                throw new NullReferenceException(stringIdentity);
            }
        }

        public static void CheckNullObject(this Object anyObject, string objectIdentity)
        {
            if (anyObject == null)
            {
                throw new NullReferenceException(objectIdentity);
            }
        }

        public static string GetStringValue(this string anyObject, string defaultString = "")
        {
            if (string.IsNullOrWhiteSpace(anyObject))
            {
                return defaultString;
            }

            return anyObject;
        }

        public static string GetStringValue(this Object anyObject, string defaultString = "")
        {
            if (anyObject == null)
            {
                return defaultString;
            }

            return anyObject.ToString();
        }

        public static string ToUrlEncodedText(this string originalText)
        {
            if (originalText != null)
            {
                originalText = System.Web.HttpUtility.UrlEncode(originalText, System.Text.Encoding.UTF8);
            }

            return originalText;
        }

        public static long ToJavaScriptMillisecondsDateTime(this DateTime dateTimeObject)
        {
            return (long)(dateTimeObject.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        public static long ToJavaScriptSecondsDateTime(this DateTime dateTimeObject)
        {
            return (long)(dateTimeObject.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }

        public static DateTime JavaScriptLongMillisecondsToDateTime(this long javaScriptDateTimeTicks, DateTimeKind dateTimeKind = DateTimeKind.Utc)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, dateTimeKind).AddMilliseconds(javaScriptDateTimeTicks);
        }

        public static DateTime JavaScriptLongSecondsToDateTime(this long javaScriptDateTimeSeconds, DateTimeKind dateTimeKind = DateTimeKind.Utc)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, dateTimeKind).AddSeconds(javaScriptDateTimeSeconds);
        }
#if !PORTABLE
        public static string ToHMACSHA1(this string message, byte[] secretKey)
        {
            using (var crypt = new System.Security.Cryptography.HMACSHA1(secretKey))
            {
                return Convert.ToBase64String(crypt.ComputeHash(System.Text.Encoding.UTF8.GetBytes(message)));
            }
        }

        public static string ToHMACSHA1(this string message, string secretKey)
        {
            using (var crypt = new System.Security.Cryptography.HMACSHA1(System.Text.Encoding.UTF8.GetBytes(secretKey)))
            {
                return Convert.ToBase64String(crypt.ComputeHash(System.Text.Encoding.UTF8.GetBytes(message)));
            }
        }
#endif

        public static long ToInt64(this string stringObject)
        {
            long returnValue = 0;
            long.TryParse(stringObject, out returnValue);
            return returnValue;
        }

        public static bool ToBoolean(this string stringObject, bool defaultValue = false)
        {
            bool returnValue = defaultValue;
            if (stringObject == "1")
            {
                returnValue = true;
            }
            else if (!bool.TryParse(stringObject, out returnValue))
            {
                returnValue = defaultValue;
            }
            return returnValue;
        }
#if !PORTABLE
        public static byte[] ReadStreamToBytes(this System.IO.Stream stream, bool closeWhenFinish = false)
        {
            long originalPosition = 0;

            try
            {
                CheckNullObject(stream, "stream");

                if (stream.CanSeek)
                {
                    originalPosition = stream.Position;
                    stream.Position = 0;
                }

                byte[] bytes = new byte[4096];
                int read = 0;
                int readTotal = 0;
                while ((read = stream.Read(bytes, readTotal, bytes.Length - readTotal)) > 0)
                {
                    readTotal += read;
                    if (readTotal == bytes.Length)
                    {
                        int next = stream.ReadByte();
                        if (next != -1)
                        {
                            var temp = new byte[bytes.Length * 2];
                            Buffer.BlockCopy(bytes, 0, temp, 0, bytes.Length);
                            Buffer.SetByte(temp, readTotal, (byte)next);
                            bytes = temp;
                            readTotal++;
                        }
                    }
                }

                byte[] returnValue = bytes;
                if (bytes.Length != readTotal)
                {
                    returnValue = new byte[readTotal];
                    Buffer.BlockCopy(bytes, 0, returnValue, 0, readTotal);
                }
                return returnValue;
            }
            finally
            {
                if (stream != null)
                {
                    if (stream.CanSeek == true)
                    {
                        stream.Position = originalPosition;
                    }

                    if (closeWhenFinish)
                    {
                        stream.Close();
                        stream.Dispose();
                    }
                }
            }
        }

        public static byte[] ToBytes(this System.IO.Stream stream)
        {
            return ReadStreamToBytes(stream, true);
        }

        public static void FillFileData(this HttpWebRequest request, Dictionary<string, string> formFields, Dictionary<string, byte[]> files)
        {
            // Each file part takes the ContentType set on the request before this call.
            string boundary = "----" + DateTime.Now.Ticks.ToString("x");
            string fileContentType = request.ContentType;

            using (var body = new System.IO.MemoryStream())
            {
                Action<string> writeText = text =>
                {
                    byte[] textBytes = Encoding.UTF8.GetBytes(text);
                    body.Write(textBytes, 0, textBytes.Length);
                };

                if (formFields != null)
                {
                    foreach (var field in formFields)
                    {
                        writeText(string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", boundary, field.Key, field.Value));
                    }
                }

                if (files != null)
                {
                    foreach (var file in files)
                    {
                        writeText(string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{1}\"\r\nContent-Type: {2}\r\n\r\n", boundary, file.Key, fileContentType));
                        body.Write(file.Value, 0, file.Value.Length);
                        writeText("\r\n");
                    }
                }

                writeText("--" + boundary + "--\r\n");
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                request.WriteBody(body.ToArray());
            }
        }

        public static void FillData(this HttpWebRequest request, string method, string data)
        {
            request.Method = method;
            request.WriteBody(Encoding.UTF8.GetBytes(data.GetStringValue()));
        }

        private static void WriteBody(this HttpWebRequest request, byte[] bytes)
        {
            request.ContentLength = bytes.Length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        public static string ReadResponseAsText(this HttpWebRequest request, Encoding encoding, out HttpStatusCode statusCode)
        {
            WebHeaderCollection headers;
            return request.ReadResponseAsText(encoding, out statusCode, out headers);
        }

        public static string ReadResponseAsText(this HttpWebRequest request, Encoding encoding, out HttpStatusCode statusCode, out WebHeaderCollection headers)
        {
            return (encoding ?? Encoding.UTF8).GetString(request.ReadResponseAsBytes(out statusCode, out headers));
        }

        /// <summary>
        /// An error status (4xx, 5xx) is returned with its headers and body, not thrown; a failure
        /// with no response, such as no connection, is thrown.
        /// </summary>
        public static byte[] ReadResponseAsBytes(this HttpWebRequest request, out HttpStatusCode statusCode, out WebHeaderCollection headers)
        {
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException webException) when (webException.Response != null)
            {
                response = (HttpWebResponse)webException.Response;
            }

            using (response)
            {
                statusCode = response.StatusCode;
                headers = response.Headers;
                return response.GetResponseStream().ToBytes();
            }
        }
#endif

        public static string GetEnumContractText<T>(this T enumValue) where T : struct
        {
            var enumInfo = typeof(T).GetField(enumValue.ToString());
            var enumValues = (System.Runtime.Serialization.EnumMemberAttribute[])enumInfo.GetCustomAttributes(typeof(System.Runtime.Serialization.EnumMemberAttribute), false);
            if (enumValues.Length > 0)
            {
                return enumValues[0].Value;
            }
            else
            {
                return enumValue.ToString();
            }
        }
    }
}
