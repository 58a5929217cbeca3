/*
 * Plain data for one network device: its name, its IP as text and a selection flag.
 */
namespace RealEstatePOS.Models
{
    public class WifiDeviceInfo
    {
        public string Name { get; set; }
        public string IP { get; set; }
        public bool IsChecked { get; set; }
    }
}
