using System;
using SeldaraSharePointOnlineEntities.Backup;
using Microsoft.SharePoint.Client;
using System.Web.Hosting;
using Microsoft.SharePoint.Client.Search.Portability;
using Microsoft.Online.SharePoint.TenantAdministration;

namespace MiraRio
{
    internal partial class Restore : IDisposable
    {
    }
}
