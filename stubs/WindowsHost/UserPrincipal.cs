// Stand-in for System.DirectoryServices.AccountManagement.UserPrincipal, the Windows account
// directory, which Mono lacks: the current user is Environment.UserName with one fixed
// local-account SID. Compiled in only where the build is not on Windows.
using System;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
    public class UserPrincipal
    {
        private const string LocalAccountSid = "S-1-5-21-1000000000-1000000000-1000000000-1001";

        private UserPrincipal()
        {
        }

        public static UserPrincipal Current
        {
            get { return new UserPrincipal(); }
        }

        public SecurityIdentifier Sid
        {
            get { return new SecurityIdentifier(LocalAccountSid); }
        }

        public override string ToString()
        {
            return Environment.UserName;
        }
    }
}
