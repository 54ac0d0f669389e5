// Stand-in for the CAD host's RhinoCommon, written for this project: namespaces that the plug-in
// names in using directives but whose types it does not call.
namespace Rhino.NodeInCode { internal static class NamespaceAnchor { } }
namespace Rhino.FileIO { internal static class NamespaceAnchor { } }
