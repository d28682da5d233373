using System;
using System.Runtime.Serialization;

namespace calnolix.BaiduBCS.SDK
{
	#region Bucket

	/// <summary>
	/// CreatedStamp is non-nullable, so a missing "cdatetime" deserializes to DateTime.MinValue;
	/// Status is an unmapped integer taken as the service sends it.
	/// </summary>
	[DataContract]
	public class Bucket
	{
		/// <summary>
		/// Bucket的名称。
		/// </summary>
		[DataMember(Name = "bucket_name")]
		public string Name { get; set; }
		/// <summary>
		/// Bucket的状态。
		/// </summary>
		[DataMember(Name = "status")]
		public int Status { get; set; }
		/// <summary>
		/// Bucket的创建时间,此处为国际标准时间CMT。
		/// </summary>
		[DataMember(Name = "cdatetime")]
		public DateTime CreatedStamp { get; set; }
		/// <summary>
		/// Bucket的已使用空间。
		/// </summary>
		[DataMember(Name = "used_capacity")]
		public long UsedCapacity { get; set; }
		/// <summary>
		/// Bucket的总空间。
		/// </summary>
		[DataMember(Name = "total_capacity")]
		public long TotalCapacity { get; set; }
		/// <summary>
		/// Bucket的区域。
		/// </summary>
		[DataMember(Name = "region")]
		public string Region { get; set; }
	}

	#endregion
}
