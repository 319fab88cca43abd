// Stand-in for System.DirectoryServices.ActiveDirectory over the directory file of
// DirectoryStore.cs: the forest holds the file's domainDNS objects, a domain's controllers are the
// computers under its OU=Domain Controllers (their dNSHostName). With no domain in the file this
// computer is outside any domain, and the forest cannot be reached.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.DirectoryServices.ActiveDirectory
{
    public enum DirectoryContextType { Domain = 0, Forest = 1, DirectoryServer = 2 }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message) { }
    }

    public class ActiveDirectoryOperationException : Exception
    {
        public ActiveDirectoryOperationException(string message) : base(message) { }
    }

    public class DirectoryContext
    {
        public DirectoryContext(DirectoryContextType contextType, string name)
        {
            ContextType = contextType;
            Name = name;
        }

        public DirectoryContextType ContextType { get; private set; }
        public string Name { get; private set; }
    }

    public class Forest
    {
        private Forest() { }

        public static Forest GetCurrentForest()
        {
            if (DirectoryStore.Use(list => !DirectoryStore.Domains(list).Any()))
                throw new ActiveDirectoryOperationException("Current security context is not associated with an Active Directory domain or forest.");
            return new Forest();
        }

        public DomainCollection Domains
        {
            get { return new DomainCollection(DirectoryStore.Use(list => DirectoryStore.Domains(list).Select(d => new Domain(d.Dn)).ToList())); }
        }

        public ReadOnlyCollectionBase GlobalCatalogs
        {
            // This stub lists every domain controller as a global catalog, while the real
            // Forest.GlobalCatalogs lists only the controllers that hold the global catalog.
            get { return new DomainControllerCollection(Domains.Cast<Domain>().SelectMany(d => d.DomainControllers.Cast<DomainController>()).Select(c => (DomainController)new GlobalCatalog(c.Name))); }
        }
    }

    public class Domain
    {
        private readonly string dn;

        internal Domain(string dn)
        {
            this.dn = dn;
        }

        public string Name { get { return DirectoryStore.DnsName(dn); } }

        public static Domain GetDomain(DirectoryContext context)
        {
            string found = DirectoryStore.Use(list => DirectoryStore.Domains(list).Select(d => d.Dn)
                .FirstOrDefault(d => DirectoryStore.DnsName(d).Equals(context.Name, StringComparison.OrdinalIgnoreCase)));
            if (found == null)
                throw new ActiveDirectoryObjectNotFoundException("The specified domain does not exist or cannot be contacted.");
            return new Domain(found);
        }

        public static Domain GetCurrentDomain()
        {
            // This stub takes the forest's first domain. The real GetCurrentDomain returns the
            // domain of the current security context.
            return (Domain)Forest.GetCurrentForest().Domains[0];
        }

        public DomainControllerCollection DomainControllers
        {
            get { return new DomainControllerCollection(DirectoryStore.Use(list => DirectoryStore.Controllers(list, dn)).Select(n => new DomainController(n))); }
        }

        public DomainController FindDomainController()
        {
            if (DomainControllers.Count == 0)
                throw new ActiveDirectoryObjectNotFoundException("A domain controller could not be found in domain " + Name + ".");
            return (DomainController)DomainControllers[0];
        }

        /// <summary>
        /// This stub gives the first controller, while the real PdcRoleOwner is the controller that
        /// holds the PDC role.
        /// </summary>
        public DomainController PdcRoleOwner { get { return FindDomainController(); } }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry("LDAP://" + FindDomainController().Name + "/" + dn);
        }
    }

    public class DomainController
    {
        internal DomainController(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class GlobalCatalog : DomainController
    {
        internal GlobalCatalog(string name) : base(name) { }
    }

    public class DomainCollection : ReadOnlyCollectionBase
    {
        internal DomainCollection(IEnumerable<Domain> domains)
        {
            foreach (Domain domain in domains) InnerList.Add(domain);
        }

        public Domain this[int index] { get { return (Domain)InnerList[index]; } }
    }

    public class DomainControllerCollection : ReadOnlyCollectionBase
    {
        internal DomainControllerCollection(IEnumerable<DomainController> controllers)
        {
            foreach (DomainController controller in controllers) InnerList.Add(controller);
        }

        public DomainController this[int index] { get { return (DomainController)InnerList[index]; } }
    }
}
