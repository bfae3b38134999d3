/*
 * Checks ApiState's rules without any network calls. A token gets one "BEARER " prefix and expires
 * after ten days. The state counts as initialized only after SetInitialized. An update is needed
 * only when UpdateVersion is newer than CurrentVersion. Blank account names and empty lists do not
 * count as accounts.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace Aldevex.Sdk.Tests {
	public class ApiStateTests {
		[Fact]
		public void TokenGetsPrefixOnceAndCountsForTenDays() {
			var state = new ApiState();
			Assert.False(state.IsAuthenticated());
			// A null date still counts as authenticated.
			state.SetAuthenticationToken("abc", null);
			Assert.Equal("BEARER abc", state.AuthenticationHeader);
			Assert.True(state.IsAuthenticated());
			// A null token leaves the header as it was. The 20-day-old date does not end the
			// sign-in either, so with a null token the date is not taken.
			state.SetAuthenticationToken(null, DateTime.Now.AddDays(-20));
			Assert.Equal("BEARER abc", state.AuthenticationHeader);
			Assert.True(state.IsAuthenticated());
			// A token that already carries the prefix is not prefixed again. At 11 days old it is
			// past the ten-day limit, so IsAuthenticated turns false.
			state.SetAuthenticationToken("BEARER def", DateTime.Now.AddDays(-11));
			Assert.Equal("BEARER def", state.AuthenticationHeader);
			Assert.False(state.IsAuthenticated());
		}

		[Fact]
		public void IsInitializedOnlyAfterSetInitialized() {
			var state = new ApiState();
			Assert.False(state.IsInitialized());
			state.SetInitialized();
			Assert.True(state.IsInitialized());
		}

		[Fact]
		public void NeedUpdatesOnlyWithANewerUpdateVersion() {
			var state = new ApiState();
			Assert.False(state.NeedUpdates());
			state.UpdateVersion = state.CurrentVersion;
			// An UpdateVersion equal to CurrentVersion needs no update. Each of the two later
			// values must count as newer.
			Assert.False(state.NeedUpdates());
			state.UpdateVersion = "0.2.0";
			Assert.True(state.NeedUpdates());
			state.UpdateVersion = "0.1.10";
			Assert.True(state.NeedUpdates());
		}

		[Fact]
		public void HasAccountAndHasAccountsAreFalseOnEmptyInput() {
			// An account of a single space counts as no account, and an empty list counts as no
			// accounts, just as null does.
			var state = new ApiState { Account = " ", Accounts = new List<string>() };
			Assert.False(state.HasAccount());
			Assert.False(state.HasAccounts());
			state.Accounts = null;
			Assert.False(state.HasAccounts());
			state.Account = "a";
			state.Accounts = new List<string> { "a" };
			Assert.True(state.HasAccount());
			Assert.True(state.HasAccounts());
		}
	}
}
