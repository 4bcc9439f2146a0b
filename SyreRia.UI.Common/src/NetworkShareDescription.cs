/*
 * Plain data holder describing one network share: its names, server and path, access level,
 * resolved share object or error, and local path.
 */
using DRARITEC;
using SyreRia.Common;
using SyreRia.UI.Plugin;
using SyreRia.UI.Common.Resources;
using BRAVEVAN.NFS.Server;
using System.Net;
using SyreRia.Common.BRAVEVANCommon;

namespace SyreRia.UI.Common
{
    public class NetworkShareDescription
    {
        public string Dns { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Server { get; set; }
        public string Path { get; set; }
        public ServerAccess Access { get; set; }
        /// <summary>
        /// Typed as object, so code reading it must cast.
        /// </summary>
        public object Share { get; set; }
        public string ShareError { get; set; }
        public string ShareResolutionUrl { get; set; }
        public string LocalPath { get; set; }
    }
}
