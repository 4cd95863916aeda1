namespace CydaLix.PINsafeTools
{
    /// <summary>
    /// Describes whether a server is connected through a PINsafe Server or
    /// communicates directly with the IIS server on a remote machine.
    /// </summary>
    public enum ServerType
    {
        /// <summary>
        /// A stored DWORD maps by position, so reordering members changes what older numeric values
        /// mean.
        /// </summary>
        Direct,
        IIS,
        ISA,
        Proxied
    }
}
