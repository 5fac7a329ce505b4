// Stand-in namespaces: src/ names these in `using` lines, but every type it takes from them lives
// elsewhere in the stand-ins. C# needs one type in a namespace for the `using` to compile, so
// each gets one marker class.

namespace MTB.Tools
{
    // `using MTB.Tools;` (changer files): the tools themselves are in ZENLELIO.MTB.MicControl.
    internal static class NamespaceMarker
    {
    }
}

namespace MTB.Api.DeviceHelpers
{
    // `using MTB.Api.DeviceHelpers;` (changer files): no type of it is used.
    internal static class NamespaceMarker
    {
    }
}

namespace ZENLELIO.MTB.Can29
{
    // `using ZENLELIO.MTB.Can29;` (changer files): no type of it is used.
    internal static class NamespaceMarker
    {
    }
}

namespace MTBKernel.Components
{
    // `using MTBKernel.Components;` (changer files): the kernel classes are in ZENLELIO.MTB.MicControl.
    internal static class NamespaceMarker
    {
    }
}
