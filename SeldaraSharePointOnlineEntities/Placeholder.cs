namespace SeldaraSharePointOnlineEntities { internal static class Placeholder { } }
