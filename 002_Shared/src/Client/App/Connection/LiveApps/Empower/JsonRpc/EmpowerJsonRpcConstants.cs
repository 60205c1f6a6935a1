namespace Shared.Client.App.Connection.LiveApps.Empower.JsonRpc
{
    public static class EmpowerJsonRpcConstants
    {
        /// <summary>
        /// Both values are in milliseconds.
        /// </summary>
        public const int JsonRpcTimeout = 30000;
        public const int WaitActionTimeout = 10000;
    }
}
