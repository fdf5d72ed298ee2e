/*
 * Windows credential types, numbered from 1 as the credential API's CRED_TYPE values; MaximumEx is
 * Maximum plus 1000.
 */
namespace dalviNo.Models.CredentialManager
{
    public enum CredentialType
    {
        Generic = 1,
        DomainPassword,
        DomainCertificate,
        DomainVisiblePassword,
        GenericCertificate,
        DomainExtended,
        Maximum,
        MaximumEx = Maximum + 1000
    }
}
