namespace Shared.FIDO2
{
    /// <summary>
    /// Outcome of one security-key call: the response JSON, or null with the error set.
    /// </summary>
    public class FIDO2Result
    {
        public string Result { get; }
        public Fido2Error ErrorCode { get; }

        public FIDO2Result(string result, Fido2Error errorCode)
        {
            Result = result;
            ErrorCode = errorCode;
        }
    }
}
