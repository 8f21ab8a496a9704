/*
 * Plain records that pair a server, user or group name with the set of application section names
 * assigned to it, such as App7. The repository keys these records by name and fills the sets while
 * reading the ini file.
 */
using System;
using System.Collections.Generic;

namespace Api.Applications.Repository
{
    #region Server object
    class Server
    {
        internal string Name { get; set; }
        internal HashSet<string> AssociatedApplicationNames { get; set; } = new HashSet<string>();
    }
    #endregion Server object

    #region User Object
    class User : UserGroup
    {
        internal readonly static string _ALL_USERS= "_ALL_USERS";
    }
    #endregion User Object

    #region Group object
    class Group : UserGroup
    {}
    #endregion Group object

    #region UserGroup object
    class UserGroup
    {
        internal string Name { get; set; }
        internal HashSet<string> AssociatedApplicationNames { get; set; } = new HashSet<string>();
    }
    #endregion UserGroup object
}
