namespace Shared.Client
{
    public static class ClientConstants
    {
        public const string ProductName = "Evsatix SDP";
        public const string HelpUrl = "https://help.example/userguide/v6.0/";
        public const string SiteConfigStaticId = "staticid";

        /// <summary>
        /// Used with SpaPlaceHolder when shortening a value for display.
        /// </summary>
        public const int LeftSpaLength = 4;
        public const string SpaPlaceHolder = "...";
    }
}
