namespace Api.Applications.Repository
{
    /// <summary>
    /// SectionObjectType represents the type of the section object.
    /// </summary>
    public enum SectionObjectType
    {
        /// <summary>
        /// Application represents an application (isApplication == true)
        /// </summary>
        Application,

        /// <summary>
        /// Folder represents a folder object in the repository that contains applications / folders ( isApplication == false)
        /// </summary>
        Folder,

        /// <summary>
        /// User represents a user in the repository (printed without any icon)
        /// </summary>
        User,

        /// <summary>
        /// Group represents a Group in the repository
        /// </summary>
        Group,

        /// <summary>
        /// Server represents a Server in the repository
        /// </summary>
        Server
    }
}
