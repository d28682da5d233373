using System;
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
            return (long)(dateTimeObject - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        public static long ToJavaScriptSecondsDateTime(this DateTime dateTimeObject)
        {
            return (long)(dateTimeObject - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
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

                byte[] returenValue = bytes;
                if (bytes.Length != readTotal)
                {
                    returenValue = new byte[readTotal];
                    Buffer.BlockCopy(bytes, 0, returenValue, 0, readTotal);
                }
                return returenValue;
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
