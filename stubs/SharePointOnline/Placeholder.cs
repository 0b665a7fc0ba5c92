namespace Microsoft.SharePoint.Client { internal static class StandInPlaceholder { } }
