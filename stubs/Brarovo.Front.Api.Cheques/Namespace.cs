// Stand-in for the host API namespace Brarovo.Front.Api.Cheques, which part 003 (CaterBook) names in a using but whose
// members it does not call. Compiled into part 003 alone: declared in the host stand-in's assembly, the namespace would
// hide part 001's own Cheques class from its code under Brarovo.Front.Api.
namespace Brarovo.Front.Api.Cheques { }
