/*
 * Runs one round trip against the BCS storage service, using the application key and secret key
 * given on the command line. It creates a bucket, uploads a short UTF-8 text object, lists the
 * bucket and prints each object's name and size. It then downloads the object and prints its text,
 * and finally deletes the object and then the bucket. Every step reuses the bucket and object
 * names held in one identity, so each call finds what the call before it made.
 */
using System;
using System.Text;
using calnolix.BaiduBCS.SDK;

namespace calnolix.BaiduBCS.SDK.Example
{
    /// <summary>
    /// Usage: http_proxy=http://127.0.0.1:PORT mono calnolix.BaiduBCS.SDK.Example.exe APPKEY SECRETKEY
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var client = new BaiduBCSClient(args[0], args[1]);
            var identity = new StorageObjectIdentity { BucketName = "example-bucket", ObjectName = "hello.txt" };

            client.CreateBucket(identity.BucketName);
            Console.WriteLine("Created bucket " + identity.BucketName);

            // The returned string is the MD5 of the uploaded bytes, which the tests compare as
            // lowercase hexadecimal.
            string md5 = client.CreateStorageObject(new StorageObjectUploadRequest { BucketName = identity.BucketName, ObjectName = identity.ObjectName, ContentType = "text/plain", Bytes = Encoding.UTF8.GetBytes("Hello from the example") });
            Console.WriteLine("Uploaded " + identity.ObjectName + ", MD5 " + md5);

            foreach (var item in client.GetStorageObjectList(new StorageObjectCriteria { BucketName = identity.BucketName }).Items)
            {
                Console.WriteLine("Listed " + item.ObjectName + " (" + item.Size + " bytes)");
            }

            var data = client.GetStorageObject(new StorageObjectDownloadRequest { BucketName = identity.BucketName, ObjectName = identity.ObjectName });
            Console.WriteLine("Downloaded: " + Encoding.UTF8.GetString(data.Bytes));

            client.DeleteStorageObject(identity);
            Console.WriteLine("Deleted " + identity.ObjectName);

            client.DeleteBucket(identity.BucketName);
            Console.WriteLine("Deleted bucket " + identity.BucketName);
        }
    }
}
