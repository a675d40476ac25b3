/*
 * Names the three commands: getselection, bringtofront and printtickets.
 */
namespace Brarovo.Front.Api.RenleVex.Data
{
    public enum CommandType
    {
        getselection,
        bringtofront,
        printtickets
    }
}
