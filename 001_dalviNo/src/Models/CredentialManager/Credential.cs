namespace dalviNo.Models.CredentialManager
{
    /// <summary>
    /// One generic credential of the Windows credential store, read back as plain strings.
    /// </summary>
    public class Credential
    {
        public string Target { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Comment { get; set; }
        public CredentialPersistence Persistence { get; set; }
    }
}
