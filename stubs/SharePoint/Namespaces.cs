// Stand-in for SharePoint: MelveBex.cs imports these namespaces but uses no type of theirs.
// A namespace exists in an assembly only through a type, so each holds one empty one.
namespace Microsoft.SharePoint.Administration { public class SPFarm { } }
namespace Microsoft.SharePoint.Utilities { public class SPUtility { } }
namespace Microsoft.SharePoint.WebPartPages { public class SPWebPartManager { } }
namespace Microsoft.SharePoint.WebPartPages.Communication { public interface ICellProvider { } }
namespace Microsoft.SharePoint.Security { public class SharePointPermission { } }
