/*
 * Persistence of a Windows credential, numbered as the credential API's CRED_PERSIST values.
 */
namespace dalviNo.Models.CredentialManager
{
    public enum CredentialPersistence : uint
    {
        Session = 1,
        LocalMachine = 2,
        Enterprise = 3
    }

}
