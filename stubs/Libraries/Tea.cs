// Stand-in for Tea (the AlibabaCloud SDKs' core, not served by the NuGet reachable here): the error an SDK client throws on an error answer.
namespace Tea
{
    public class TeaException : Exception
    {
        public TeaException(string code, string message) : base(message)
        {
            Code = code;
        }

        public string Code { get; set; }
    }
}
