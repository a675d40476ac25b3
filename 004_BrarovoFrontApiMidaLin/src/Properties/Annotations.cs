// The namespace Storage/OrderWithInfoDataContext.cs names in a using; nothing in it is used.
namespace Brarovo.Front.Api.MidaLin.Annotations
{
}
