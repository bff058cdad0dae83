/*
 * Request and response JSON contracts carry the same timestamp and checkCode members.
 */
namespace Core
{
    public interface IRequestJson
    {
        long timestamp { get; set; }

        string checkCode { get; set; }
    }

    public interface IResponseJson
    {
        long timestamp { get; set; }

        string checkCode { get; set; }
    }
}
