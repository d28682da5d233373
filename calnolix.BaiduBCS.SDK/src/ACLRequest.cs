/*
 * Data-contract payload pairing a bucket name, serialized as "bucket", with a permission value.
 */
using System.Runtime.Serialization;

namespace calnolix.BaiduBCS.SDK
{
    [DataContract]
    public class ACLRequest
    {
        [DataMember(Name="bucket")]
        public string BucketName { get; set; }

        [DataMember]
        public StorageObjectPermission Permission { get; set; }
    }
}
