/*
 * Data contracts describe a stored object by bucket name, object name, MD5 and a superfile flag,
 * and extend that identity into merge, download and data request types. For a merge, ToJson()
 * builds the body from ObjectParts alone: each part becomes a url and etag pair under a numbered
 * key. The merge request's own bucket and object names are not written into that JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace calnolix.BaiduBCS.SDK
{
    [DataContract]
    public class StorageObjectIdentity : IBucketObject
    {
        [DataMember(Name="bucket")]
        public string BucketName { get; set; }

        [DataMember(Name = "object")]
        public string ObjectName { get; set; }

        /// <summary>
        /// Read as text through BooleanConverter, so "1" also means true.
        /// </summary>
        [DataMember(Name = "superfile")]
        [JsonConverter(typeof(BooleanConverter))]
        public bool IsSuperFile { get; set; }

        [DataMember]
        public string MD5 { get; set; }
    }

    [DataContract]
    public class StorageObjectMergeRequest : StorageObjectIdentity
    {
        [DataMember]
        public List<StorageObjectIdentity> ObjectParts { get; set; }

        /// <summary>
        /// Builds a new JObject on each call; when ObjectParts is null, the list overload returns
        /// null for object_list.
        /// </summary>
        public JObject ToJson()
        {
            var jsObject = new JObject();
            // Shape is {"object_list": {"part_0": {...}, "part_1": {...}}}.
            jsObject.Add("object_list", this.ToJson(this.ObjectParts));
            return jsObject;
        }

        protected JObject ToJson(StorageObjectIdentity objectIdentity)
        {
            if (objectIdentity != null)
            {
                var jsPart = new JObject();
                jsPart.Add("url", string.Format("bs://{0}/{1}", objectIdentity.BucketName, objectIdentity.ObjectName).ToLowerInvariant());
                // The part's MD5 is sent as its etag.
                jsPart.Add("etag", objectIdentity.MD5);
                return jsPart;
            }

            return null;
        }

        protected JObject ToJson(List<StorageObjectIdentity> objectIdentityCollection)
        {
            if (objectIdentityCollection != null)
            {
                var jsParts = new JObject();
                int partIndex = 0;
                // A null item still takes an index, because the single-part overload returns null
                // for it and partIndex advances either way.
                foreach (var item in objectIdentityCollection)
                {
                    // Keys count up from 0 in list order, so list order sets part order.
                    jsParts.Add("part_" + partIndex.ToString(), this.ToJson(item));
                    partIndex++;
                }

                return jsParts;
            }

            return null;
        }
    }

    [DataContract]
    public class StorageObjectDownloadRequest : StorageObjectIdentity
    {
        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string MD5Match { get; set; }

        [DataMember]
        public string DataRange { get; set; }

        [DataMember]
        public string DownloadFileName { get; set; }

        [DataMember]
        public string ContentType { get; set; }

        [DataMember]
        public DateTime? ExpiredStamp { get; set; }
    }

    [DataContract]
    public class StorageObjectData : StorageObjectIdentity
    {
        [DataMember]
        public string MD5 { get; set; }

        [DataMember]
        public byte[] Bytes { get; set; }
    }
}
