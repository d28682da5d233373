/*
 * Drives BaiduBCSClient end to end against the in-memory BcsServer, covering buckets, uploads,
 * downloads, ranges, listing, copying, merging, super-file uploads and error reporting. xUnit
 * builds one BcsServerFixture for the whole class, so every test talks to the same server, and
 * stored buckets carry over from test to test. For that reason, each test that creates a bucket
 * uses a name no other test uses. Failures are checked by searching the whole exception chain for
 * an HTTP status code, because the tests expect the client to wrap errors in
 * InvalidOperationException.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using calnolix.BaiduBCS.SDK;
using calnolix.BaiduBCS.Stubs;
using Xunit;

namespace calnolix.Tests
{
    /// <summary>
    /// Starts the BCS stand-in on a free port and points the HTTP proxy at it.
    /// </summary>
    public class BcsServerFixture : IDisposable
    {
        /// <summary>
        /// The server accepts only this key pair, so a client built with any other secret fails its
        /// signature check.
        /// </summary>
        public const string AppKey = "test-app-key";
        public const string SecretKey = "test-secret-key";
        private readonly BcsServer server;

        public BcsServerFixture()
        {
            // Binding to port 0 lets the system pick a free port; the probe is stopped so the
            // server can listen on that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new BcsServer(port, AppKey, SecretKey);
            server.Start();
            // Requests sent through the default proxy then reach the server, which takes the
            // bucket and object from the request path.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    public class BaiduBCSClientTests : IClassFixture<BcsServerFixture>
    {
        /// <summary>
        /// xUnit creates a new class instance, and so a new client, for each test, while the server
        /// from the fixture stays shared.
        /// </summary>
        private readonly BaiduBCSClient client = new BaiduBCSClient(BcsServerFixture.AppKey, BcsServerFixture.SecretKey);

        /// <summary>
        /// Produces the same lowercase hex MD5 the server uses for ETag and Content-MD5, so the two
        /// can be compared as plain strings.
        /// </summary>
        private static string ToMD5(byte[] bytes)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>
        /// Chains the messages of the exception and all of its inner exceptions, each one followed
        /// by " | ". For an outer A wrapping B, the result is "A | B | ", so a status code at any
        /// level can be found.
        /// </summary>
        private static string AllMessages(Exception exception)
        {
            return exception == null ? string.Empty : exception.Message + " | " + AllMessages(exception.InnerException);
        }

        private string Upload(string bucket, string name, string text)
        {
            return client.CreateStorageObject(new StorageObjectUploadRequest { BucketName = bucket, ObjectName = name, Bytes = Encoding.UTF8.GetBytes(text) });
        }

        private string Download(string bucket, string name, string range = null)
        {
            // A null range asks for the whole object; otherwise the value, such as bytes=2-5, is
            // passed through as DataRange.
            var data = client.GetStorageObject(new StorageObjectDownloadRequest { BucketName = bucket, ObjectName = name, DataRange = range });
            return Encoding.UTF8.GetString(data.Bytes);
        }

        private string[] ListNames(string bucket)
        {
            return client.GetStorageObjectList(new StorageObjectCriteria { BucketName = bucket }).Items.Select(one => one.ObjectName).ToArray();
        }

        [Fact]
        public void CreateBucket_MakesTheBucketAndRefusesItTwice()
        {
            // The bucket is created with capitals and then looked up and created again in lower
            // case. The test expects the second create to hit the same bucket and fail with 409.
            client.CreateBucket("Job-Create");

            Assert.Contains("job-create", client.GetBucketList().Select(one => one.Name));
            var exception = Assert.Throws<InvalidOperationException>(() => client.CreateBucket("job-create"));
            Assert.Contains("409", AllMessages(exception));
        }

        [Fact]
        public void GetBucketList_GivesNameCreatedStampAndUsedCapacity()
        {
            client.CreateBucket("job-list-buckets");
            Upload("job-list-buckets", "a.txt", "12345");

            var bucket = client.GetBucketList().Single(one => one.Name == "job-list-buckets");

            // 5 is the byte length of "12345", the only object in the bucket; the server sums
            // object lengths into used_capacity.
            Assert.Equal(5, bucket.UsedCapacity);
            // Only checks that the creation time was parsed into a time within a few minutes of
            // now.
            Assert.True(Math.Abs((DateTime.UtcNow - bucket.CreatedStamp.ToUniversalTime()).TotalMinutes) < 5);
        }

        [Fact]
        public void DeleteBucket_RemovesItAndAMissingOneIsNotFound()
        {
            client.CreateBucket("job-delete-bucket");

            client.DeleteBucket("job-delete-bucket");

            Assert.DoesNotContain("job-delete-bucket", client.GetBucketList().Select(one => one.Name));
            // The second delete must fail, because the server has already removed the bucket.
            Assert.Contains("404", AllMessages(Assert.Throws<InvalidOperationException>(() => client.DeleteBucket("job-delete-bucket"))));
        }

        [Fact]
        public void CreateStorageObject_UploadsWithItsOptionsAndReturnsTheMD5()
        {
            client.CreateBucket("job-upload");
            byte[] bytes = Encoding.UTF8.GetBytes("<p>hello</p>");
            var request = new StorageObjectUploadRequest
            {
                BucketName = "job-upload",
                ObjectName = "Page.html",
                Bytes = bytes,
                ContentType = "text/html",
                CacheControl = "no-cache",
                DownloadFileName = "page.html",
                ExpiredStamp = DateTime.UtcNow.AddDays(1),
                Permission = StorageObjectPermission.PublicRead
            };

            Assert.Equal(ToMD5(bytes), client.CreateStorageObject(request));
            // The object is uploaded as Page.html but read back as page.html. The server's ordinal
            // lookup finds it only if both names reach it in the same form.
            Assert.Equal("<p>hello</p>", Download("job-upload", "page.html"));

            // With this flag set, the server stores the object under its MD5 instead of its name,
            // so the object is read back by that MD5.
            request.UseMD5AsFileName = true;
            string md5 = client.CreateStorageObject(request);
            Assert.Equal("<p>hello</p>", Download("job-upload", md5));
        }

        [Fact]
        public void GetStorageObject_ReturnsBytesAndMD5AndHonoursTheRange()
        {
            client.CreateBucket("job-download");
            string md5 = Upload("job-download", "digits.txt", "0123456789");

            // The server reads no version, so Version must simply leave the download unchanged.
            var data = client.GetStorageObject(new StorageObjectDownloadRequest { BucketName = "job-download", ObjectName = "digits.txt", Version = "1" });

            Assert.Equal("0123456789", Encoding.UTF8.GetString(data.Bytes));
            Assert.Equal(md5, data.MD5);
            // Traced through the server: bytes=2-5 gives from 2 and to min(5, 9) = 5, so 4 bytes
            // from offset 2 come back as "2345". bytes=7- has no end, so to becomes the last index
            // 9, and 3 bytes come back as "789".
            Assert.Equal("2345", Download("job-download", "digits.txt", "bytes=2-5"));
            Assert.Equal("789", Download("job-download", "digits.txt", "bytes=7-"));
        }

        [Fact]
        public void SaveStorageObjectAs_WritesTheObjectToAFile()
        {
            client.CreateBucket("job-save");
            Upload("job-save", "note.txt", "saved text");
            // GetTempFileName creates an empty file, which the save must overwrite.
            string filePath = Path.GetTempFileName();

            client.SaveStorageObjectAs(new StorageObjectDownloadRequest { BucketName = "job-save", ObjectName = "note.txt" }, filePath);

            Assert.Equal("saved text", File.ReadAllText(filePath));
            File.Delete(filePath);
        }

        [Fact]
        public void GetStorageObjectMetaInfo_GivesMD5AndCRC32()
        {
            client.CreateBucket("job-meta");
            string md5 = Upload("job-meta", "check.txt", "123456789");

            var meta = client.GetStorageObjectMetaInfo(new StorageObjectDownloadRequest { BucketName = "job-meta", ObjectName = "check.txt" });

            Assert.Equal(md5, meta.MD5);
            // 3421780262 is the standard CRC-32 check value for "123456789"; the server sends it
            // on HEAD requests.
            Assert.Equal("3421780262", meta.CRC32);
        }

        [Fact]
        public void GetStorageObjectList_PagesThroughTheObjectsByName()
        {
            client.CreateBucket("job-list");
            Upload("job-list", "c.txt", "ccc");
            Upload("job-list", "a.txt", "a");
            Upload("job-list", "dir/b.txt", "bb");

            // The names sort ordinally as a.txt, c.txt, dir/b.txt. Skipping one and taking one
            // leaves c.txt, while TotalCount still counts all three.
            var page = client.GetStorageObjectList(new StorageObjectCriteria { BucketName = "job-list", Start = 1, Count = 1 });

            Assert.Equal(3, page.TotalCount);
            var item = Assert.Single(page.Items);
            Assert.Equal("c.txt", item.ObjectName);
            // Size 3 is the byte length of "ccc".
            Assert.Equal(3, item.Size);
            Assert.Equal("job-list", item.BucketName);
            Assert.False(item.IsSuperFile);
            Assert.Equal(new[] { "a.txt", "c.txt", "dir/b.txt" }, ListNames("job-list"));
        }

        [Fact]
        public void DeleteStorageObject_RemovesTheObject()
        {
            client.CreateBucket("job-delete");
            Upload("job-delete", "gone.txt", "x");

            client.DeleteStorageObject(new StorageObjectIdentity { BucketName = "job-delete", ObjectName = "gone.txt" });

            Assert.Empty(ListNames("job-delete"));
        }

        [Fact]
        public void CopyStorageObject_MakesANewObjectInAnotherBucket()
        {
            client.CreateBucket("job-copy-from");
            client.CreateBucket("job-copy-to");
            string md5 = Upload("job-copy-from", "source.txt", "copied bytes");

            // MD5MatchRequired carries the source's current MD5, so the server's tag check passes.
            client.CopyStorageObject(new StorageObjectCopyRequest { BucketName = "job-copy-from", ObjectName = "source.txt", NewBucketName = "job-copy-to", NewObjectName = "copy.txt", MD5MatchRequired = md5 });

            Assert.Equal("copied bytes", Download("job-copy-to", "copy.txt"));
            // The source object must still be there after the copy.
            Assert.Equal("copied bytes", Download("job-copy-from", "source.txt"));
        }

        [Fact]
        public void MergeObjectAsSuperStorageObject_JoinsThePartsInOrder()
        {
            client.CreateBucket("job-merge");
            string md5First = Upload("job-merge", "p0", "first-");
            string md5Second = Upload("job-merge", "p1", "second");
            var request = new StorageObjectMergeRequest { BucketName = "job-merge", ObjectName = "joined.txt" };
            // Each part names its bucket, object and MD5. The server refuses any part whose stored
            // bytes no longer match that MD5.
            request.ObjectParts = new[] { new StorageObjectIdentity { BucketName = "job-merge", ObjectName = "p0", MD5 = md5First }, new StorageObjectIdentity { BucketName = "job-merge", ObjectName = "p1", MD5 = md5Second } }.ToList();

            string md5 = client.MergeObjectAsSuperStorageObject(request);

            // The returned MD5 is that of the joined bytes, not of either part.
            Assert.Equal(ToMD5(Encoding.UTF8.GetBytes("first-second")), md5);
            Assert.Equal("first-second", Download("job-merge", "joined.txt"));
            Assert.True(client.GetStorageObjectList(new StorageObjectCriteria { BucketName = "job-merge" }).Items.Single(one => one.ObjectName == "joined.txt").IsSuperFile);
        }

        [Fact]
        public void CreateSuperStorageObject_FromBytesUploadsPartsAndDeletesThem()
        {
            client.CreateBucket("job-super-bytes");
            byte[] bytes = Enumerable.Range(0, 250).Select(one => (byte)one).ToArray();

            // With parts of at most 100 bytes, 250 bytes need three parts. The true flag has the
            // parts deleted after the merge, so only big.bin is left.
            string md5 = client.CreateSuperStorageObject(new StorageObjectUploadRequest { BucketName = "job-super-bytes", ObjectName = "big.bin", Bytes = bytes }, 100, true);

            Assert.Equal(ToMD5(bytes), md5);
            Assert.Equal(bytes, client.GetStorageObject(new StorageObjectDownloadRequest { BucketName = "job-super-bytes", ObjectName = "big.bin" }).Bytes);
            Assert.Equal(new[] { "big.bin" }, ListNames("job-super-bytes"));
        }

        [Fact]
        public void CreateSuperStorageObject_FromFileUploadsPartsAndCanKeepThem()
        {
            client.CreateBucket("job-super-file");
            string filePath = Path.GetTempFileName();
            File.WriteAllText(filePath, "abcdefghij");

            string md5;
            // Another reader holds the file open; the upload only reads it too.
            using (new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Ten bytes in parts of 4 make abcd, efgh and ij. The false flag keeps those parts
                // as file.txt0 to file.txt2.
                md5 = client.CreateSuperStorageObject(new StorageObjectIdentity { BucketName = "job-super-file", ObjectName = "file.txt" }, filePath, 4, false);
            }

            Assert.Equal(ToMD5(Encoding.UTF8.GetBytes("abcdefghij")), md5);
            Assert.Equal("abcdefghij", Download("job-super-file", "file.txt"));
            // Ordinal order puts file.txt before file.txt0, because a prefix sorts first.
            Assert.Equal(new[] { "file.txt", "file.txt0", "file.txt1", "file.txt2" }, ListNames("job-super-file"));
            Assert.Equal("ij", Download("job-super-file", "file.txt2"));
            File.Delete(filePath);
        }

        [Fact]
        public void RequestsAreRefused_ForAWrongKeyAMissingObjectOrAStaleMD5()
        {
            client.CreateBucket("job-errors");
            string md5 = Upload("job-errors", "here.txt", "here");

            var wrongKey = new BaiduBCSClient(BcsServerFixture.AppKey, "wrong-secret");
            // The wrong secret changes the signature, so the server answers 403.
            Assert.Contains("403", AllMessages(Assert.Throws<InvalidOperationException>(() => wrongKey.GetBucketList())));
            Assert.Contains("404", AllMessages(Assert.Throws<InvalidOperationException>(() => Download("job-errors", "missing.txt"))));
            // An upload to a bucket that was never created is refused as not found.
            Assert.Contains("404", AllMessages(Assert.Throws<InvalidOperationException>(() => Upload("job-no-such-bucket", "a.txt", "a"))));
            var notModified = new StorageObjectDownloadRequest { BucketName = "job-errors", ObjectName = "here.txt", MD5Match = md5 };
            // An MD5Match equal to the stored MD5 gets a 304, which the test expects the client to
            // report as a failure.
            Assert.Contains("304", AllMessages(Assert.Throws<InvalidOperationException>(() => client.GetStorageObject(notModified))));
        }

        [Fact]
        public void InvalidRequests_AreRefusedBeforeAnyRequest()
        {
            // Each bad input is expected to fail inside the client, with the original error kept
            // as the inner exception.
            Assert.IsType<NullReferenceException>(Assert.Throws<InvalidOperationException>(() => client.CreateStorageObject(null)).InnerException);
            Assert.IsType<NullReferenceException>(Assert.Throws<InvalidOperationException>(() => client.CreateBucket(" ")).InnerException);
            Assert.IsType<NullReferenceException>(Assert.Throws<InvalidOperationException>(() => client.GetStorageObjectList(new StorageObjectCriteria())).InnerException);
            var noParts = new StorageObjectMergeRequest { BucketName = "b", ObjectName = "o", ObjectParts = new System.Collections.Generic.List<StorageObjectIdentity>() };
            // An empty part list gives an ArgumentException. Bucket b was never created, so an
            // answer from the server would have been a 404 instead.
            Assert.IsType<ArgumentException>(Assert.Throws<InvalidOperationException>(() => client.MergeObjectAsSuperStorageObject(noParts)).InnerException);
        }

        [Fact]
        public void CopyStorageObject_WithAStaleMD5IsRefusedAndMakesNothing()
        {
            client.CreateBucket("job-copy-stale");
            Upload("job-copy-stale", "source.txt", "text");

            var request = new StorageObjectCopyRequest { BucketName = "job-copy-stale", ObjectName = "source.txt", NewBucketName = "job-copy-stale", NewObjectName = "copy.txt", MD5MatchRequired = "0000" };

            // The server compares the copy-source tag with the source's MD5 and answers 412 before
            // writing anything.
            Assert.Contains("412", AllMessages(Assert.Throws<InvalidOperationException>(() => client.CopyStorageObject(request))));
            // Only the source is listed, so the refused copy created no object.
            Assert.Equal(new[] { "source.txt" }, ListNames("job-copy-stale"));
        }
    }
}
