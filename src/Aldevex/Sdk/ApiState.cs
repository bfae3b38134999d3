/*
 * Holds one client session's state: credentials, a bearer header with its refresh time, an
 * initialization flag, version data, account and container lists, credits, and tagging toggles.
 * SetAuthenticationToken feeds IsAuthenticated, which accepts the header for 10 days.
 * SetInitialized must run before IsInitialized returns true, and that lasts 20 minutes.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Aldevex.Sdk {
	public class ApiState {
		public string UserName { get; set; }
		public string Password { get; set; }
		public string AuthenticationHeader { get; set; }

		/// <summary>
		/// A null token leaves the current header and refresh time unchanged; the "BEARER " check
		/// is case-sensitive.
		/// </summary>
		public void SetAuthenticationToken(string token, DateTime? createdDate) {
			if (token == null)
				return;
			AuthenticationHeader = token.StartsWith("BEARER ") ? token : "BEARER " + token;
			// Without a creation time, the token counts as refreshed now.
			AuthenticationHeaderLastRefresh = createdDate ?? DateTime.Now;
		}

		public string CurrentVersion { get; set; } = "0.1.5-beta";

		public DateTime AuthenticationHeaderLastRefresh { get; set; } = DateTime.MinValue;

		private DateTime _initLastRefresh = DateTime.MinValue;
		private bool _needInitRefresh = true;

		/// <summary>
		/// True only after SetInitialized and for 20 minutes after; set at 10:00, it holds through
		/// 10:20 inclusive.
		/// </summary>
		public bool IsInitialized() {
			return _initLastRefresh.AddMinutes(20) >= DateTime.Now && _needInitRefresh == false;
		}

		public void SetInitialized() {
			_initLastRefresh = DateTime.Now;
			_needInitRefresh = false;
		}

		/// <summary>
		/// The MinValue default keeps this false until a token is set, even if the header is
		/// assigned directly.
		/// </summary>
		public bool IsAuthenticated() {
			return AuthenticationHeader != null && AuthenticationHeaderLastRefresh.AddDays(10) > DateTime.Now;
		}

		public bool NeedUpdates() {
			// Versions are compared by their numbers, and as plain strings only where those are equal
			// (a suffix such as "-beta"); nothing is reported until UpdateVersion is set.
			if (UpdateVersion == null)
				return false;
			// Only the part before the first hyphen is parsed, and the Version constructor throws
			// unless it is dotted numbers; "0.1.5-beta" against "0.2.0" gives 0.1.5 < 0.2.0, so an
			// update is needed.
			var current = new Version(CurrentVersion.Split('-')[0]);
			var update = new Version(UpdateVersion.Split('-')[0]);
			return current != update ? current < update : string.Compare(CurrentVersion, UpdateVersion) < 0;
		}

		public string Account { get; set; }
		public bool IsRefreshingContainers { get; set; }
		public string UpdateVersion { get; set; }
		public bool IsCreatingAccount { get; set; }
		public string CreateAccount { get; set; }
		public string CreateUserName { get; set; }
		public string CreatePassword { get; set; }

		public List<string> Accounts { get; set; }

		/// <summary>
		/// Starts as an empty array, not null.
		/// </summary>
		public JArray Containers { get; set; } = new JArray();
		public Dictionary<string, List<string>> ContainersWithRatings { get; set; }

		public bool RatingsUpdated { get; set; }

		public JObject CreditsInfo { get; set; }

		public bool CopyProofingToClipboard { get; set; } = true;
		public bool CopyProofingToFile { get; set; } = true;
		public bool CreditsUpdated { get; set; }
		public string TaggingOption { get; set; } = "Green";

		public bool General { get; set; }
		public bool Face { get; set; }
		public bool Adult { get; set; }
		public bool Describe { get; set; }
		public bool Celebrity { get; set; }
		public bool Landmark { get; set; }
		public bool Wedding { get; set; }
		public bool Food { get; set; }
		public bool Travel { get; set; }
		public bool Apparel { get; set; }
		public bool Texture { get; set; }

		public bool HasAccount() {
			// An account made only of whitespace counts as none.
			return !string.IsNullOrWhiteSpace(Account);
		}

		public bool HasAccounts() {
			return Accounts != null && Accounts.Count > 0;
		}
	}
}
