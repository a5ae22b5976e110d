// Stand-in for System.DirectoryServices.AccountManagement, which Mono doesn't ship: the account store it
// asks is part of Windows. Only the types and members the pairing app calls; the machine context
// answers that the store isn't available on this system, which the app treats as "no warning".
using System.Collections.Generic;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement;

public enum ContextType { Machine, Domain, ApplicationDirectory }

public enum IdentityType { SamAccountName, Name, UserPrincipalName, DistinguishedName, Sid, Guid }

public sealed class PrincipalContext : IDisposable
{
    public PrincipalContext(ContextType contextType) =>
        throw new PlatformNotSupportedException($"The {contextType} account store isn't available on this system.");

    public void Dispose() { }
}

public abstract class Principal : IDisposable
{
    public SecurityIdentifier? Sid { get; protected set; }

    public void Dispose() { }
}

public sealed class UserPrincipal(PrincipalContext context) : Principal
{
    public PrincipalContext Context { get; } = context;
    public bool? Enabled { get; set; }
}

public sealed class GroupPrincipal : Principal
{
    private GroupPrincipal() { }

    public static GroupPrincipal? FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
        throw new PlatformNotSupportedException("The account store isn't available on this system.");

    public PrincipalSearchResult<Principal> GetMembers(bool recursive) =>
        throw new PlatformNotSupportedException("The account store isn't available on this system.");
}

public sealed class PrincipalSearcher(Principal queryFilter) : IDisposable
{
    public Principal QueryFilter { get; } = queryFilter;

    public PrincipalSearchResult<Principal> FindAll() =>
        throw new PlatformNotSupportedException("The account store isn't available on this system.");

    public void Dispose() { }
}

public sealed class PrincipalSearchResult<T>(IEnumerable<T> items) : IEnumerable<T>, IDisposable
{
    public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
    Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    public void Dispose() { }
}
