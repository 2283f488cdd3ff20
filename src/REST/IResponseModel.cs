namespace Calbevex.BELVIZA.DevicePluginService.REST
{
    /// <summary>
    /// Defines the <see cref="IResponseModel" />
    /// </summary>
    public interface IResponseModel
    {
        /// <summary>
        /// Gets or sets the Command
        /// </summary>
        string Command { get; set; }

        /// <summary>
        /// Gets or sets the Message
        /// </summary>
        string Message { get; set; }

        /// <summary>
        /// Gets or sets the Status
        /// </summary>
        string Status { get; set; }
    }
}
