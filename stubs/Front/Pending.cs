// Stand-in of the POS front (see Program.cs): the SDK members it does not support yet. Each throws
// NotSupportedException naming the member and the jobs that need it. An issue that implements one
// moves it from here into the file of its area.
using System;
using System.Collections.Generic;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;

namespace Front
{
    public sealed partial class FrontHost
    {
        private static NotSupportedException Pending(string member, string jobs)
        {
            return new NotSupportedException("the front stand-in does not support " + member + " yet (" + jobs + ")");
        }
    }
}
