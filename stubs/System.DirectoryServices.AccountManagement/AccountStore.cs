// Stand-in for System.DirectoryServices.AccountManagement (Windows' local account store), which
// Mono does not have. Only the members that LocalGroupManager calls are here. Accounts and groups
// are kept in a text file: the path in the environment variable LOCAL_ACCOUNTS_FILE, or
// accounts.txt under the user's application data. Passwords are kept as salted PBKDF2 hashes.
// A line of the file is one of:
//   user<TAB>name<TAB>enabled<TAB>password never expires<TAB>cannot change password<TAB>salt<TAB>hash
//   group<TAB>sid<TAB>name<TAB>member,member,...
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine,
    }

    public enum IdentityType
    {
        Sid,
    }

    public class PrincipalContext : IDisposable
    {
        public PrincipalContext(ContextType contextType)
        {
            var path = Environment.GetEnvironmentVariable("LOCAL_ACCOUNTS_FILE");
            StorePath = string.IsNullOrEmpty(path)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LocalAccounts", "accounts.txt")
                : path;
        }

        internal string StorePath { get; private set; }

        internal List<string[]> ReadRecords()
        {
            if (!File.Exists(StorePath)) return new List<string[]>();
            return File.ReadAllLines(StorePath).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToList();
        }

        /// <summary>
        /// Replaces the record of that kind whose key (second field) matches, or adds it.
        /// </summary>
        internal void WriteRecord(string[] record)
        {
            var records = ReadRecords();
            int index = records.FindIndex(r => r[0] == record[0] && SameName(r[1], record[1]));
            if (index >= 0) records[index] = record;
            else records.Add(record);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(StorePath)));
            File.WriteAllLines(StorePath, records.Select(r => string.Join("\t", r)));
        }

        internal static bool SameName(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        protected Principal(PrincipalContext context)
        {
            Context = context;
        }

        internal PrincipalContext Context { get; private set; }

        public string Name { get; set; }

        public abstract void Save();

        /// <summary>
        /// The file-backed store holds no handle per principal, so there is nothing to release.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class UserPrincipal : Principal
    {
        private string salt;
        private string hash;
        private bool stored;

        public UserPrincipal(PrincipalContext context)
            : base(context)
        {
        }

        public bool PasswordNeverExpires { get; set; }
        public bool UserCannotChangePassword { get; set; }
        public bool? Enabled { get; set; }

        /// <summary>
        /// Null when the store has no account of that name.
        /// </summary>
        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            var r = context.ReadRecords().FirstOrDefault(x => x[0] == "user" && PrincipalContext.SameName(x[1], identityValue));
            if (r == null) return null;
            return new UserPrincipal(context)
            {
                Name = r[1], Enabled = r[2] == "1", PasswordNeverExpires = r[3] == "1", UserCannotChangePassword = r[4] == "1",
                salt = r[5], hash = r[6], stored = true,
            };
        }

        public void SetPassword(string newPassword)
        {
            var saltBytes = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(saltBytes);
            salt = Convert.ToBase64String(saltBytes);
            hash = Hash(newPassword, saltBytes);
        }

        /// <summary>
        /// A new account whose name is taken already is refused.
        /// </summary>
        public override void Save()
        {
            if (string.IsNullOrEmpty(Name)) throw new InvalidOperationException("The account has no name.");
            if (!stored && FindByIdentity(Context, Name) != null) throw new InvalidOperationException("The account " + Name + " exists already.");
            Context.WriteRecord(new[] { "user", Name, Flag(Enabled == true), Flag(PasswordNeverExpires), Flag(UserCannotChangePassword), salt ?? "", hash ?? "" });
            stored = true;
        }

        internal static string Hash(string password, byte[] salt)
        {
            using (var kdf = new Rfc2898DeriveBytes(password, salt, 10000))
                return Convert.ToBase64String(kdf.GetBytes(32));
        }

        private static string Flag(bool value)
        {
            return value ? "1" : "0";
        }
    }

    public class GroupPrincipal : Principal
    {
        private string sid;

        private GroupPrincipal(PrincipalContext context)
            : base(context)
        {
        }

        public PrincipalCollection Members { get; private set; }

        /// <summary>
        /// Null when the store has no group with that SID.
        /// </summary>
        public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
        {
            var r = context.ReadRecords().FirstOrDefault(x => x[0] == "group" && PrincipalContext.SameName(x[1], identityValue));
            if (r == null) return null;
            var members = r.Length > 3 ? r[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
            return new GroupPrincipal(context) { sid = r[1], Name = r[2], Members = new PrincipalCollection(context, members) };
        }

        public override void Save()
        {
            Context.WriteRecord(new[] { "group", sid, Name, string.Join(",", Members.Names) });
        }
    }

    public class PrincipalCollection : IEnumerable<Principal>
    {
        private readonly PrincipalContext context;

        internal PrincipalCollection(PrincipalContext context, IEnumerable<string> names)
        {
            this.context = context;
            Names = new List<string>(names);
        }

        internal List<string> Names { get; private set; }

        public bool Contains(Principal principal)
        {
            return Names.Any(n => PrincipalContext.SameName(n, principal.Name));
        }

        public void Add(Principal principal)
        {
            Names.Add(principal.Name);
        }

        public IEnumerator<Principal> GetEnumerator()
        {
            return Names.Select(n => (Principal)new UserPrincipal(context) { Name = n }).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
