namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Compression applied to a downloaded script: None, or DEF.
    /// </summary>
    public enum Zip
    {
        None,
        DEF
    }
}
