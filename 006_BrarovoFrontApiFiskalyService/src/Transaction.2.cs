namespace Brarovo.Front.Api.FiskalyService
{
}
