using System.Runtime.Serialization;

namespace calnolix.BaiduBCS.SDK
{
	/// <summary>
	/// Shared by copy and upload requests so code can address the source object by bucket and name
	/// alone.
	/// </summary>
	public interface IBucketObject
	{
		string BucketName { get; set; }
		string ObjectName { get; set; }
	}

	/// <summary>
	/// Values serialize as the EnumMember strings, not the member names; Private is zero and so is
	/// the default of an unset field.
	/// </summary>
	[DataContract]
	public enum StorageObjectPermission
	{
		/// <summary>
		/// Private permission allows the owner and delegated users to READ and WRITE.
		/// </summary>
		[EnumMember(Value = "private")]
		Private,

		/// <summary>
		/// Public-read permission allows anyone in the world to access the BOS object.
		/// </summary>
		[EnumMember(Value = "public-read")]
		PublicRead,

		/// <summary>
		/// Public-write permission allows anyone in the world to access the BOS object.
		/// </summary>
		[EnumMember(Value = "public-write")]
		PublicWrite,

		/// <summary>
		/// Allows anyone in the world to access the BOS object.
		/// </summary>
		[EnumMember(Value = "public-read-write")]
		PublicReadAndWrite,

		/// <summary>
		/// 可以获取ACL
		/// </summary>
		[EnumMember(Value = "public-control")]
		PublicControl
	}
}
