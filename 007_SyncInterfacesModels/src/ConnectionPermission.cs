/*
 * Defines a data-contract record for one connection permission. It also turns the Perms list of an
 * ObjectPermissions into a JSON string of those records: it maps each entry with the static
 * AutoMapper mapper, then serializes the mapped list.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using DotNetUtils;
using AutoMapper;
using System.Runtime.Serialization;

namespace SyncInterfaces.Models {
    [DataContract]
    public class ConnectionPermission {
        [DataMember]
        public string domain {
            get;
            set;
        }

        [DataMember]
        public string type {
            get;
            set;
        }

        [DataMember]
        public string name {
            get;
            set;
        }

        [DataMember]
        public string control_type {
            get;
            set;
        }

        [DataMember]
        public string permissions {
            get;
            set;
        }

        public static string FromObjectPermissionsToServerJSON(ObjectPermissions perm) {
            // Needs a map from ObjectPermission to ConnectionPermission already configured in
            // AutoMapper, or Map throws.
            var perms = Mapper.Map<List<ObjectPermission>, List<ConnectionPermission>>(perm.Perms);
            return Utils.SerializeJSON(perms, true, true, false);
        }
    }
}
