/*
 * Contract for results that carry an error code and its description.
 */
namespace Brarovo.Front.Api.RenleVex.Data
{
    public interface IResult
    {
        int ErrorCode { get; }
        string ErrorDescription { get; }
    }
}
