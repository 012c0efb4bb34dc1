// Stand-in for the ArmDot client libraries, which no registry here serves.
// Part 001 only imports these three namespaces and calls nothing in them, so each is declared
// through one empty internal marker type and holds no members.
namespace ArmDot.Client
{
    internal static class Namespace { }
}

namespace ArmDot.Engine
{
    internal static class Namespace { }
}

namespace ArmDot.Shared
{
    internal static class Namespace { }
}
