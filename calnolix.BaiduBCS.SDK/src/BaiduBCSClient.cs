/*
 * Signs and sends HTTP requests to the BCS storage service to work with buckets and stored
 * objects. It covers uploads, copies, chunked "super file" uploads followed by a merge, downloads,
 * metadata reads, listings and deletes. Each public operation follows the same path. It checks and
 * lowercases names, builds a bucket/object path and calls CreateHttpRequest, which signs through
 * CreateSign with the instance's AppKey and SecretKey. It then adds headers or a body, reads the
 * response through extension methods and passes the status to TryThrowExceptionByStatusCode.
 * Public methods wrap any failure in an InvalidOperationException named after the method, so one
 * public method calling another produces nested exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Web;
using System.IO;
using Newtonsoft.Json;

namespace calnolix.BaiduBCS.SDK
{
    /// <summary>
    /// 百度 BCS 的客户端
    /// </summary>
    public class BaiduBCSClient
    {
        /// <summary>
        /// BCS 服务的基础地址
        /// </summary>
        protected const string baseServiceUrl = @"http://bcs.duapp.com/";

        /// <summary>
        /// 应用的 ApiKey
        /// </summary>
        public string AppKey { get; protected set; }

        /// <summary>
        /// 访问密钥
        /// </summary>
        public string SecretKey { get; protected set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="appKey">应用的 ApiKey</param>
        /// <param name="secretKey">访问密钥</param>
        public BaiduBCSClient(string appKey, string secretKey)
        {
            // Both keys are stored as given, without checks. CreateSign reads AppKey into every
            // token and uses SecretKey as the HMAC key, so both must be set before any request is
            // made.
            this.AppKey = appKey;
            this.SecretKey = secretKey;
        }

        #region 私有函数

        /// <summary>
        /// 创建 http 请求
        /// </summary>
        /// <param name="featureUrl">具体功能路径，相对于 http://bcs.duapp.com</param>
        /// <param name="httpVerb">服务所用 Http 方式</param>
        /// <param name="bucketName">空间名</param>
        /// <param name="objectName">对象名</param>
        /// <param name="effectDueStamp">在此时间前有效</param>
        /// <param name="ipLimitation">只允许此IP访问</param>
        /// <param name="sizeLimitation">要求请求参数的最大大小</param>
        /// <returns>HttpWebRequest 对象</returns>
        protected HttpWebRequest CreateHttpRequest(string featureUrl, string httpVerb, string bucketName, string objectName, DateTime? effectDueStamp = null, string ipLimitation = null, long? sizeLimitation = null)
        {
            //计算签名时，对象名称要传入带前导/的值
            objectName = '/' + objectName.GetStringValue().TrimStart('/');

            // featureUrl is appended to the fixed base address as is. It must not start with '/',
            // and it may already carry a query string.
            string url = baseServiceUrl + featureUrl;
            // For object 'a/b.jpg' or '//a/b.jpg' the signed name is '/a/b.jpg'. The URL path
            // itself stays as the caller built it.
            string sign = CreateSign(httpVerb, bucketName, objectName, effectDueStamp, ipLimitation, sizeLimitation);

            // The sign parameter is joined with '&' when featureUrl already has a query. For
            // example, 'b/o?renametype=md5' gives '...?renametype=md5&sign=MBO:key:sig'; otherwise
            // '?' is used.
            string reqUrl = string.Format("{0}{1}sign={2}", url, url.IndexOf('?') > -1 ? "&" : "?", sign);

            // time and size go into the query with the same values and formatting that
            // CreateSignContent put into the signed text.
            if (effectDueStamp.HasValue)
            {
                reqUrl += "&time=" + effectDueStamp.Value.ToJavaScriptSecondsDateTime();
            }

            if (sizeLimitation.HasValue)
            {
                reqUrl += "&size=" + sizeLimitation.Value.ToString();
            }

            return this.CreateHttpWebRequest(reqUrl, httpVerb);
        }

        /// <summary>
        /// 创建指定地址与 Http 方式的 HttpWebRequest
        /// </summary>
        /// <param name="url">请求地址</param>
        /// <param name="httpVerb">服务所用 Http 方式</param>
        /// <returns>HttpWebRequest 对象</returns>
        protected HttpWebRequest CreateHttpWebRequest(string url, string httpVerb)
        {
            // The cast holds for the http base address, since WebRequest.Create returns an
            // HttpWebRequest for http URLs.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = httpVerb;

            // PUT and POST send "Content-Length: 0" when no body follows; a body written later
            // sets its own length.
            if (httpVerb == "PUT" || httpVerb == "POST")
            {
                request.ContentLength = 0;
            }

            return request;
        }

        /// <summary>
        /// 在 Http 回复状态不为 OK 时候抛出异常
        /// </summary>
        /// <param name="statusCode">Http 回复状态</param>
        /// <param name="message">内容信息</param>
        protected void TryThrowExceptionByStatusCode(HttpStatusCode statusCode, string message)
        {
            // 200 and the 206 Partial Content of a ranged download count as success. Every other
            // status, including 304 Not Modified, throws with the numeric code and the response text.
            if (statusCode != HttpStatusCode.OK && statusCode != HttpStatusCode.PartialContent)
            {
                throw new InvalidOperationException(string.Format("Http status: {0} ({1}), Message: {2}", statusCode.ToString(), (int)statusCode, message));
            }
        }

        /// <summary>
        /// 生成 BCS 的功能URl，相对于 http://bcs.duapp.com/，不含前导'/'
        /// </summary>
        /// <param name="bucketName">空间名称</param>
        /// <param name="objectName">对象名</param>
        /// <returns>功能URL</returns>
        protected static string CreateFeatureUrl(string bucketName, string objectName)
        {
            // Bucket 'photos' and object 'a/b.jpg' give 'photos/a/b.jpg'. The object name is not
            // escaped, and string.Format turns a null part into empty text.
            return string.Format("{0}/{1}", bucketName, objectName);
        }

        /// <summary>
        /// Builds the same path from an IBucketObject. Callers run CheckBucketObject first, so both
        /// names are already lowercase here.
        /// </summary>
        protected static string CreateFeatureUrl(IBucketObject obj)
        {
            return string.Format("{0}/{1}", obj.BucketName, obj.ObjectName);
        }

        /// <summary>
        /// 检查对象并检查对象是否合法
        /// </summary>
        /// <param name="obj">要检查的对象</param>
        protected void CheckBucketObject(IBucketObject obj)
        {
            obj.CheckNullObject("IBucketObject");
            obj.BucketName.CheckNullObject("IBucketObject.BucketName");
            obj.ObjectName.CheckNullObject("IBucketObject.ObjectName");

            // The names are rewritten on the caller's own object, so after any public call the
            // request object holds lowercase names. For example, 'Photos' and 'IMG.JPG' become
            // 'photos' and 'img.jpg', and the path, the signature and any later reuse all see that
            // form.
            obj.BucketName = obj.BucketName.ToLowerInvariant();
            obj.ObjectName = obj.ObjectName.ToLowerInvariant();
        }

        /// <summary>
        /// 填充http头信息
        /// </summary>
        /// <param name="request">HttpWebRequest 对象</param>
        /// <param name="header">头名称</param>
        /// <param name="headerValue">头值</param>
        /// <param name="defaultValue">默认值</param>
        protected void FillHttpRequestHeader(HttpWebRequest request, string header, string headerValue, string defaultValue = null)
        {
            // A null request or a blank header name makes the call do nothing.
            if (request != null && !string.IsNullOrWhiteSpace(header))
            {
                // A blank value falls back to defaultValue, so a value of '  ' with default
                // 'no-cache' sends 'no-cache'. If both are blank, no header is added at all.
                string actValue = string.IsNullOrWhiteSpace(headerValue) ? defaultValue : headerValue;

                if (!string.IsNullOrWhiteSpace(actValue))
                {
                    // Headers.Set replaces any value already present under the same name instead
                    // of adding a second one.
                    request.Headers.Set(header, actValue);
                }
            }
        }

        #region CreateSign

        /// <summary>
        /// 创建认证签名
        /// </summary>
        /// <param name="httpVerb">请求使用的 http 方法</param>
        /// <param name="bucketName">空间名</param>
        /// <param name="objectName">对象名</param>
        /// <param name="effectDueStamp">签名有效的时间</param>
        /// <param name="ipLimitation">允许使用该签名访问的ip</param>
        /// <param name="sizeLimitation">请求正文体的最大大小限制</param>
        /// <returns>认证签名</returns>
        protected string CreateSign(string httpVerb, string bucketName, string objectName, DateTime? effectDueStamp = null, string ipLimitation = null, long? sizeLimitation = null)
        {
            // The same flag string starts the signed text and also starts the returned token. The
            // optional lines in CreateSignContent are included under the same null and blank tests
            // that set the letters here.
            string signFlags = CreateSignFlag(effectDueStamp.HasValue, !string.IsNullOrWhiteSpace(ipLimitation), sizeLimitation.HasValue);
            string strToSign = CreateSignContent(signFlags, httpVerb, bucketName, objectName, effectDueStamp, ipLimitation, sizeLimitation);

            // ToHMACSHA1 keys the hash with SecretKey. The text hashed is the newline-separated
            // block built by CreateSignContent.
            string sign = strToSign.ToHMACSHA1(SecretKey);

            // The token layout is flag:AppKey:hash, for example 'MBOT:myKey:<encoded hash>'. Only
            // the hash part is URL-encoded, so characters in it that are special in a query stay
            // intact.
            return string.Format("{0}:{1}:{2}", signFlags, this.AppKey, HttpUtility.UrlEncode(sign));
        }

        /// <summary>
        /// 创建认证签名标志
        /// </summary>
        /// <param name="hasTimeLimitation">是否有时间限制</param>
        /// <param name="hasIpLImitation">是否有Ip限制</param>
        /// <param name="hasSizeLimitation">是否有大小限制</param>
        /// <returns>认证签名标志</returns>
        protected string CreateSignFlag(bool hasTimeLimitation, bool hasIpLImitation, bool hasSizeLimitation)
        {
            // The letters follow a fixed order T, I, S, the same order in which CreateSignContent
            // appends the optional lines. Time and size limits only give 'MBOTS'; no limits give
            // 'MBO'.
            return string.Format("MBO{0}{1}{2}", hasTimeLimitation ? "T" : "", hasIpLImitation ? "I" : "", hasSizeLimitation ? "S" : "");
        }

        /// <summary>
        /// 创建认证签名字符串
        /// </summary>
        /// <param name="flag">认证签名标志</param>
        /// <param name="httpVerb">请求使用的 http 方法</param>
        /// <param name="bucketName">空间名</param>
        /// <param name="objectName">对象名</param>
        /// <param name="effectDueStamp">签名有效的时间</param>
        /// <param name="ipLimitation">允许使用该签名访问的ip</param>
        /// <param name="sizeLimitation">请求正文体的最大大小限制</param>
        /// <returns>认证签名字符串</returns>
        protected string CreateSignContent(string flag, string httpVerb, string bucketName, string objectName, DateTime? effectDueStamp = null, string ipLimitation = null, long? sizeLimitation = null)
        {
            // The text is four fixed lines followed by optional Time, Ip and Size lines. For flag
            // 'MBOS', PUT, bucket 'b', object '/o' and size 1024, the result is
            // 'MBOS\nMethod=PUT\nBucket=b\nObject=/o\nSize=1024\n'.
            string queryString = "{0}\nMethod={1}\nBucket={2}\nObject={3}\n{4}{5}{6}";
            // The Ip value is trimmed, and a blank one is left out, which matches the 'I' flag
            // test in CreateSign.
            return string.Format(queryString,
                flag, httpVerb,
                bucketName, objectName,
                effectDueStamp.HasValue ? CreateSignKeyValueString("Time", effectDueStamp.Value.ToJavaScriptSecondsDateTime().ToString()) : string.Empty,
                !string.IsNullOrWhiteSpace(ipLimitation) ? CreateSignKeyValueString("Ip", ipLimitation.Trim()) : string.Empty,
                sizeLimitation.HasValue ? CreateSignKeyValueString("Size", sizeLimitation.Value.ToString()) : string.Empty);
        }

        /// <summary>
        /// 为认证签名字符串创建键值部分
        /// </summary>
        /// <param name="key">键</param>
        /// <param name="value">值</param>
        /// <returns>返回键值部分</returns>
        protected string CreateSignKeyValueString(string key, string value)
        {
            // Each optional line carries its own trailing newline, so an absent limit leaves no
            // empty line behind.
            return string.Format("{0}={1}\n", key, value);
        }

        #endregion CreateSign

        #endregion 私有函数

        #region 存储对象的相关操作

        #region 创建对象

        /// <summary>
        /// 创建存储对象
        /// </summary>
        /// <param name="uploadRequest">存储对象上传请求对象</param>
        /// <returns>MD5摘要值</returns>
        public string CreateStorageObject(StorageObjectUploadRequest uploadRequest)
        {
            try
            {
                // Lowercases the request's bucket and object names in place before the path and
                // signature are built from them.
                this.CheckBucketObject(uploadRequest);
                uploadRequest.Bytes.CheckNullObject("uploadRequest.Bytes");

                string featureUrl = CreateFeatureUrl(uploadRequest.BucketName, uploadRequest.ObjectName);

                // With UseMD5AsFileName, 'renametype=md5' is added to the URL query only, not to
                // the signed text.
                if (uploadRequest.UseMD5AsFileName)
                {
                    featureUrl += "?renametype=md5";
                }

                // Uploads use POST, signed over the lowercase bucket and object names with no
                // time, IP or size limit.
                HttpWebRequest request = this.CreateHttpRequest(featureUrl, "POST",
                    uploadRequest.BucketName, uploadRequest.ObjectName);

                this.FillHttpRequestHeader(request, "Cache-Control", uploadRequest.CacheControl);
                // A blank ContentType falls back to 'binary/octet-stream'. It is set through the
                // property rather than FillHttpRequestHeader, because HttpWebRequest does not
                // accept Content-Type through its Headers collection.
                request.ContentType = string.IsNullOrWhiteSpace(uploadRequest.ContentType) ?
                    "binary/octet-stream" : uploadRequest.ContentType;
                // Content-Disposition is sent only when DownloadFileName is non-blank.
                // 'report.pdf' produces the value '[attachement|filename=report.pdf]' exactly as
                // written.
                this.FillHttpRequestHeader(request, "Content-Disposition",
                    string.IsNullOrWhiteSpace(uploadRequest.DownloadFileName) ? null :
                    string.Format("[attachement|filename={0}]", uploadRequest.DownloadFileName));
                // Expires is converted to UTC and formatted with the current culture's day and
                // month names. Without an ExpiredStamp, no header is sent.
                this.FillHttpRequestHeader(request, "Expires", 
                    !uploadRequest.ExpiredStamp.HasValue ? null :
                    uploadRequest.ExpiredStamp.Value.ToUniversalTime().ToString(@"ddd, dd MMM yyyy HH:mm:ss 'GMT'"));
                // x-bs-acl carries the text that GetEnumContractText gives for Permission, and the
                // header is skipped when that text is blank.
                this.FillHttpRequestHeader(request, "x-bs-acl",
                    uploadRequest.Permission.GetEnumContractText());

                // The body is built from one entry, keyed by the lowercase object name and holding
                // the raw bytes, which FillFileData writes into the request.
                Dictionary<string, byte[]> dicFileData = new Dictionary<string, byte[]>();
                dicFileData.Add(uploadRequest.ObjectName, uploadRequest.Bytes);
                request.FillFileData(null, dicFileData); //上传文件

                HttpStatusCode code;
                WebHeaderCollection responseHeaders;
                string responseText = request.ReadResponseAsText(Encoding.UTF8, out code, out responseHeaders);

                // The status is checked only after the response text is read, so that text can go
                // into the exception message.
                this.TryThrowExceptionByStatusCode(code, responseText);

                // The upload result is the Content-MD5 response header. WebHeaderCollection.Get
                // returns null when the header is missing, so callers may receive null.
                string md5 = responseHeaders.Get("Content-MD5");

                return md5;
            }
            catch (Exception ex)
            {
                // Every failure, including the status exception above, is wrapped with the method
                // name as its message and the cause kept as InnerException.
                throw new InvalidOperationException("CreateStorageObject", ex);
            }
        }

        /// <summary>
        /// 复制存储对象
        /// </summary>
        /// <param name="copyRequest">存储对象复制请求参数</param>
        public void CopyStorageObject(StorageObjectCopyRequest copyRequest)
        {
            try
            {
                // Both the source names (through CheckBucketObject) and the destination names are
                // lowercased in place on copyRequest.
                this.CheckBucketObject(copyRequest);
                copyRequest.NewBucketName.CheckNullObject("copyRequest.NewBucketName");
                copyRequest.NewObjectName.CheckNullObject("copyRequest.NewObjectName");
                copyRequest.NewBucketName = copyRequest.NewBucketName.ToLowerInvariant();
                copyRequest.NewObjectName = copyRequest.NewObjectName.ToLowerInvariant();

                // The source path is built from the already lowercased source names.
                string fromFeatureUrl = CreateFeatureUrl(copyRequest);

                // The request goes to the destination path, and the signature covers the destination
                // bucket and object.
                HttpWebRequest request = this.CreateHttpRequest(CreateFeatureUrl(copyRequest.NewBucketName, copyRequest.NewObjectName), "PUT",
                    copyRequest.NewBucketName, copyRequest.NewObjectName);

                // The copy source is sent as a full absolute URL built from the source path.
                this.FillHttpRequestHeader(request, "x-bs-copy-source", baseServiceUrl + fromFeatureUrl);
                // x-bs-copy-source-tag is sent only when MD5MatchRequired is non-blank.
                this.FillHttpRequestHeader(request, "x-bs-copy-source-tag", copyRequest.MD5MatchRequired);

                HttpStatusCode code;
                // A copy sends no body, so the request goes out with the zero Content-Length
                // preset for PUT.
                string responseText = request.ReadResponseAsText(Encoding.UTF8, out code);
                this.TryThrowExceptionByStatusCode(code, responseText);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("CopyStorageObject", ex);
            }
        }

        /// <summary>
        /// 创建超级文件
        /// </summary>
        /// <param name="uploadRequest">超级文件上传请求对象</param>
        /// <param name="packageSizeInByte">上传子段包大小，字节</param>
        /// <param name="deletePartsWhenFinish">是否在上传完成后删除临时文件</param>
        /// <returns>MD5摘要值</returns>
        public string CreateSuperStorageObject(StorageObjectUploadRequest uploadRequest, int packageSizeInByte, bool deletePartsWhenFinish = true)
        {
            // A package size below 1 falls back to 100 bytes, which keeps the loop's step
            // positive.
            if (packageSizeInByte < 1)
            {
                packageSizeInByte = 100;
            }

            try
            {
                // Lowercasing here also sets the case of the part names and of the merge request
                // names, since both are copied from uploadRequest afterwards.
                this.CheckBucketObject(uploadRequest);
                uploadRequest.Bytes.CheckNullObject("uploadRequest.Bytes");

                //上传分段
                StorageObjectMergeRequest superStorageObject = new StorageObjectMergeRequest()
                {
                    BucketName = uploadRequest.BucketName,
                    ObjectName = uploadRequest.ObjectName,
                    IsSuperFile = true,
                    ObjectParts = new List<StorageObjectIdentity>()
                };

                int currentIndex = 0;
                // lastBytesCount is the number of bytes not yet uploaded, and the loop runs while
                // any remain. An empty array produces no parts, and the merge below then rejects
                // the empty part list.
                long lastBytesCount = uploadRequest.Bytes.LongLength - currentIndex * packageSizeInByte;
                // One buffer is reused for every full-size part. It can be overwritten each time
                // because each CreateStorageObject call finishes before the next copy into it.
                byte[] currentUploadBytes = new byte[packageSizeInByte];

                while (lastBytesCount > 0)
                {
                    // Part names append the decimal index to the object name with no separator, so
                    // 'movie' gives 'movie0', 'movie1' and so on.
                    string newFileName = uploadRequest.ObjectName + currentIndex.ToString();

                    //创建当前文件
                    long writeBytesLength = lastBytesCount > packageSizeInByte ? packageSizeInByte : lastBytesCount;
                    // Only the final short part gets a smaller buffer, so its upload carries
                    // exactly its own bytes. For example, 250 bytes in packages of 100 give parts
                    // of 100, 100 and 50 bytes at offsets 0, 100 and 200.
                    if (writeBytesLength < currentUploadBytes.Length)
                    {
                        currentUploadBytes = new byte[writeBytesLength];
                    }

                    Array.Copy(uploadRequest.Bytes,
                        currentIndex * packageSizeInByte,
                        currentUploadBytes, 0,
                        writeBytesLength);

                    // Each part carries over only the content type, cache control and MD5.
                    // Permission, download name and expiry are not set on the parts.
                    StorageObjectUploadRequest req = new StorageObjectUploadRequest()
                    {
                        BucketName = uploadRequest.BucketName,
                        Bytes = currentUploadBytes,
                        ContentType = uploadRequest.ContentType,
                        CacheControl = uploadRequest.CacheControl,
                        IsSuperFile = false,
                        MD5 = uploadRequest.MD5,
                        ObjectName = newFileName
                    };

                    //上传当前子部分
                    string md5 = CreateStorageObject(req);

                    //为超文件整合添加讯息
                    if (!string.IsNullOrWhiteSpace("md5"))
                    {
                        // Parts are recorded in upload order, and the merge request lists them in
                        // that order.
                        superStorageObject.ObjectParts.Add(new StorageObjectIdentity()
                        {
                            BucketName = uploadRequest.BucketName,
                            ObjectName = newFileName,
                            MD5 = md5
                        });
                    }

                    currentIndex++;
                    // The count is recomputed from the new index. In the 250-byte example it goes
                    // 250, 150, 50, then -50, which ends the loop.
                    lastBytesCount = uploadRequest.Bytes.Length - currentIndex * packageSizeInByte;
                }

                //整合文件
                string resultMd5 = MergeObjectAsSuperStorageObject(superStorageObject);

                // Parts are deleted only after the merge has succeeded. If an upload or the merge
                // throws, the parts already uploaded stay in the bucket.
                if (deletePartsWhenFinish)
                {
                    //删除分项
                    foreach (var item in superStorageObject.ObjectParts)
                    {
                        // Deletion needs only the bucket and object name, so the part's MD5 is not
                        // carried over.
                        StorageObjectIdentity tmpIdentity = new StorageObjectIdentity()
                        {
                            BucketName = item.BucketName,
                            ObjectName = item.ObjectName
                        };

                        // Deletes run one at a time. A failed delete stops the loop, leaving the
                        // remaining parts in place, and the whole call is reported as failed even
                        // though the merged object exists.
                        DeleteStorageObject(tmpIdentity);
                    }
                }

                // Returns the Content-MD5 header of the merge response, not a hash computed
                // locally.
                return resultMd5;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("CreateSuperStorageObject", ex);
            }
        }

        /// <summary>
        /// 创建超级文件
        /// </summary>
        /// <param name="identity">超级文件标识</param>
        /// <param name="filePath">要上传文件的路径</param>
        /// <param name="packageSizeInByte">上传子段包大小，字节</param>
        /// <param name="deletePartsWhenFinish">是否在上传完成后删除临时文件</param>
        /// <returns>MD5摘要值</returns>
        public string CreateSuperStorageObject(StorageObjectIdentity identity, string filePath, int packageSizeInByte, bool deletePartsWhenFinish = true)
        {
            // Uses the same fallback to 100 bytes as the byte-array overload.
            if (packageSizeInByte < 1)
            {
                packageSizeInByte = 100;
            }

            try
            {
                // Unlike the byte-array overload, identity's names are not lowercased here. The
                // part uploads and the merge each lowercase their own request objects.
                identity.CheckNullObject("identity");
                filePath.CheckNullOrEmptyString("filePath");
                // A missing file raises FileNotFoundException, which the catch below wraps like
                // any other failure.
                FileInfo file = new FileInfo(filePath);
                if (!file.Exists)
                {
                    throw new FileNotFoundException(filePath);
                }

                // The file length is read once, before the stream is opened, and the loop counts
                // down from this value.
                var fileBytesCount = file.Length;

                //上传分段
                StorageObjectMergeRequest superStorageObject = new StorageObjectMergeRequest()
                {
                    BucketName = identity.BucketName,
                    ObjectName = identity.ObjectName,
                    IsSuperFile = true,
                    ObjectParts = new List<StorageObjectIdentity>()
                };

                int currentIndex = 0;
                long lastBytesCount = fileBytesCount - currentIndex * packageSizeInByte;

                // Buffer handling matches the byte-array overload: full-size parts reuse this
                // array, and the last short part gets its own smaller one.
                byte[] currentUploadBytes = new byte[packageSizeInByte];

                // FileMode.Open requires the file to exist, which was already checked above. The file
                // is only read, so a read-only file or one another reader holds open is uploaded too.
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    while (lastBytesCount > 0)
                    {
                        // Part names are identity.ObjectName plus the index, as in the other
                        // overload.
                        string newFileName = identity.ObjectName + currentIndex.ToString();

                        // The cast to int holds because the chosen value is at most
                        // packageSizeInByte, which is an int.
                        int currentWriteLength = (int)(lastBytesCount > packageSizeInByte ? packageSizeInByte : lastBytesCount);
                        if (currentWriteLength < currentUploadBytes.Length)
                        {
                            currentUploadBytes = new byte[currentWriteLength];
                        }

                        // Each Read continues from where the previous one stopped, so the parts
                        // come out in file order.
                        stream.Read(currentUploadBytes, 0, currentWriteLength);

                        // File parts carry only the bucket, name, bytes and MD5; content type and
                        // cache control are not set.
                        StorageObjectUploadRequest req = new StorageObjectUploadRequest()
                        {
                            BucketName = identity.BucketName,
                            Bytes = currentUploadBytes,
                            MD5 = identity.MD5,
                            ObjectName = newFileName,
                        };

                        //上传当前子部分
                        string md5 = CreateStorageObject(req);

                        //为超文件整合添加讯息
                        if (!string.IsNullOrWhiteSpace("md5"))
                        {
                            superStorageObject.ObjectParts.Add(new StorageObjectIdentity()
                            {
                                BucketName = identity.BucketName,
                                ObjectName = newFileName,
                                MD5 = md5
                            });
                        }

                        currentIndex++;
                        // This is the same countdown as in the byte overload: a 250-byte file in
                        // packages of 100 leaves 150, 50, then -50.
                        lastBytesCount = fileBytesCount - currentIndex * packageSizeInByte;
                    }
                }

                //整合文件
                string resultMd5 = MergeObjectAsSuperStorageObject(superStorageObject);

                // As in the other overload, parts are removed only after a successful merge.
                if (deletePartsWhenFinish)
                {
                    //删除分项
                    foreach (var item in superStorageObject.ObjectParts)
                    {
                        StorageObjectIdentity tmpIdentity = new StorageObjectIdentity()
                        {
                            BucketName = item.BucketName,
                            ObjectName = item.ObjectName
                        };

                        DeleteStorageObject(tmpIdentity);
                    }
                }

                return resultMd5;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("CreateSuperStorageObject", ex);
            }
        }

        /// <summary>
        /// 调用创建超级文件接口
        /// </summary>
        /// <param name="mergeRequest">超级文件合并请求对象</param>
        /// <returns>内容MD5摘要</returns>
        public string MergeObjectAsSuperStorageObject(StorageObjectMergeRequest mergeRequest)
        {
            try
            {
                // The bucket and object names of the merged object are lowercased in place; the
                // names in the part list are not rewritten.
                this.CheckBucketObject(mergeRequest);
                mergeRequest.ObjectParts.CheckNullObject("mergeRequest.ObjectParts");
                // An empty part list is rejected before any request is sent, so a super-file
                // upload of zero bytes ends here.
                if (mergeRequest.ObjectParts.Count == 0)
                {
                    throw new ArgumentException("mergeRequest.ObjectParts");
                }

                string featureUrl = CreateFeatureUrl(mergeRequest);

                // The superfile=1 query sits only in the URL. The signature covers PUT with the
                // bucket and object name.
                HttpWebRequest request = this.CreateHttpRequest(featureUrl + "?superfile=1", "PUT",
                    mergeRequest.BucketName, mergeRequest.ObjectName);

                // The whole merge request, part list included, is serialized by ToJson and written
                // as the PUT body.
                string jsonStr = mergeRequest.ToJson().ToString();
                request.FillData("PUT", jsonStr);

                WebHeaderCollection responseHeaders;
                HttpStatusCode code;
                string responseText = request.ReadResponseAsText(Encoding.UTF8, out code, out responseHeaders);

                this.TryThrowExceptionByStatusCode(code, responseText);
                
                // As with single uploads, the result is the Content-MD5 header, or null when that
                // header is absent.
                string md5 = responseHeaders.Get("Content-MD5");
                return md5;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("MergeObjectAsSuperStorageObject", ex);
            }
        }

        #endregion 创建对象

        #region 下载对象

        /// <summary>
        /// 下载存储对象
        /// </summary>
        /// <param name="downloadRequest">存储对象下载请求</param>
        /// <returns>存储对象数据</returns>
        public StorageObjectData GetStorageObject(StorageObjectDownloadRequest downloadRequest)
        {
            try
            {
                // The names are lowercased in place before being copied into the result.
                this.CheckBucketObject(downloadRequest);
                StorageObjectData objectData = new StorageObjectData()
                {
                    BucketName = downloadRequest.BucketName,
                    ObjectName = downloadRequest.ObjectName,
                };

                string featureUrl = CreateFeatureUrl(downloadRequest);

                HttpWebRequest request = this.CreateHttpRequest(featureUrl, "GET",
                    downloadRequest.BucketName, downloadRequest.ObjectName);

                // The Range, If-None-Match and version headers are each sent only when non-blank.
                // HttpWebRequest takes Range only through AddRange: "bytes=a-b", or "bytes=a-" to the end.
                if (!string.IsNullOrWhiteSpace(downloadRequest.DataRange))
                {
                    // Everything after the first '=' is split on '-'. 'bytes=0-99' gives
                    // ['0','99'] and AddRange(0, 99), while 'bytes=100-' gives ['100',''] and
                    // AddRange(100). Without '=' the whole text is split, so '0-99' works too. A
                    // value with no '-' has no second element and raises an exception, which the
                    // catch wraps.
                    string[] range = downloadRequest.DataRange.Substring(downloadRequest.DataRange.IndexOf('=') + 1).Split('-');
                    if (string.IsNullOrWhiteSpace(range[1]))
                    {
                        request.AddRange(range[0].ToInt64());
                    }
                    else
                    {
                        request.AddRange(range[0].ToInt64(), range[1].ToInt64());
                    }
                }
                // If-None-Match is sent only when MD5Match is set. Under HTTP rules a matching tag
                // yields 304, which TryThrowExceptionByStatusCode treats as a failure.
                this.FillHttpRequestHeader(request, "If-None-Match", downloadRequest.MD5Match);
                this.FillHttpRequestHeader(request, "x-bs-version", downloadRequest.Version);

                HttpStatusCode code;
                WebHeaderCollection responseHeaders;
                // The body and headers are read before the status check, so MD5 comes from the
                // etag header of whatever response arrived. On a failure status, the throw
                // discards objectData.
                objectData.Bytes = request.ReadResponseAsBytes(out code, out responseHeaders);
                objectData.MD5 = responseHeaders.Get("etag");

                // No message text is passed for downloads, because the body was read as bytes.
                TryThrowExceptionByStatusCode(code, null);

                return objectData;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("GetStorageObject", ex);
            }
        }

        /// <summary>
        /// 下载存储对象并保存到指定路径
        /// </summary>
        /// <param name="downloadRequest">存储对象下载请求</param>
        /// <param name="filePath">要保存的文件位置</param>
        public void SaveStorageObjectAs(StorageObjectDownloadRequest downloadRequest, string filePath)
        {
            try
            {
                // filePath is checked before any download starts.
                filePath.CheckNullOrEmptyString("filePath");
                StorageObjectData data = GetStorageObject(downloadRequest);
                // A null body writes nothing and leaves any existing file as it was. Otherwise
                // WriteAllBytes creates or overwrites the file.
                if (data.Bytes != null)
                {
                    File.WriteAllBytes(filePath, data.Bytes);
                }
            }
            catch (Exception ex)
            {
                // A download failure arrives already wrapped by GetStorageObject and is wrapped
                // once more here.
                throw new InvalidOperationException("SaveStorageObjectAs", ex);
            }
        }

        /// <summary>
        /// 获取存储对象的元数据(文件头信息)
        /// </summary>
        /// <param name="downloadRequest">存储对象下载请求</param>
        /// <returns>存储对象元数据</returns>
        public StorageObjectMetaInfo GetStorageObjectMetaInfo(StorageObjectDownloadRequest downloadRequest)
        {
            try
            {
                this.CheckBucketObject(downloadRequest);
                StorageObjectMetaInfo objectMetaInfo = new StorageObjectMetaInfo()
                {
                    BucketName = downloadRequest.BucketName,
                    ObjectName = downloadRequest.ObjectName,
                };

                string featureUrl = CreateFeatureUrl(downloadRequest);

                // A HEAD response carries headers only, so the response text is read but not used.
                HttpWebRequest request = this.CreateHttpRequest(featureUrl, "HEAD",
                    downloadRequest.BucketName, downloadRequest.ObjectName);

                this.FillHttpRequestHeader(request, "If-None-Match", downloadRequest.MD5Match);
                this.FillHttpRequestHeader(request, "x-bs-version", downloadRequest.Version);

                HttpStatusCode code;
                WebHeaderCollection responseHeaders;
                string responseText = request.ReadResponseAsText(Encoding.UTF8, out code, out responseHeaders);
                objectMetaInfo.MD5 = responseHeaders.Get("etag");
                // CRC32 comes from the x-bs-meta-crc32 header. Either value is null when its
                // header is absent.
                objectMetaInfo.CRC32 = responseHeaders.Get("x-bs-meta-crc32");

                // As in GetStorageObject, the headers are read before the status check.
                TryThrowExceptionByStatusCode(code, null);

                return objectMetaInfo;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("GetStorageObject", ex);
            }
        }

        /// <summary>
        /// 获取存储对象列表
        /// </summary>
        /// <param name="criteria">存储对象查询条件</param>
        /// <returns>存储对象列表</returns>
        public StorageObjectSummaryCollection GetStorageObjectList(StorageObjectCriteria criteria)
        {
            try
            {
                criteria.CheckNullObject("criteria");
                criteria.BucketName.CheckNullOrEmptyString("criteria.BucketName");
                criteria.BucketName = criteria.BucketName.ToLowerInvariant();
                // A negative Start or Count is reset to null on the caller's own criteria object,
                // and null formats as empty text in the query.
                if (criteria.Start.HasValue && criteria.Start < 0)
                {
                    criteria.Start = null;
                }

                if (criteria.Count.HasValue && criteria.Count < 0)
                {
                    criteria.Count = null;
                }

                // Bucket 'photos' with Start 10 and Count 20 gives 'photos/?start=10&limit=20';
                // with both unset it gives 'photos/?start=&limit='.
                string featureUrl = string.Format(@"{0}/?start={1}&limit={2}", criteria.BucketName, criteria.Start, criteria.Count);

                // The request is signed for the bucket with a null object name. The start and
                // limit query is not part of the signed text.
                HttpWebRequest request = this.CreateHttpRequest(featureUrl, "GET",
                    criteria.BucketName, null);

                HttpStatusCode code;
                string responseText = request.ReadResponseAsText(Encoding.UTF8, out code);

                TryThrowExceptionByStatusCode(code, responseText);

                // Blank response text makes JsonToStorageObjectCollection throw, and the result
                // can still be null, hence the check below.
                StorageObjectSummaryCollection result = this.JsonToStorageObjectCollection(responseText);
                if (result != null && result.Items.Count > 0)
                {
                    foreach (var item in result.Items)
                    {
                        // Each item takes its bucket from the criteria and loses its leading '/'
                        // in the name. Without the trim, CreateFeatureUrl would build a double
                        // slash such as 'photos//a.jpg'.
                        item.BucketName = criteria.BucketName;
                        item.ObjectName = item.ObjectName.TrimStart('/');
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("GetStorageObjectList", ex);
            }
        }

        #endregion 下载对象

        #region 删除对象

        /// <summary>
        /// 删除指定对象
        /// </summary>
        /// <param name="storageObject">要删除的存储对象身份</param>
        public void DeleteStorageObject(StorageObjectIdentity storageObject)
        {
            try
            {
                // The object's names are lowercased in place, so the path deleted is the lowercase
                // form.
                this.CheckBucketObject(storageObject);
                string featureUrl = CreateFeatureUrl(storageObject);

                HttpWebRequest request = this.CreateHttpRequest(featureUrl, "DELETE",
                    storageObject.BucketName, storageObject.ObjectName);

                HttpStatusCode code;
                // A null encoding is passed here; the response text serves only as the exception
                // message.
                string responseText = request.ReadResponseAsText(null, out code);
                this.TryThrowExceptionByStatusCode(code, responseText);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("DeleteStorageObject", ex);
            }
        }

        /// <summary>
        /// 将Json文本转换为存储对象集合对象
        /// </summary>
        /// <param name="jsonString">Json文本</param>
        /// <returns>存储对象集合对象</returns>
        protected StorageObjectSummaryCollection JsonToStorageObjectCollection(string jsonString)
        {
            try
            {
                jsonString.CheckNullOrEmptyString("jsonString");
                // JsonConvert returns null for the JSON text 'null', so callers must handle a null
                // collection.
                return JsonConvert.DeserializeObject<StorageObjectSummaryCollection>(jsonString);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("JsonToStorageObjectCollection", ex);
            }
        }

        #endregion 删除对象

        #endregion 存储对象的相关操作

        #region Bucket相关操作

        /// <summary>
        /// 创建Bucket
        /// </summary>
        /// <param name="name">要创建的Bucket名称</param>
        public void CreateBucket(string name)
        {
            try
            {
                name.CheckNullOrEmptyString("name");
                name = name.ToLowerInvariant();

                // The bucket name serves both as the URL path and as the signed bucket, with no
                // object name.
                HttpWebRequest request = this.CreateHttpRequest(name, "PUT", name.ToLowerInvariant(), null);

                HttpStatusCode code;
                string responseText = request.ReadResponseAsText(null, out code);

                this.TryThrowExceptionByStatusCode(code, responseText);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("CreateBucket", ex);
            }
        }

        /// <summary>
        /// Bucket列表查询
        /// </summary>
        /// <returns>用户拥有的所有Bucket列表</returns>
        public List<Bucket> GetBucketList()
        {
            try
            {
                // An empty feature URL targets the service root, and the signature uses an empty
                // bucket and no object.
                HttpWebRequest request = this.CreateHttpRequest("", "GET", string.Empty, null);

                HttpStatusCode code;
                string responseText = request.ReadResponseAsText(Encoding.UTF8, out code);
                this.TryThrowExceptionByStatusCode(code, responseText);

                // A blank response yields an empty list instead of an exception.
                return !string.IsNullOrWhiteSpace(responseText) ?
                    JsonConvert.DeserializeObject<List<Bucket>>(responseText) :
                    new List<Bucket>();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("GetBucketList", ex);
            }
        }

        /// <summary>
        /// 删除指定Bucket
        /// </summary>
        /// <param name="name">要删除的Bucket名称</param>
        public void DeleteBucket(string name)
        {
            try
            {
                name.CheckNullOrEmptyString("name");
                name = name.ToLowerInvariant();

                // Sends DELETE on the bucket path, signed the same way as CreateBucket.
                HttpWebRequest request = this.CreateHttpRequest(name, "DELETE", name.ToLowerInvariant(), null);

                HttpStatusCode code;
                string responseText = request.ReadResponseAsText(null, out code);
                this.TryThrowExceptionByStatusCode(code, responseText);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("DeleteBucket", ex);
            }
        }

        #endregion Bucket相关操作
    }
}
