using System;
using System.Runtime.Serialization;

namespace calnolix.BaiduBCS.SDK
{
	/// <summary>
	/// Upload request; its optional members stay null, or false for UseMD5AsFileName, when not set,
	/// and Bytes holds the whole payload in memory.
	/// </summary>
	[DataContract]
	public class StorageObjectUploadRequest : StorageObjectIdentity, IBucketObject
	{
		/// <summary>
		/// 可选，设定Object的CacheControl。
		/// </summary>
		[DataMember]
		public string CacheControl { get; set; }
		/// <summary>
		/// 可选，设定Object下载时的名称。
		/// </summary>
		[DataMember]
		public string DownloadFileName { get; set; }
		/// <summary>
		/// 可选，设定Object的ContentType(http标准定义，不定义的情况下，创建到BCS后，下载时默认为application/octet-stream)。
		/// </summary>
		[DataMember]
		public string ContentType { get; set; }
		/// <summary>
		/// 可选，文件过期时间，只能是绝对时间比如: Mon, 31 Oct 2011 09:32:09 GMT。如果过期，这个文件会被bcs删除。
		/// </summary>
		[DataMember]
		public DateTime? ExpiredStamp { get; set; }
		/// <summary>
		/// 可选，创建BOS object时可以指定object的权限。当没有指定时，默认的访问权限是private。
		/// </summary>
		[DataMember]
		public StorageObjectPermission Permission { get; set; }
		/// <summary>
		/// 是否使用文件的MD5值来命名文件名。
		/// </summary>
		[DataMember]
		public bool UseMD5AsFileName { get; set; }
		/// <summary>
		/// 文件的二进制数据。
		/// </summary>
		[DataMember]
		public byte[] Bytes { get; set; }
	}
}
