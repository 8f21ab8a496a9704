namespace Api
{
    /// <summary>
    /// AssignmentType represents the type of the assignment
    /// </summary>
    public enum AssignmentType
    {
        /// <summary>
        /// Kind of target an assignment is made to: a user, a group or a server.
        /// </summary>
        User,
        Group,
        Server
    }

    /// <summary>
    /// SettingType represents the type of setting.
    /// </summary>
    public enum SettingType {
        /// <summary>
        /// Text represents a simple text input.
        /// </summary>
        Text,

        /// <summary>
        /// Choice represents a dropdown of choices, please fill options list.
        /// </summary>
        Choice
    }
}
