using System;
using System.Collections.Generic;
using System.Drawing;

namespace Api.Applications.Repository
{
    /// <summary>
    /// Contains all common information of a publishing application including the application name and allowed user names/group names
    /// </summary>
    abstract class PublishedItem : IEquatable<PublishedItem>
    {
        /// <summary>
        /// Retrieve the application name (eg: appDataTrp)
        /// </summary>
        internal string Name;

        /// <summary>
        /// get/set the yes/no string value
        /// </summary>
        internal bool IsAllUsers
        {
            get
            {
                // Only the exact lowercase "yes" counts as true; null and any other value are
                // false.
                return "yes".Equals(AllUsers);
            }

            set
            {
                AllUsers = value ? "yes" : "no";
            }
        }

        /// <summary>
        /// Keep the AllUser information (to be set in user registry ControlSet or not)
        /// </summary>
        internal string AllUsers;

        /// <summary>
        /// Allowed user names
        /// </summary>
        internal HashSet<string> Users = new HashSet<string>();

        /// <summary>
        /// Allowed group name
        /// </summary>
        internal HashSet<string> Groups = new HashSet<string>();

        /// <summary>
        /// Tells whether the <paramref name="other"/> item equals this one
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public abstract bool Equals(PublishedItem other);

        /// <summary>
        /// Each subclass chooses and caches its own icon.
        /// </summary>
        internal abstract Icon Icon { get; }
    }
}
