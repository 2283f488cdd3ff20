namespace Calbevex.BELVIZA.DevicePluginService.REST.Utils
{
    /// <summary>
    /// Defines the <see cref="ParameterType" />
    /// </summary>
    internal enum ParameterType
    {
        /// <summary>
        /// Defines the Undefined
        /// </summary>
        Undefined = 0,

        /// <summary>
        /// Defines the Query
        /// </summary>
        Query = 1,

        /// <summary>
        /// Defines the Path
        /// </summary>
        Path = 2,

        /// <summary>
        /// Defines the Header
        /// </summary>
        Header = 3
    }
}
