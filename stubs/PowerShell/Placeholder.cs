namespace System.Management.Automation { internal static class StandInPlaceholder { } }
