namespace Shared.Utility.Version
{
    public interface IAppVersionFetcher
    {
        ApplicationVersion Version();
    }
}
