// Stands in for ADSI and Active Directory (System.DirectoryServices.ActiveDirectory) on machines
// without them: domains, the domain controller and the schema of the LDIF file named by DIRECTORY_LDIF.
using System.Linq;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType
    {
        Domain = 0,
        DirectoryServer = 2
    }

    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            // Username and password are dropped here, whereas the library's context keeps them for
            // binding.
            ContextType = contextType;
            Name = name;
        }

        internal DirectoryContextType ContextType { get; }
        internal string Name { get; }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        internal ActiveDirectoryObjectNotFoundException(string message)
            : base(message)
        {
        }
    }

    public class Domain
    {
        readonly Ldif dir;

        Domain(Ldif dir, string name)
        {
            this.dir = dir;
            Name = name;
        }

        /// <summary>The domain whose DNS name is the context's name (corp.local is DC=corp,DC=local).</summary>
        public static Domain GetDomain(DirectoryContext context)
        {
            Ldif dir = Ldif.Current;
            // The context type is not checked, so a DirectoryServer name is also read as a domain
            // name; the library would find that server's domain instead.
            if (dir.Find("DC=" + context.Name.Replace(".", ",DC=")) == null)
                throw new ActiveDirectoryObjectNotFoundException($"The specified domain does not exist or cannot be contacted: {context.Name}");
            return new Domain(dir, context.Name.ToLowerInvariant());
        }

        public string Name { get; }

        /// <summary>The server that RootDSE names in dnsHostName.</summary>
        public DomainController FindDomainController()
        {
            string host = dir.Find("RootDSE")?.Texts("dnsHostName").FirstOrDefault();
            return host != null ? new DomainController(host) : throw new ActiveDirectoryObjectNotFoundException($"No domain controller found for {Name}");
        }
    }

    public class DomainController
    {
        internal DomainController(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class ActiveDirectorySchema
    {
        readonly Ldif dir;

        ActiveDirectorySchema(Ldif dir)
        {
            this.dir = dir;
        }

        public static ActiveDirectorySchema GetSchema(DirectoryContext context)
        {
            // The context is ignored here; the library binds to the forest or server that the
            // context names.
            return new ActiveDirectorySchema(Ldif.Current);
        }

        /// <summary>The attributeSchema entry with this lDAPDisplayName; like AD, throws when there is none.</summary>
        public ActiveDirectorySchemaProperty FindProperty(string ldapDisplayName)
        {
            var (syntax, omSyntax) = dir.Schema(ldapDisplayName);
            // A null syntax gives null in this stub, unlike the library, which throws
            // ActiveDirectoryObjectNotFoundException for an unknown name.
            return syntax == null ? null : new ActiveDirectorySchemaProperty(syntax, omSyntax);
        }
    }

    public class ActiveDirectorySchemaProperty
    {
        internal ActiveDirectorySchemaProperty(string attributeSyntax, int omSyntax)
        {
            Syntax = attributeSyntax switch
            {
                "2.5.5.1" => ActiveDirectorySyntax.DN,
                "2.5.5.2" => ActiveDirectorySyntax.Oid,
                "2.5.5.3" => ActiveDirectorySyntax.CaseExactString,
                "2.5.5.4" => ActiveDirectorySyntax.CaseIgnoreString,
                "2.5.5.5" => omSyntax == 22 ? ActiveDirectorySyntax.IA5String : ActiveDirectorySyntax.PrintableString,
                "2.5.5.6" => ActiveDirectorySyntax.NumericString,
                "2.5.5.7" => ActiveDirectorySyntax.DNWithBinary,
                "2.5.5.8" => ActiveDirectorySyntax.Bool,
                "2.5.5.9" => omSyntax == 10 ? ActiveDirectorySyntax.Enumeration : ActiveDirectorySyntax.Int,
                "2.5.5.10" => omSyntax == 127 ? ActiveDirectorySyntax.ReplicaLink : ActiveDirectorySyntax.OctetString,
                "2.5.5.11" => omSyntax == 23 ? ActiveDirectorySyntax.UtcTime : ActiveDirectorySyntax.GeneralizedTime,
                "2.5.5.13" => ActiveDirectorySyntax.PresentationAddress,
                "2.5.5.14" => ActiveDirectorySyntax.DNWithString,
                "2.5.5.15" => ActiveDirectorySyntax.SecurityDescriptor,
                "2.5.5.16" => ActiveDirectorySyntax.Int64,
                "2.5.5.17" => ActiveDirectorySyntax.Sid,
                _ => ActiveDirectorySyntax.DirectoryString
            };
        }

        public ActiveDirectorySyntax Syntax { get; }
    }

    public enum ActiveDirectorySyntax
    {
        CaseExactString,
        CaseIgnoreString,
        NumericString,
        DirectoryString,
        OctetString,
        SecurityDescriptor,
        Int,
        Int64,
        Bool,
        Oid,
        GeneralizedTime,
        UtcTime,
        DN,
        DNWithBinary,
        DNWithString,
        Enumeration,
        IA5String,
        PrintableString,
        Sid,
        PresentationAddress,
        ReplicaLink
    }
}
