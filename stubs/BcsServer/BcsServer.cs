// A stand-in for the BCS storage service (http://bcs.duapp.com/), written from what BaiduBCSClient
// sends and reads. It keeps buckets and objects in memory and is reached through the HTTP proxy
// setting: start it with "mono BcsServer.exe PORT APPKEY SECRETKEY" and set
// http_proxy=http://127.0.0.1:PORT for the client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace calnolix.BaiduBCS.Stubs
{
    public class BcsServer : IDisposable
    {
        private class StoredObject
        {
            public byte[] Bytes;
            public string ContentType;
            public bool IsSuperFile;
            public DateTime UpdatedStamp = DateTime.UtcNow;
            public Dictionary<string, string> Headers = new Dictionary<string, string>();
        }

        private class StoredBucket
        {
            public DateTime CreatedStamp = DateTime.UtcNow;
            public SortedDictionary<string, StoredObject> Objects = new SortedDictionary<string, StoredObject>(StringComparer.Ordinal);
        }

        private static readonly string[] keptHeaders = { "Cache-Control", "Content-Disposition", "Expires", "x-bs-acl" };
        private static readonly Encoding latin1 = Encoding.GetEncoding("iso-8859-1");

        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> secretKeys = new Dictionary<string, string>();
        private readonly Dictionary<string, StoredBucket> buckets = new Dictionary<string, StoredBucket>();

        public BcsServer(int port, string appKey, string secretKey)
        {
            secretKeys[appKey] = secretKey;
            listener.Prefixes.Add(string.Format("http://+:{0}/", port));
        }

        public static void Main(string[] args)
        {
            using (var server = new BcsServer(int.Parse(args[0]), args[1], args[2]))
            {
                server.Start();
                Console.WriteLine("BcsServer listening on port " + args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }

                    try
                    {
                        Handle(context.Request, context.Response);
                    }
                    catch (Exception exception)
                    {
                        Send(context.Response, 500, exception.Message);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void Handle(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath).TrimStart('/');
            int slash = path.IndexOf('/');
            string bucketName = slash < 0 ? path : path.Substring(0, slash);
            string objectName = slash < 0 ? string.Empty : path.Substring(slash + 1);
            string method = request.HttpMethod;

            if (!IsSigned(request.QueryString["sign"], method, bucketName, "/" + objectName))
            {
                Send(response, 403, "signature does not match");
                return;
            }

            if (bucketName.Length == 0)
            {
                var list = new JArray(buckets.Select(one => new JObject
                {
                    { "bucket_name", one.Key },
                    { "status", 0 },
                    { "cdatetime", one.Value.CreatedStamp },
                    { "used_capacity", one.Value.Objects.Values.Sum(item => item.Bytes.LongLength) }
                }));
                Send(response, 200, list.ToString());
                return;
            }

            StoredBucket bucket;
            buckets.TryGetValue(bucketName, out bucket);
            if (objectName.Length == 0)
            {
                if (method == "PUT" && bucket == null)
                {
                    buckets[bucketName] = new StoredBucket();
                    Send(response, 200, string.Empty);
                }
                else if (method == "PUT")
                {
                    Send(response, 409, "bucket exists");
                }
                else if (bucket == null)
                {
                    Send(response, 404, "bucket not found");
                }
                else if (method == "DELETE")
                {
                    buckets.Remove(bucketName);
                    Send(response, 200, string.Empty);
                }
                else
                {
                    SendList(response, bucketName, bucket, request.QueryString["start"], request.QueryString["limit"]);
                }
                return;
            }

            if (bucket == null)
            {
                Send(response, 404, "bucket not found");
            }
            else if (method == "POST")
            {
                var item = ReadFilePart(request);
                string md5 = ToMD5(item.Bytes);
                foreach (var header in keptHeaders.Where(one => request.Headers[one] != null))
                {
                    item.Headers[header] = request.Headers[header];
                }
                bucket.Objects[request.QueryString["renametype"] == "md5" ? md5 : objectName] = item;
                response.Headers["Content-MD5"] = md5;
                Send(response, 200, string.Empty);
            }
            else if (method == "PUT" && request.QueryString["superfile"] == "1")
            {
                Merge(request, response, bucket, objectName);
            }
            else if (method == "PUT" && request.Headers["x-bs-copy-source"] != null)
            {
                string[] source = Uri.UnescapeDataString(new Uri(request.Headers["x-bs-copy-source"]).AbsolutePath).TrimStart('/').Split(new[] { '/' }, 2);
                StoredObject sourceObject = Find(source[0], source.Length > 1 ? source[1] : string.Empty);
                string sourceTag = request.Headers["x-bs-copy-source-tag"];
                if (sourceObject == null)
                {
                    Send(response, 404, "copy source not found");
                }
                else if (sourceTag != null && sourceTag != ToMD5(sourceObject.Bytes))
                {
                    Send(response, 412, "copy source tag does not match");
                }
                else
                {
                    bucket.Objects[objectName] = new StoredObject { Bytes = sourceObject.Bytes, ContentType = sourceObject.ContentType, IsSuperFile = sourceObject.IsSuperFile, Headers = new Dictionary<string, string>(sourceObject.Headers) };
                    Send(response, 200, string.Empty);
                }
            }
            else if (!bucket.Objects.ContainsKey(objectName))
            {
                Send(response, 404, "object not found");
            }
            else if (method == "DELETE")
            {
                bucket.Objects.Remove(objectName);
                Send(response, 200, string.Empty);
            }
            else if (method == "GET" || method == "HEAD")
            {
                SendObject(request, response, bucket.Objects[objectName]);
            }
            else
            {
                Send(response, 400, "unsupported request");
            }
        }

        private bool IsSigned(string sign, string method, string bucketName, string objectName)
        {
            string[] parts = (sign ?? string.Empty).Split(':');
            string secretKey;
            if (parts.Length != 3 || !secretKeys.TryGetValue(parts[1], out secretKey))
            {
                return false;
            }

            string content = string.Format("{0}\nMethod={1}\nBucket={2}\nObject={3}\n", parts[0], method, bucketName, objectName);
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(secretKey)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(content))) == parts[2];
            }
        }

        private StoredObject Find(string bucketName, string objectName)
        {
            StoredBucket bucket;
            StoredObject item = null;
            if (buckets.TryGetValue(bucketName, out bucket))
            {
                bucket.Objects.TryGetValue(objectName, out item);
            }
            return item;
        }

        private static StoredObject ReadFilePart(HttpListenerRequest request)
        {
            // Latin-1 maps each byte to one char, so text positions are byte positions.
            byte[] body = ReadAll(request.InputStream);
            string text = latin1.GetString(body);
            string boundary = "--" + request.ContentType.Substring(request.ContentType.IndexOf("boundary=") + 9).Trim('"');
            int partStart = text.IndexOf("filename=");
            int dataStart = text.IndexOf("\r\n\r\n", partStart) + 4;
            int dataEnd = text.IndexOf("\r\n" + boundary, dataStart);
            Match contentType = Regex.Match(text.Substring(partStart, dataStart - partStart), @"Content-Type:\s*([^\r\n]+)", RegexOptions.IgnoreCase);
            return new StoredObject
            {
                Bytes = body.Skip(dataStart).Take(dataEnd - dataStart).ToArray(),
                ContentType = contentType.Success ? contentType.Groups[1].Value : "binary/octet-stream"
            };
        }

        private void Merge(HttpListenerRequest request, HttpListenerResponse response, StoredBucket bucket, string objectName)
        {
            var parts = JObject.Parse(Encoding.UTF8.GetString(ReadAll(request.InputStream)))["object_list"].Children<JProperty>()
                .OrderBy(one => int.Parse(one.Name.Substring(one.Name.IndexOf('_') + 1))).ToList();
            var joined = new MemoryStream();
            StoredObject first = null;
            foreach (var part in parts)
            {
                string[] address = ((string)part.Value["url"]).Substring("bs://".Length).Split(new[] { '/' }, 2);
                StoredObject item = Find(address[0], address.Length > 1 ? address[1] : string.Empty);
                if (item == null)
                {
                    Send(response, 404, "part not found: " + part.Name);
                    return;
                }
                if ((string)part.Value["etag"] != ToMD5(item.Bytes))
                {
                    Send(response, 400, "part etag does not match: " + part.Name);
                    return;
                }
                first = first ?? item;
                joined.Write(item.Bytes, 0, item.Bytes.Length);
            }

            var merged = new StoredObject { Bytes = joined.ToArray(), ContentType = first == null ? "binary/octet-stream" : first.ContentType, IsSuperFile = true };
            bucket.Objects[objectName] = merged;
            response.Headers["Content-MD5"] = ToMD5(merged.Bytes);
            Send(response, 200, string.Empty);
        }

        private void SendList(HttpListenerResponse response, string bucketName, StoredBucket bucket, string start, string limit)
        {
            int first = string.IsNullOrEmpty(start) ? 0 : int.Parse(start);
            int count = string.IsNullOrEmpty(limit) ? bucket.Objects.Count : int.Parse(limit);
            var items = bucket.Objects.Skip(first).Take(count).Select(one => new JObject
            {
                { "object", "/" + one.Key },
                { "size", one.Value.Bytes.LongLength },
                { "is_dir", "0" },
                { "superfile", one.Value.IsSuperFile ? "1" : "0" },
                { "mdatetime", (long)(one.Value.UpdatedStamp - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds },
                { "parent_dir", "/" + (one.Key.LastIndexOf('/') < 0 ? string.Empty : one.Key.Substring(0, one.Key.LastIndexOf('/'))) }
            });
            var list = new JObject
            {
                { "bucket", bucketName },
                { "start", first },
                { "limit", count },
                { "total_count", bucket.Objects.Count },
                { "object_list", new JArray(items) }
            };
            Send(response, 200, list.ToString());
        }

        private static void SendObject(HttpListenerRequest request, HttpListenerResponse response, StoredObject item)
        {
            string md5 = ToMD5(item.Bytes);
            response.Headers["ETag"] = md5;
            foreach (var header in item.Headers)
            {
                response.Headers[header.Key] = header.Value;
            }
            if (request.Headers["If-None-Match"] == md5)
            {
                Send(response, 304, (byte[])null);
                return;
            }

            response.ContentType = item.ContentType;
            byte[] bytes = item.Bytes;
            int status = 200;
            Match range = Regex.Match(request.Headers["Range"] ?? string.Empty, @"bytes=(\d+)-(\d*)");
            if (range.Success)
            {
                long from = long.Parse(range.Groups[1].Value);
                long to = range.Groups[2].Value.Length == 0 ? bytes.Length - 1 : Math.Min(long.Parse(range.Groups[2].Value), bytes.Length - 1);
                bytes = bytes.Skip((int)from).Take((int)(to - from + 1)).ToArray();
                response.Headers["Content-Range"] = string.Format("bytes {0}-{1}/{2}", from, to, item.Bytes.Length);
                status = 206;
            }

            if (request.HttpMethod == "HEAD")
            {
                response.Headers["x-bs-meta-crc32"] = System.IO.Hashing.Crc32.HashToUInt32(item.Bytes).ToString();
                bytes = null;
            }
            Send(response, status, bytes);
        }

        private static void Send(HttpListenerResponse response, int status, string text)
        {
            if (status >= 400)
            {
                text = new JObject { { "Error", new JObject { { "code", status }, { "Message", text } } } }.ToString();
            }
            Send(response, status, text == null ? null : Encoding.UTF8.GetBytes(text));
        }

        private static void Send(HttpListenerResponse response, int status, byte[] bytes)
        {
            response.StatusCode = status;
            if (bytes != null)
            {
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }

        private static byte[] ReadAll(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        private static string ToMD5(byte[] bytes)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
