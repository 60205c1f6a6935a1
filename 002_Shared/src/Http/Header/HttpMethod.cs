namespace Shared.Http.Header
{
    /// <summary>
    /// HTTP verbs this client handles; only these four are listed, so any other verb has no value
    /// here.
    /// </summary>
    public enum HttpMethod
    {
        Get, Post, Put, Delete
    }
}
