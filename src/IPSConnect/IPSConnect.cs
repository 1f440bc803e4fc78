/*
 * Data contracts for JSON messages exchanged with an IPS Connect login service: login, cookie
 * validation and logout requests, with matching response types. Each request sets its fixed "act"
 * value in its constructor and can also render itself as an ampersand-joined key=value string
 * through ToString. The Ext response subclasses add two extra boolean keys to the base responses.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace CalmeFen.IPSConnect
{
	/// <summary>
	/// Gives the "SUCCESS" literal a single named place.
	/// </summary>
	public sealed class STATUS
	{
		public const String SUCCESS = "SUCCESS";
	}

	#region Login Request

	[DataContract]
	public class LoginRequest
	{
		/// <summary>
		/// DataContractSerializer does not run constructors, so a deserialized request takes Action
		/// from the data, not from this assignment.
		/// </summary>
		public LoginRequest()
		{
			Action = "login";
		}

		public override String ToString()
		{
			// Values are joined exactly as stored, so any escaping must be done before they are
			// set, and a null property gives an empty value. For example, IDType "email", ID "a"
			// and PasswordMD5 "x" give "act=login&idType=email&id=a&password=x".
			return "act=" + Action + 
				"&idType=" + IDType + 
				"&id=" + ID + 
				"&password=" + PasswordMD5;
		}

		/// <summary>
		/// The private setter keeps callers from changing the action that the constructor fixed.
		/// </summary>
		[DataMember(Name = "act")]
		public String Action
		{
			get;
			private set;
		}

		[DataMember(Name = "idType")]
		public String IDType
		{
			get;
			set;
		}

		[DataMember(Name = "id")]
		public String ID
		{
			get;
			set;
		}

		[DataMember(Name = "password")]
		public String PasswordMD5
		{
			get;
			set;
		}
	}

	#endregion

	#region Login Response

	[DataContract]
	public class LoginResponse
	{
		[DataMember(Name = "connect_status")]
		public String Status
		{
			get;
			set;
		}

		/// <summary>
		/// Declared as Int32, so the JSON value under connect_id must be a number.
		/// </summary>
		[DataMember(Name = "connect_id")]
		public Int32 ID
		{
			get;
			set;
		}

		[DataMember(Name = "connect_username")]
		public String Username
		{
			get;
			set;
		}

		[DataMember(Name = "connect_displayname")]
		public String DisplayName
		{
			get;
			set;
		}

		[DataMember(Name = "connect_email")]
		public String Email
		{
			get;
			set;
		}

		[DataMember(Name = "connect_unlock")]
		public String Unlock
		{
			get;
			set;
		}

		[DataMember(Name = "connect_revalidate_url")]
		public String RevalidateURL
		{
			get;
			set;
		}
	}

	/// <summary>
	/// Adds the two beldevia_ keys on top of the shared connect_ fields; a missing boolean key
	/// deserializes as false.
	/// </summary>
	[DataContract]
	public class LoginResponseExt : LoginResponse
	{
		[DataMember(Name = "beldevia_isTester")]
		public Boolean IsTester
		{
			get;
			set;
		}

		[DataMember(Name = "beldevia_isStaff")]
		public Boolean IsStaff
		{
			get;
			set;
		}
	}

	#endregion

	#region Validate Login Request

	/// <summary>
	/// Carries cookie data in "data" under the action "cookies".
	/// </summary>
	[DataContract]
	public class ValidateLoginRequest
	{
		public ValidateLoginRequest()
		{
			Action = "cookies";
		}

		public override String ToString()
		{
			return "act=" + Action + 
				"&data=" + CookieData;
		}

		[DataMember(Name = "act")]
		public String Action
		{
			get;
			private set;
		}

		[DataMember(Name = "data")]
		public String CookieData
		{
			get;
			set;
		}
	}

	#endregion

	#region Validate Login Response

	/// <summary>
	/// Repeats the connect_ fields of LoginResponse except connect_unlock, and does not derive from
	/// it, so changes to one type are not picked up by the other.
	/// </summary>
	[DataContract]
	public class ValidateLoginResponse
	{
		[DataMember(Name = "connect_status")]
		public String Status
		{
			get;
			set;
		}

		[DataMember(Name = "connect_id")]
		public Int32 ID
		{
			get;
			set;
		}

		[DataMember(Name = "connect_username")]
		public String Username
		{
			get;
			set;
		}

		[DataMember(Name = "connect_displayname")]
		public String DisplayName
		{
			get;
			set;
		}

		[DataMember(Name = "connect_email")]
		public String Email
		{
			get;
			set;
		}

		[DataMember(Name = "connect_revalidate_url")]
		public String RevalidateURL
		{
			get;
			set;
		}
	}

	[DataContract]
	public class ValidateLoginResponseExt : ValidateLoginResponse
	{
		[DataMember(Name = "beldevia_isTester")]
		public Boolean IsTester
		{
			get;
			set;
		}

		[DataMember(Name = "beldevia_isStaff")]
		public Boolean IsStaff
		{
			get;
			set;
		}
	}

	#endregion

	#region Logout Request

	[DataContract]
	public class LogoutRequest
	{
		public LogoutRequest()
		{
			Action = "logout";
		}

		public override String ToString()
		{
			// ID is an Int32, so an unset ID is written as "id=0", while unset strings are written
			// as empty values.
			return "act=" + Action +
				"&id=" + ID +
				"&key=" + Key +
				"&redirect=" + Redirect +
				"&redirectHash=" + RedirectHash;
		}

		[DataMember(Name = "act")]
		public String Action
		{
			get;
			private set;
		}

		[DataMember(Name = "id")]
		public Int32 ID
		{
			get;
			set;
		}

		[DataMember(Name = "key")]
		public String Key
		{
			get;
			set;
		}

		[DataMember(Name = "redirect")]
		public String Redirect
		{
			get;
			set;
		}

		[DataMember(Name = "redirectHash")]
		public String RedirectHash
		{
			get;
			set;
		}
	}

	#endregion
}
