namespace JallaVik
{
    /// <summary>
    /// Names and IDs of the device's built-in principals and rights, and the prefixes of generated
    /// names. Names are compared ignoring case.
    /// </summary>
    public static class Constants
    {
        public const string ADMIN_NAME = "admin";
        public const ushort ADMIN_ID = 0;
        public const string ADMINISTRATORS_NAME = "Administrators";
        public const string EVERYONE_NAME = "Everyone";
        public const ushort EVERYONE_ID = 1;
        public const string GETDB_NAME = "GetDB";
        public const string SETDB_NAME = "SetDB";

        /// <summary>
        /// FindFirstAvailableID's "no id".
        /// </summary>
        public const ushort INVALID_ID = 0xFFFF;

        public const string NEWUSERNAME_PREFIX = "newuser";
        public const string NEWPERMISSIONNAME_PREFIX = "newpermission";
    }
}
