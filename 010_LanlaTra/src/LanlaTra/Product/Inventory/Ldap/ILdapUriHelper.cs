namespace LanlaTra.Product.Inventory.Ldap
{
    /// <summary>
    /// Reads the address of the LDAP server an application's LDAP object talks to.
    /// </summary>
    public interface ILdapUriHelper
    {
        string GetUri(object ldapObj, object connectionStringObj);
    }
}
