/*
 * Holds the application record and its named assignments. Each Assignment is a name tagged with an
 * AssignmentType, and two assignments are equal when their names match ignoring case and their
 * types match. The extension method joins the names of one type into a single semicolon-separated
 * string. Application is a plain data holder for a launchable program together with those
 * assignments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using log4net;

namespace Api
{
    public class Assignment : IEquatable<Assignment>
    {
        private static readonly ILog log = LogManager.GetLogger("Assignment");

        internal string Name;
        internal AssignmentType Type;

        public bool Equals(Assignment other)
        {
            // Both names are lower-cased with the invariant culture before comparing, so "Sales"
            // and "SALES" of the same Type are equal.
            return Name.ToLowerInvariant() == other.Name.ToLowerInvariant() && Type == other.Type;
        }

        /// <summary>
        /// Unlike Equals, this predicate ignores Type, so List.Find or Exists with it matches a
        /// name under any assignment type.
        /// </summary>
        internal static Predicate<Assignment> HasName(string name)
        {
            return delegate (Assignment assignment)
            {
                return assignment.Name.ToLowerInvariant() == name.ToLowerInvariant();
            };
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public static class AssignmentExtension
    {
        public static String GetValue(this List<Assignment> assignments, AssignmentType type)
        {
            // Example: assignments ("Sales", Group), ("bob", User), ("HR", Group) asked for Group
            // give "Sales;HR"; when no assignment has the type, the result is "".
            var value = "";
            foreach (var assignment in assignments)
            {
                if (assignment.Type == type)
                {
                    if (value.Length > 0)
                    {
                        value += ";";
                    }
                    value += assignment.Name;
                }
            }
            return value;
        }
    }

    public class Application
    {
        public String Guid;
        public String Name;
        public String Path;
        public String StartupDirectory;
        public String CommandLine;
        public ProcessWindowStyle WindowStyle;
        public Boolean AllUsers;
        public List<Assignment> Assignments;

        public Application()
        {
        }

        public Application(Application a)
        {
            Guid = a.Guid;
            Name = a.Name;
            Path = a.Path;
            StartupDirectory = a.StartupDirectory;
            CommandLine = a.CommandLine;
            WindowStyle = a.WindowStyle;
            AllUsers = a.AllUsers;
            // Only the list reference is copied, so the copy and the source share one Assignments
            // list and edits to it show through both.
            Assignments = a.Assignments;
        }
    }
}
