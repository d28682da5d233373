/*
 * Data-contract models for listing a bucket's objects. StorageObjectCriteria holds the bucket,
 * start offset and limit of a listing. StorageObjectSummaryCollection extends it, so a listing
 * result carries those same keys next to its object_list entries and total_count.
 * StorageObjectSummary and StorageObjectMetaInfo extend StorageObjectIdentity with details for
 * each object.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace calnolix.BaiduBCS.SDK
{
	[DataContract]
	public class StorageObjectCriteria
	{
		[DataMember(Name = "bucket")]
		public string BucketName { get; set; }

		/// <summary>
		/// Nullable, so a caller can leave the start offset unset.
		/// </summary>
		[DataMember(Name = "start")]
		public int? Start { get; set; }

		/// <summary>
		/// Serialized as "limit"; nullable like Start.
		/// </summary>
		[DataMember(Name = "limit")]
		public int? Count { get; set; }
	}

	/// <summary>
	/// These members set no Name, so CRC32 and MD5 keep their property names as keys.
	/// </summary>
	[DataContract]
	public class StorageObjectMetaInfo : StorageObjectIdentity
	{
		/// <summary>
		/// 对象的CRC32编码。
		/// </summary>
		[DataMember]
		public string CRC32 { get; set; }
		/// <summary>
		/// 对象的MD5值。
		/// </summary>
		[DataMember]
		public string MD5 { get; set; }
	}

	[DataContract]
	public class StorageObjectSummaryCollection : StorageObjectCriteria
	{
		public StorageObjectSummaryCollection()
		{
			// Items starts as an empty list, so a collection built through this constructor can be
			// added to at once.
			Items = new List<StorageObjectSummary>();
		}

		[DataMember(Name = "object_list")]
		public List<StorageObjectSummary> Items { get; set; }

		[DataMember(Name = "total_count")]
		public long TotalCount { get; set; }
	}

	/// <summary>
	/// mdatetime is read through JavaScriptDateTimeConverter. Because it is nullable, it stays null
	/// when that key is absent.
	/// </summary>
	[DataContract]
	public class StorageObjectSummary : StorageObjectIdentity
	{
		/// <summary>
		/// 对象的版本号。
		/// </summary>
		[DataMember(Name = "version_key")]
		public string VersionKey { get; set; }

		/// <summary>
		/// 标识请求者的账户 ID。
		/// </summary>
		[DataMember(Name = "requester")]
		public string Requester { get; set; }

		/// <summary>
		/// 请求者的ip地址。
		/// </summary>
		[DataMember(Name = "request_ip")]
		public string RequesterIpAddress { get; set; }

		/// <summary>
		/// 对象的字节大小。
		/// </summary>
		[DataMember(Name = "size")]
		public long Size { get; set; }

		/// <summary>
		/// 对象所属的目录的路径。
		/// </summary>
		[DataMember(Name = "parent_dir")]
		public string ParentDirectory { get; set; }

		/// <summary>
		/// 确定 object 是否是目录的布尔值, 0 表示文件, 1 表示目录。
		/// </summary>
		[JsonConverter(typeof(BooleanConverter))]
		[DataMember(Name = "is_dir")]
		public bool IsDirectory { get; set; }

		/// <summary>
		/// 对象修改的时间戳。
		/// </summary>
		[JsonConverter(typeof(JavaScriptDateTimeConverter))]
		[DataMember(Name = "mdatetime")]
		public DateTime? LastUpdatedStamp { get; set; }
	}
}
