/*
 * Request model for copying one object. The source is named by BucketName and ObjectName from
 * IBucketObject, and the target by NewBucketName and NewObjectName, with an optional MD5 that the
 * source must match.
 */
using System.Runtime.Serialization;
namespace calnolix.BaiduBCS.SDK
{
	#region StorageObjectCopyRequest

	/// <summary>
	/// No DataMember here sets a Name, so every member is serialized under its property name.
	/// </summary>
	[DataContract]
	public class StorageObjectCopyRequest : IBucketObject
	{
		/// <summary>
		/// 原始Object所属的Bucket名称。
		/// </summary>
		[DataMember]
		public string BucketName { get; set; }
		/// <summary>
		/// 原始Object于Bucket中的名称(从根路径开始的完整路径，作为唯一键，不含Bucket名称 例如：/log/url.log）。
		/// </summary>
		[DataMember]
		public string ObjectName { get; set; }
		/// <summary>
		/// 目的Object所属的Bucket名称。
		/// </summary>
		[DataMember]
		public string NewBucketName { get; set; }
		/// <summary>
		/// 目的Object于Bucket中的名称(从根路径开始的完整路径，作为唯一键，不含Bucket名称例如：/log/url.log）。
		/// </summary>
		[DataMember]
		public string NewObjectName { get; set; }
		/// <summary>
		/// 可选，如果不为空时，MD5必须跟源对象的MD5一致，否则返回非200状态。
		/// </summary>
		[DataMember]
		public string MD5MatchRequired { get; set; }
	}

	#endregion
}
