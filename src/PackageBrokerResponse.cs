/*
 * Data contract for a JSON reply from a package broker: a numeric success flag, a download key, a
 * mirror URL and a package type, plus an optional package held as base64 text with a SHA-256
 * checksum.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace CalmeFen
{
	[DataContract]
	public class PackageBrokerResponse
	{
		[DataMember(Name = "success")]
		public Int32 Success
		{
			get;
			set;
		}

		[DataMember(Name = "downloadkey")]
		public String DownloadKey
		{
			get;
			set;
		}

		[DataMember(Name = "mirror")]
		public String MirrorURL
		{
			get;
			set;
		}

		[DataMember(Name = "type")]
		public String PackageType
		{
			get;
			set;
		}

		// base64 encoded data
		[DataMember(Name = "package")]
		public String Package
		{
			get;
			set;
		}

		// SHA256 checksum
		[DataMember(Name = "packagechecksum")]
		public String PackageChecksum
		{
			get;
			set;
		}
	}
}
