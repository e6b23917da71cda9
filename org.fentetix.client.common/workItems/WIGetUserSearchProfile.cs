using System;
using System.Net;
using System.Xml.Serialization;
using org.fentetix.lorretix.dwm;

namespace org.fentetix.client.common.workItems
{
	/// <summary>A user's profile as the user-search service returns it.</summary>
	[XmlRoot("profile")]
	public class UserProfile
	{
		[XmlElement("user")]
		public UserInfo user = new UserInfo();
	}

	public class UserInfo
	{
		public string userName = string.Empty;
		public string firstName = string.Empty;
		public string lastName = string.Empty;
	}

	/// <summary>The result of WIGetUserSearchProfile.</summary>
	public class ProfileWrapper
	{
		public ProfileWrapper(UserProfile profile)
		{
			Profile = profile;
		}

		public readonly UserProfile Profile;
	}

	/// <summary>
	/// Fetches a user's profile from the user-search web service, which the appSettings entry
	/// userSearchServiceUrl names: GET {url}/{user}.xml. The result is a ProfileWrapper.
	/// </summary>
	public class WIGetUserSearchProfile : WorkItem
	{
		private readonly string myUser, myFilter;

		public WIGetUserSearchProfile(string user, string filter, int priority, int maxRetries, int retryInterval)
			: base((uint)priority, (uint)maxRetries, (uint)retryInterval)
		{
			myUser = user;
			myFilter = filter;
		}

		protected override object ExecWorkItem()
		{
			string service = System.Configuration.ConfigurationManager.AppSettings["userSearchServiceUrl"];
			if (string.IsNullOrEmpty(service))
				throw new InvalidOperationException("No user-search service is configured (userSearchServiceUrl).");
			WebRequest request = WebRequest.Create(service.TrimEnd('/') + "/" + Uri.EscapeDataString(myUser) + ".xml");
			using (WebResponse response = request.GetResponse())
				return new ProfileWrapper((UserProfile)new XmlSerializer(typeof(UserProfile)).Deserialize(response.GetResponseStream()));
		}
	}
}
