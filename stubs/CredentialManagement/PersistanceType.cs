// Stand-in for the CredentialManagement library (Windows Credential Manager); see CredentialStore.cs.
namespace CredentialManagement
{
    public enum PersistanceType
    {
        LocalComputer = 2
    }
}
