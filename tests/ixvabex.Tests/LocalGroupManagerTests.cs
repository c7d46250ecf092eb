/*
 * Checks, against a throwaway accounts store set up by AccountsFile, that LocalGroupManager
 * rejects empty or null input with argument exceptions and that a rejected create leaves no
 * account behind.
 */
using System;
using System.IO;
using InputDialogs;
using ixvabex.Common;
using Xunit;

namespace ixvabex.Tests
{
    public class LocalGroupManagerTests
    {
        [Fact]
        public void RefusesEmptyNamesPasswordsAndUsers()
        {
            using (new AccountsFile())
            using (var manager = new LocalGroupManager(new Logger(Path.Combine(Path.GetTempPath(), "ixvabex-tests.log"))))
            {
                Assert.Throws<ArgumentException>(() => manager.FindUser(""));
                // Assert.Throws matches the exact type, so a null name must give ArgumentException
                // while an empty password must give ArgumentNullException.
                Assert.Throws<ArgumentException>(() => manager.CreateUser(null, "pw"));
                Assert.Throws<ArgumentNullException>(() => manager.CreateUser("bob", ""));
                Assert.Throws<ArgumentNullException>(() => manager.AddUserToGroup(null));
                // The refused create must not have stored the account.
                Assert.Null(manager.FindUser("bob"));
            }
        }
    }
}
