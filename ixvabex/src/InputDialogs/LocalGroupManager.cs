using ixvabex.Common;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Security.Principal;

namespace InputDialogs
{
	internal class LocalGroupManager : IDisposable
	{
		private readonly Logger logger;
		/// <summary>
		/// Machine-scoped context owned by this instance; principals returned here are bound to it,
		/// so use them before Dispose.
		/// </summary>
		private readonly PrincipalContext context;
		public const string RemoteDesktopUsersSid = "S-1-5-32-555";
		public LocalGroupManager (Logger logger) {

			this.logger = logger;
			context = new PrincipalContext(ContextType.Machine);
		}
		public UserPrincipal FindUser (string userName) {
			if (userName.IsNullOrEmpty()) {
				throw new ArgumentException(Localization.StringTable.GetText098());
			}
			// Yields null when no such account exists.
			return UserPrincipal.FindByIdentity(context, userName);
		}
		public UserPrincipal CreateUser (string userName, string password) {
			if (userName.IsNullOrEmpty()) {
				throw new ArgumentException(Localization.StringTable.GetText098());
			}
			if (password.IsNullOrEmpty()) {
				throw new ArgumentNullException(Localization.StringTable.GetText099());
			}
			UserPrincipal user = new UserPrincipal(context) {
				Name = userName,
				PasswordNeverExpires = true,
				UserCannotChangePassword = false,
				Enabled = true
			};
			user.SetPassword(password);
			user.Save();
			logger.Log(Localization.StringTable.GetText100() + userName + Localization.StringTable.GetText101(), Logger.StateKind.Info, true);
			return user;
		}
		public void AddUserToGroup (UserPrincipal user) {
			if (user == null) {
				throw new ArgumentNullException(Localization.StringTable.GetText102());
			}
			using (GroupPrincipal group = GetLocalGroup()) {
				// Skipping existing members makes the call repeatable; an existing member is only
				// logged, not re-added.
				if (!group.Members.Contains(user)) {
					group.Members.Add(user);
					group.Save();
					logger.Log(Localization.StringTable.GetText100() + user.Name + Localization.StringTable.GetText103() + group.Name + Localization.StringTable.GetText104(), Logger.StateKind.Info, true);
					return;
				}
				logger.Log(Localization.StringTable.GetText100() + user.Name + Localization.StringTable.GetText105() + group.Name + Localization.StringTable.GetText106(), Logger.StateKind.Info, true);
			}
		}
		public IEnumerable<string> GetGroupMemberNames () {
			// Deferred query: the group is fetched only when the result is enumerated, so
			// enumerate before disposing.
			return from member in GetLocalGroup().Members
				   select member.Name;
		}
		public GroupPrincipal GetLocalGroup () {
			// Looking the group up by SID means the match does not depend on the group's localized
			// display name.
			SecurityIdentifier securityIdentifier = new SecurityIdentifier(Localization.StringTable.GetText107());
			return GroupPrincipal.FindByIdentity(context, IdentityType.Sid, securityIdentifier.Value) ?? throw new Exception(Localization.StringTable.GetText108());
		}
		public void Dispose () {
			context?.Dispose();
		}
	}
}
