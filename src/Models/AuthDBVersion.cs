namespace JallaVik.Models
{
    /// <summary>
    /// Enumeration of known authentication database versions
    /// </summary>
    public enum AuthDBVersion : short
    {
        /// <summary>
        /// Unknown DB version number.
        /// </summary>
        Version_Unknown = 0,

        /// <summary>
        /// Database version number 11.5
        /// </summary>
        Version_11_5 = 2821,

        /// <summary>
        /// Database version number 12.0
        /// </summary>
        Version_12_0 = 3072
    }
}
