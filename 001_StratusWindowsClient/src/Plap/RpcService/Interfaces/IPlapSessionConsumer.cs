namespace Stratus.WindowsClient.Plap.RpcService.Interfaces {
    /// <summary>
    /// Tracks which user is signed in through PLAP, and whether that session is active.
    /// </summary>
    public interface IPlapSessionConsumer {
        string PlapUser { get; }
        bool UserPlapSessionIsActive { get; }
        void LoggedInPlapUser(string username, string domain);
        void LoggedOutPlapUser();
    }
}
