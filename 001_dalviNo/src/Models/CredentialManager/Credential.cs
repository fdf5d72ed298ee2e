namespace dalviNo.Models.CredentialManager
{
    /// <summary>
    /// A generic credential of the Windows credential store: its secret, read back as plain text.
    /// </summary>
    public class Credential
    {
        public string Password { get; set; }
    }
}
