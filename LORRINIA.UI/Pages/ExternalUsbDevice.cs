/*
 * A plain data holder with five string properties, each starting empty so none is null.
 */
namespace LORRINIA.UI.Pages
{
    internal class ExternalUsbDevice
    {
        public string Name { get; set; } = "";
        public string DeviceType { get; set; } = "";
        public string DeviceId { get; set; } = "";
        public string Vid { get; set; } = "";
        public string Pid { get; set; } = "";
    }
}
